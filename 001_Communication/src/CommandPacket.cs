/*
 * Holds one command message whose fields are fixed at construction: request id, non-empty command
 * name, channel and device indexes, exception flag and parameters. Every constructor chains into
 * the internal one that checks the arguments. Public constructors either start at request id 0 or
 * copy the id, name and flag of another packet. Equality is by value.
 */
using System;
using System.Diagnostics;

namespace Communication
{
    [DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, Parameters = {Parameters.Length}, RequestId = {RequestId}")]
    public sealed class CommandPacket
    {
        private readonly long __RequestId;
        private readonly String __CommandName;
        private readonly byte __ChannelIndex;
        private readonly byte __DeviceIndex;
        private readonly Object[] __Parameters;
        private readonly Boolean __IsException;

        /// <summary>
        /// Builds a packet from an existing one. It keeps that packet's request id, command name
        /// and exception flag, and replaces only the channel, the device and the parameters.
        /// </summary>
        public CommandPacket(CommandPacket commandPacket, Byte channelIndex, Byte deviceIndex, params Object[] parameters)
            : this(commandPacket.RequestId, commandPacket.CommandName, channelIndex, deviceIndex, commandPacket.IsException, parameters)
        {
            if (commandPacket == null)
            {
                throw new ArgumentNullException("commandPacket");
            }
        }

        /// <summary>
        /// Public packets start at request id 0. A nonzero id comes only from the internal
        /// constructors or from the packet being copied.
        /// </summary>
        public CommandPacket(String commandName, Byte channelIndex, Byte deviceIndex, Boolean isException, params Object[] parameters)
            : this(0L, commandName, channelIndex, deviceIndex, isException, parameters)
        {
        }

        /// <summary>
        /// Shorthand for a non-exception packet with an empty parameter array.
        /// </summary>
        public CommandPacket(String commandName, Byte channelIndex, Byte deviceIndex)
            : this(commandName, channelIndex, deviceIndex, false, new Object[0])
        {
        }

        internal CommandPacket(Int64 requestId, String commandName, Byte channelIndex, Byte deviceIndex)
            : this(requestId, commandName, channelIndex, deviceIndex, false, new Object[0])
        {
        }

        /// <summary>
        /// Every other constructor ends here. A null or empty name throws ArgumentException, and a
        /// null array throws ArgumentNullException. An empty array is accepted. The array is kept
        /// by reference, so later writes to its elements show up through Parameters.
        /// </summary>
        internal CommandPacket(long requestId, String commandName, Byte channelIndex, Byte deviceIndex, Boolean isException, params Object[] parameters)
        {
            if (String.IsNullOrEmpty(commandName))
            {
                throw new ArgumentException(null, "commandName");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            __RequestId = requestId;
            __CommandName = commandName;
            __IsException = isException;
            __Parameters = parameters;
            __ChannelIndex = channelIndex;
            __DeviceIndex = deviceIndex;
        }

        public Byte ChannelIndex
        {
            get
            {
                return __ChannelIndex;
            }
        }

        public Byte DeviceIndex
        {
            get
            {
                return __DeviceIndex;
            }
        }

        public Int64 RequestId
        {
            get
            {
                return __RequestId;
            }
        }

        public String CommandName
        {
            get
            {
                return __CommandName;
            }
        }

        public Object[] Parameters
        {
            get
            {
                return __Parameters;
            }
        }

        public Boolean IsException
        {
            get
            {
                return __IsException;
            }
        }

        /// <summary>
        /// Compares request id, command name, each parameter paired by index through Object.Equals,
        /// and the exception flag. Channel and device indexes play no part. For example, two
        /// packets with id 5, name "Ping" and parameters {1, "a"} are equal even if one targets
        /// channel 0 and the other channel 3.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            CommandPacket commandPacket = (CommandPacket)obj;

            if (__RequestId != commandPacket.__RequestId)
            {
                return false;
            }

            if (__CommandName == null ? commandPacket.__CommandName != null : !__CommandName.Equals(commandPacket.__CommandName))
            {
                return false;
            }

            if (__Parameters.Length != commandPacket.__Parameters.Length)
            {
                return false;
            }

            for (Int32 i = 0; i < __Parameters.Length; i++)
            {
                Object myParameter = __Parameters[i];
                Object theirParameter = commandPacket.__Parameters[i];

                if (!Object.Equals(myParameter, theirParameter))
                {
                    return false;
                }
            }

            if (__IsException != commandPacket.__IsException)
            {
                return false;
            }

            return true;
        }
    }
}
