/*
 * An immutable message unit holding a request id, a command name, channel and device indices, an
 * exception flag and an array of DataValue entries. The constructor rejects an empty command name
 * and a null value array. Equals compares the request id, the command name, each value in order
 * through DataValue.Equals, and the exception flag; channel and device indices take no part in it.
 */
using System;
using System.Diagnostics;

namespace Communication
{
    [DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, DataValues = {DataValues.Length}, RequestId = {RequestId}")]
    public sealed class DataPacket
    {
        /// <summary>
        /// Filled from the constructor parameter named guid.
        /// </summary>
        private readonly long __RequestId;
        private readonly string __CommandName;

        private readonly byte __ChannelIndex;
        private readonly byte __DeviceIndex;

        private readonly DataValue[] __DataValues;

        private readonly bool __IsException;

        public DataPacket(long guid, string commandName, byte channelIndex, byte deviceIndex, bool isException, DataValue[] dataValues)
        {
            if (string.IsNullOrEmpty(commandName)) throw new ArgumentException(null, "commandName");
            if (dataValues == null) throw new ArgumentNullException("dataValues");

            __RequestId = guid;
            __CommandName = commandName;
            __ChannelIndex = channelIndex;
            __DeviceIndex = deviceIndex;
            __IsException = isException;
            __DataValues = dataValues;
        }


        public byte ChannelIndex { get { return __ChannelIndex; } }
        public byte DeviceIndex { get { return __DeviceIndex; } }
        public long RequestId { get { return __RequestId; } }
        public string CommandName { get { return __CommandName; } }
        /// <summary>
        /// Returns the stored array itself, so changes made through it show up in the packet.
        /// </summary>
        public DataValue[] DataValues { get { return __DataValues; } }
        public bool IsException { get { return __IsException; } }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            DataPacket toCompare = (DataPacket)obj;

            if (__RequestId != toCompare.__RequestId) return false;
            if (__CommandName != toCompare.__CommandName)
            {
                if (__CommandName == null || !__CommandName.Equals(toCompare.__CommandName))
                    return false;
            }

            // Lengths are compared first so the loop never indexes past the shorter array.
            if (__DataValues.Length != toCompare.__DataValues.Length) return false;

            for (int i = 0; i < __DataValues.Length; i++)
            {
                var myPacket = __DataValues[i];
                var compPacket = toCompare.__DataValues[i];
                if (!myPacket.Equals(compPacket))
                    return false;
            }

            if (__IsException != toCompare.__IsException) return false;

            return true;
        }


    }
}
