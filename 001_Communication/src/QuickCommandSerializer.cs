/*
 * Converts command packets to and from the compact byte layout used by quick commands, handing
 * every field to one BinaryDataFormatter. On the way out, a shared header of request id, command
 * name, channel, device and exception flag is followed by the parameters in order. On the way in,
 * each TransformBytesTo method reads the header, throws CommunicationException if the sender set
 * the exception flag, then reads the command-specific fields in a fixed order and wraps them in a
 * CommandPacket. The caller picks the method that matches the expected command.
 */
using System;
using System.Collections.Generic;

namespace Communication {

    public sealed class QuickCommandSerializer {
        /// <summary>
        /// One formatter serves every call; successive Take calls on one buffer return successive
        /// fields, so their order must match the order in which the fields were written.
        /// </summary>
        private readonly BinaryDataFormatter __Formatter;

        public QuickCommandSerializer() {
            __Formatter = new BinaryDataFormatter();
        }

        /// <summary>
        /// Reads the header; when the exception flag is set, the next name field is the error text,
        /// thrown with the same "[DSEthernet] " prefix the router uses. As a result, every packet
        /// the methods below build has isException false.
        /// </summary>
        private void DeserializeBaseData(byte[] byteData, out long requestId, out string command, out byte channelIndex, out byte deviceIndex, out bool isException) {
            __Formatter.DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            if (isException) {
                string message = "[DSEthernet] ";
                message += __Formatter.DeserializeName(byteData);
                throw new CommunicationException(message);
            }
        }

        /// <summary>
        /// Appends each parameter's encoding to result in order. A null parameter throws
        /// ArgumentNullException, arrays must have byte elements, and types without a branch, such
        /// as long or Guid, throw NotSupportedException.
        /// </summary>
        private void SerializeParameters(object[] parameters, List<byte> result) {
            foreach (object parameter in parameters) {
                if (parameter == null) throw new ArgumentNullException("One of parameters");

                byte[] byteValue;
                if (parameter is Array) {
                    Type myType = parameter.GetType();
                    Type elType = myType.GetElementType();
                    // For a value type, IsAssignableFrom holds only for the same type, so sbyte[]
                    // or int[] fall through to the exception.
                    if (typeof(byte).IsAssignableFrom(elType)) { // ARRAY BYTE
                        byteValue = __Formatter.SerializeByteArray((byte[])parameter);
                    }
                    else {
                        throw new NotSupportedException("SerializeParameters: Type of elements of param");
                    }
                }
                else if (parameter is byte) {
                    byteValue = __Formatter.Serialize((byte)parameter);
                }
                else if (parameter is short) {
                    byteValue = __Formatter.Serialize((short)parameter);
                }
                else if (parameter is ushort) {
                    byteValue = __Formatter.Serialize((ushort)parameter);
                }
                else if (parameter is int) {
                    byteValue = __Formatter.Serialize((int)parameter);
                }
                else if (parameter is uint) {
                    byteValue = __Formatter.Serialize((uint)parameter);
                }
                else if (parameter is sbyte) {
                    byteValue = __Formatter.Serialize((sbyte)parameter);
                }
                else if (parameter is decimal) {
                    byteValue = __Formatter.Serialize((decimal)parameter);
                }
                else if (parameter is float) {
                    byteValue = __Formatter.Serialize((float)parameter);
                }
                else if (parameter is double) {
                    byteValue = __Formatter.Serialize((double)parameter);
                }
                else if (parameter is string) {
                    byteValue = __Formatter.SerializeName((string)parameter);
                }
                else if (parameter is Enum) {
                    byteValue = __Formatter.Serialize((Enum)parameter, parameter.GetType());
                }
                else if (parameter is bool) {
                    byteValue = __Formatter.Serialize((bool)parameter);
                }
                else if (parameter is char) {
                    byteValue = __Formatter.Serialize((char)parameter);
                }
                else if (parameter is DateTime) {
                    byteValue = __Formatter.Serialize((DateTime)parameter);
                }
                else {
                    throw new NotSupportedException("SerializeParameters: Type of param");
                }

                result.AddRange(byteValue);
            }
        }

        /// <summary>
        /// The output is the shared header followed by the parameters in array order; an
        /// unsupported parameter type throws after the header is built, so no partial array is
        /// returned.
        /// </summary>
        public byte[] TransformToBytes(CommandPacket command) {
            if (command == null) throw new ArgumentNullException("command");

            List<byte> result = new List<byte>();

            // shared
            // [8] REQUEST ID | [~] COMMAND NAME | [1] CHANNEL INDEX | [1] DEVICE INDEX | [1] IS ERROR

            __Formatter.SerializeBaseData(command.RequestId, command.CommandName, command.ChannelIndex, command.DeviceIndex, command.IsException, result);

            SerializeParameters(command.Parameters, result);

            return result.ToArray();
        }

        /// <summary>
        /// Encodes a single bare value with no header. Only byte[] and UInt16 are accepted;
        /// anything else throws NotSupportedException carrying the type name, for example
        /// "System.Int32" for an int.
        /// </summary>
        public byte[] TransformToBytes(Object obj) {
            if(obj == null) throw new ArgumentNullException("obj");

            byte[] result = null;

            if (obj is byte[]) {
               result = __Formatter.SerializeByteArray((byte[])obj);
            }
            else if (obj is UInt16) {
                result = __Formatter.Serialize((UInt16)obj);
            }
            else {
                throw new NotSupportedException(obj.GetType().ToString());
            }
            return result;
        }

        /// <summary>
        /// Writes the header, then only byte[], uint and enum parameters; any other type is skipped
        /// without error, so an int length of 512 is left out while a uint 512 is written.
        /// </summary>
        public byte[] TransformProcessATACommandToBytes(CommandPacket command) {
            if (command == null) throw new ArgumentNullException("command");

            List<byte> result = new List<byte>();

            __Formatter.SerializeBaseData(command.RequestId, command.CommandName, command.ChannelIndex, command.DeviceIndex, command.IsException, result);


            foreach (Object parameter in command.Parameters) {
                if (parameter == null) throw new ArgumentNullException("One of parameters");

                byte[] byteValue;
                if (parameter is byte[]) {
                    byteValue = __Formatter.SerializeByteArray((byte[])parameter);
                }
                else if (parameter is uint) {
                    byteValue = __Formatter.Serialize((uint)parameter);
                }
                else if (parameter is Enum) {
                    byteValue = __Formatter.Serialize((Enum)parameter, parameter.GetType());
                }
                else {
                    continue;
                }

                result.AddRange(byteValue);
            }

            return result.ToArray();
        }

        /// <summary>
        /// After the header, reads a location enum and an int length, and passes them to
        /// CommandPacket in that order.
        /// </summary>
        public CommandPacket TransformBytesToScsiVerifyCommand(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            var location = __Formatter.TakeEnum(byteData);
            int length = __Formatter.TakeIntegerBytes(byteData);


            return new CommandPacket(
                requestId,
                command,
                channelIndex,
                deviceIndex,
                isException,
                location,
                length
            );

        }

        /// <summary>
        /// The layout after the header is a location enum, a byte buffer, an int buffer offset and
        /// an int length, read in that order.
        /// </summary>
        public CommandPacket TransformBytesToScsiReadCommand(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            var location = __Formatter.TakeEnum(byteData);
            byte[] DataBuffer = __Formatter.TakeByteArray(byteData);
            int BufferOffset = __Formatter.TakeIntegerBytes(byteData);
            int length = __Formatter.TakeIntegerBytes(byteData);


            return new CommandPacket(
                requestId,
                command,
                channelIndex,
                deviceIndex,
                isException,
                location,
                DataBuffer,
                BufferOffset,
                length
            );

        }

        /// <summary>
        /// Uses the same field layout as the verify command: no data buffer is read, only location
        /// and length.
        /// </summary>
        public CommandPacket TransformBytesToScsiWriteCommand(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            var location = __Formatter.TakeEnum(byteData);
            int length = __Formatter.TakeIntegerBytes(byteData);


            return new CommandPacket(
                requestId,
                command,
                channelIndex,
                deviceIndex,
                isException,
                location,
                length
            );


        }

        /// <summary>
        /// Here the location is read as a raw byte, not an enum, and is followed by a status byte.
        /// </summary>
        public CommandPacket TransformBytesToReadStatusCommand(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            var location = __Formatter.TakeByte(byteData);
            var status = __Formatter.TakeByte(byteData);


            return new CommandPacket(
                requestId,
                command,
                channelIndex,
                deviceIndex,
                isException,
                location,
                status
            );
        }

        public CommandPacket TransformBytesToProcessATACommand(byte[] byteData, bool isDataDirectionIn) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            DeserializeBaseData(byteData, out requestId, out command, out channelIndex, out deviceIndex, out isException);

            var location = __Formatter.TakeEnum(byteData);
            int length = __Formatter.TakeIntegerBytes(byteData);

            object[] parameters = null;

            // The caller's flag alone decides the layout: true reads a trailing byte array and
            // gives (location, length, data), while false gives (location, length).
            if (isDataDirectionIn) {
                var result = __Formatter.TakeByteArray(byteData);
                parameters = new object[] { location, length, result };
            }
            else {
                parameters = new object[] { location, length };
            }


            return new CommandPacket(
                requestId,
                command,
                channelIndex,
                deviceIndex,
                isException,
                parameters
            );

        }
    }
}
