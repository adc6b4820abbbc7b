/*
 * Encodes a DataPacket as a byte array and decodes it again, following the layout in the class
 * summary. Serialize appends the base data and then the value list to one List<byte>. For each
 * value, SerializeValue picks a tag from its runtime type and recurses through SerializeDataValues
 * for nested DataValue[] arrays. Deserialize reads the same pieces back in the same order through
 * Read, which copies bytes at the shared cursor __Position and moves it on. Only
 * DeserializeBaseData rewinds that cursor to zero, so the public Take* methods go on from wherever
 * the last read on this instance stopped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Communication {

    /// <summary>
    /// Wire format of the exchange. Base data: [8] request id | [~] command name | [1] channel |
    /// [1] device | [1] is error. A data packet then holds [4] value count and each value as
    /// [~] client type name | [~] name | [4] reference id | [1] has value | [field]. A field is a
    /// DATAFIELD_TYPE_* tag followed by its payload; nested values (objects and arrays) are
    /// DATAFIELD_TYPE_OBJECT with a count and the values. Readers move one cursor, so the Take*
    /// calls read the fields in the order the Serialize* calls wrote them.
    /// </summary>
    public sealed class BinaryDataFormatter {
        /// <summary>
        /// Byte offset of the next read in the buffer handed to the reading methods. Read advances
        /// it by the number of bytes it returns, and DeserializeBaseData sets it back to 0.
        /// </summary>
        private int __Position;

        public byte[] Serialize(DataPacket dataPacket) {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            List<byte> result = new List<byte>();
            // The base data must come first and the values second, because Deserialize reads them
            // back in that order from one cursor.
            SerializeBaseData(dataPacket.RequestId, dataPacket.CommandName, dataPacket.ChannelIndex, dataPacket.DeviceIndex, dataPacket.IsException, result);
            SerializeDataValues(dataPacket.DataValues, result);
            return result.ToArray();
        }

        public DataPacket Deserialize(byte[] data) {
            long requestId;
            string command;
            byte channelIndex, deviceIndex;
            bool isException;

            // This call rewinds the cursor to 0, so it has to run before the values are read;
            // DeserializeDataValues then starts right where the base data ended.
            DeserializeBaseData(data, out requestId, out command, out channelIndex, out deviceIndex, out isException);
            return new DataPacket(requestId, command, channelIndex, deviceIndex, isException, DeserializeDataValues(data));
        }

        public void SerializeBaseData(long requestId, string command, byte channelIndex, byte deviceIndex, bool isException, List<byte> result) {
            // BitConverter writes in the platform's byte order, here and in every other GetBytes
            // call, so both ends must share that order.
            result.AddRange(BitConverter.GetBytes(requestId));
            // The command goes out as a tagged string field, not as raw text. For example, "AB"
            // becomes the string tag, the length 2 as 4 bytes and then 'A' and 'B', which is 7
            // bytes in all.
            result.AddRange(SerializeName(command));
            result.Add(channelIndex);
            result.Add(deviceIndex);
            // The error flag is one byte, 1 or 0; on reading, any nonzero byte counts as true.
            result.Add(isException ? (byte)1 : (byte)0);
        }

        public void DeserializeBaseData(byte[] data, out long requestId, out string command, out byte channelIndex, out byte deviceIndex, out bool isException) {
            if (data == null) throw new ArgumentNullException("data");

            __Position = 0;
            requestId = BitConverter.ToInt64(Read(data, 8), 0);
            command = DeserializeName(data);
            channelIndex = Read(data, 1)[0];
            deviceIndex = Read(data, 1)[0];
            isException = Read(data, 1)[0] != 0;
        }

        public byte[] SerializeName(string name) {
            // A null string is written as the length -1 with no text bytes, and ReadString turns
            // any negative length back into null. An empty string is written as length 0 and comes
            // back as "".
            if (name == null) return Field(CommunicationConstants.DATAFIELD_TYPE_STRING, BitConverter.GetBytes(-1));

            byte[] text = Encoding.UTF8.GetBytes(name);
            return Field(CommunicationConstants.DATAFIELD_TYPE_STRING, BitConverter.GetBytes(text.Length), text);
        }

        public string DeserializeName(byte[] data) {
            // This checks the string tag itself. DeserializeValue has already consumed the tag by
            // the time it reaches its string case, so there it calls ReadString directly.
            ReadTag(data, CommunicationConstants.DATAFIELD_TYPE_STRING);
            return ReadString(data);
        }

        public byte[] SerializeByteArray(byte[] value) {
            if (value == null) throw new ArgumentNullException("value");
            // The layout is the tag, a 4-byte length and the raw bytes. Unlike strings, a null
            // array has no encoding and throws.
            return Field(CommunicationConstants.DATAFIELD_TYPE_ARRAY, BitConverter.GetBytes(value.Length), value);
        }

        public byte[] Serialize(byte value) { return Field(CommunicationConstants.DATAFIELD_TYPE_BYTE, new byte[] { value }); }
        public byte[] Serialize(sbyte value) { return Field(CommunicationConstants.DATAFIELD_TYPE_SBYTE, new byte[] { (byte)value }); }
        public byte[] Serialize(short value) { return Field(CommunicationConstants.DATAFIELD_TYPE_INT16, BitConverter.GetBytes(value)); }
        public byte[] Serialize(ushort value) { return Field(CommunicationConstants.DATAFIELD_TYPE_UINT16, BitConverter.GetBytes(value)); }
        public byte[] Serialize(int value) { return Field(CommunicationConstants.DATAFIELD_TYPE_INT32, BitConverter.GetBytes(value)); }
        public byte[] Serialize(uint value) { return Field(CommunicationConstants.DATAFIELD_TYPE_UINT32, BitConverter.GetBytes(value)); }
        public byte[] Serialize(float value) { return Field(CommunicationConstants.DATAFIELD_TYPE_SINGLE, BitConverter.GetBytes(value)); }
        public byte[] Serialize(double value) { return Field(CommunicationConstants.DATAFIELD_TYPE_DOUBLE, BitConverter.GetBytes(value)); }
        /// <summary>
        /// GetBytes gives 1 byte for bool and 2 bytes for char, which matches the read sizes in
        /// DeserializeValue.
        /// </summary>
        public byte[] Serialize(bool value) { return Field(CommunicationConstants.DATAFIELD_TYPE_BOOLEAN, BitConverter.GetBytes(value)); }
        public byte[] Serialize(char value) { return Field(CommunicationConstants.DATAFIELD_TYPE_CHAR, BitConverter.GetBytes(value)); }
        /// <summary>
        /// ToBinary packs the ticks and the Kind into one long, and DateTime.FromBinary restores
        /// both.
        /// </summary>
        public byte[] Serialize(DateTime value) { return Field(CommunicationConstants.DATAFIELD_TYPE_DATETIME, BitConverter.GetBytes(value.ToBinary())); }

        public byte[] Serialize(decimal value) {
            List<byte> bits = new List<byte>();
            // decimal.GetBits returns four ints, so the payload is 16 bytes. DeserializeValue
            // reads them back as Int32s at offsets 0, 4, 8 and 12.
            foreach (int part in decimal.GetBits(value))
                bits.AddRange(BitConverter.GetBytes(part));
            return Field(CommunicationConstants.DATAFIELD_TYPE_DECIMAL, bits.ToArray());
        }

        /// <summary>
        /// The type leaves under its client name, the value as its name.
        /// </summary>
        public byte[] Serialize(Enum value, Type type) {
            if (value == null) throw new ArgumentNullException("value");
            // The payload is two string fields: the client type name first, then the value's
            // ToString text. TakeEnum reads them back in that order.
            return Field(CommunicationConstants.DATAFIELD_TYPE_ENUM, SerializeName(ClientTypeName(type)), SerializeName(value.ToString()));
        }

        public object TakeEnum(byte[] data) {
            ReadTag(data, CommunicationConstants.DATAFIELD_TYPE_ENUM);
            Type type = ServerType(DeserializeName(data));
            // Enum.Parse turns the text into a member of the mapped server type; text that names
            // no member makes it throw.
            return Enum.Parse(type, DeserializeName(data));
        }

        /// <summary>
        /// Reads a 4-byte integer field, signed or not.
        /// </summary>
        public int TakeIntegerBytes(byte[] data) {
            byte tag = Read(data, 1)[0];
            // Both the signed and the unsigned 4-byte tags are accepted; the tag value appears in
            // the error message for any other tag.
            if (tag != CommunicationConstants.DATAFIELD_TYPE_INT32 && tag != CommunicationConstants.DATAFIELD_TYPE_UINT32)
                throw new CommunicationException("Integer field expected, found type " + tag);
            // The 4 bytes are returned as int whatever the tag was, so a UINT32 field holding
            // 0xFFFFFFFF comes back as -1.
            return BitConverter.ToInt32(Read(data, 4), 0);
        }

        public byte[] TakeByteArray(byte[] data) {
            ReadTag(data, CommunicationConstants.DATAFIELD_TYPE_ARRAY);
            // The 4-byte length says how many bytes follow. A negative length or one past the end
            // of the data makes Read throw.
            return Read(data, BitConverter.ToInt32(Read(data, 4), 0));
        }

        public byte TakeByte(byte[] data) {
            ReadTag(data, CommunicationConstants.DATAFIELD_TYPE_BYTE);
            return Read(data, 1)[0];
        }

        private void SerializeDataValues(DataValue[] dataValues, List<byte> result) {
            // The count comes first, so the reader can size its result array before reading any
            // value.
            result.AddRange(BitConverter.GetBytes(dataValues.Length));
            foreach (DataValue dataValue in dataValues) {
                result.AddRange(SerializeName(ClientTypeName(dataValue.Type)));
                result.AddRange(SerializeName(dataValue.Name));
                result.AddRange(BitConverter.GetBytes(dataValue.ReferenceId));
                // When this flag is 0, no field follows. The reader must test it before it reads a
                // field, as DeserializeDataValues does.
                result.Add(dataValue.Value == null ? (byte)0 : (byte)1);
                if (dataValue.Value != null)
                    SerializeValue(dataValue.Value, result);
            }
        }

        private DataValue[] DeserializeDataValues(byte[] data) {
            // The array is sized from the 4-byte count written by SerializeDataValues.
            DataValue[] result = new DataValue[BitConverter.ToInt32(Read(data, 4), 0)];
            for (int i = 0; i < result.Length; i++) {
                Type type = ServerType(DeserializeName(data));
                string name = DeserializeName(data);
                // The reference id is read as a 4-byte unsigned value.
                uint referenceId = BitConverter.ToUInt32(Read(data, 4), 0);
                // A zero flag means nothing was written for the value, so no field is read and the
                // value stays null.
                object value = Read(data, 1)[0] != 0 ? DeserializeValue(data) : null;
                result[i] = new DataValue(type, name, value, referenceId);
            }
            return result;
        }

        private void SerializeValue(object value, List<byte> result) {
            // A nested DataValue[] is written as the object tag, then its own count and values, so
            // objects and arrays can nest to any depth. The type tests below have no Serialize
            // overload for long, ulong, Guid or TimeSpan, so those fields are built inline with
            // Field. Any type not listed throws NotSupportedException.
            if (value is DataValue[]) {
                result.Add(CommunicationConstants.DATAFIELD_TYPE_OBJECT);
                SerializeDataValues((DataValue[])value, result);
            }
            else if (value is Enum) result.AddRange(Serialize((Enum)value, value.GetType()));
            else if (value is string) result.AddRange(SerializeName((string)value));
            else if (value is byte[]) result.AddRange(SerializeByteArray((byte[])value));
            else if (value is byte) result.AddRange(Serialize((byte)value));
            else if (value is sbyte) result.AddRange(Serialize((sbyte)value));
            else if (value is short) result.AddRange(Serialize((short)value));
            else if (value is ushort) result.AddRange(Serialize((ushort)value));
            else if (value is int) result.AddRange(Serialize((int)value));
            else if (value is uint) result.AddRange(Serialize((uint)value));
            else if (value is long) result.AddRange(Field(CommunicationConstants.DATAFIELD_TYPE_INT64, BitConverter.GetBytes((long)value)));
            else if (value is ulong) result.AddRange(Field(CommunicationConstants.DATAFIELD_TYPE_UINT64, BitConverter.GetBytes((ulong)value)));
            else if (value is bool) result.AddRange(Serialize((bool)value));
            else if (value is char) result.AddRange(Serialize((char)value));
            else if (value is DateTime) result.AddRange(Serialize((DateTime)value));
            else if (value is decimal) result.AddRange(Serialize((decimal)value));
            else if (value is double) result.AddRange(Serialize((double)value));
            else if (value is float) result.AddRange(Serialize((float)value));
            else if (value is Guid) result.AddRange(Field(CommunicationConstants.DATAFIELD_TYPE_GUID, ((Guid)value).ToByteArray()));
            else if (value is TimeSpan) result.AddRange(Field(CommunicationConstants.DATAFIELD_TYPE_TIMESPAN, BitConverter.GetBytes(((TimeSpan)value).Ticks)));
            else throw new NotSupportedException("Serialize: type of value " + value.GetType());
        }

        /// <summary>
        /// Enum values come back as their name strings.
        /// </summary>
        private object DeserializeValue(byte[] data) {
            // The tag alone decides how many bytes each case reads. Each size equals what the
            // matching Serialize call wrote.
            byte tag = Read(data, 1)[0];
            switch (tag) {
                case CommunicationConstants.DATAFIELD_TYPE_OBJECT: return DeserializeDataValues(data);
                // The enum's type name is read and thrown away, and only the member name is
                // returned as a string. TakeEnum is the reader that parses the name into an enum
                // value.
                case CommunicationConstants.DATAFIELD_TYPE_ENUM: DeserializeName(data); return DeserializeName(data);
                case CommunicationConstants.DATAFIELD_TYPE_STRING: return ReadString(data);
                // The tag is already consumed here, so this reads a byte array's length and bytes
                // directly instead of calling TakeByteArray.
                case CommunicationConstants.DATAFIELD_TYPE_ARRAY: return Read(data, BitConverter.ToInt32(Read(data, 4), 0));
                case CommunicationConstants.DATAFIELD_TYPE_BYTE: return Read(data, 1)[0];
                case CommunicationConstants.DATAFIELD_TYPE_SBYTE: return (sbyte)Read(data, 1)[0];
                case CommunicationConstants.DATAFIELD_TYPE_INT16: return BitConverter.ToInt16(Read(data, 2), 0);
                case CommunicationConstants.DATAFIELD_TYPE_UINT16: return BitConverter.ToUInt16(Read(data, 2), 0);
                case CommunicationConstants.DATAFIELD_TYPE_INT32: return BitConverter.ToInt32(Read(data, 4), 0);
                case CommunicationConstants.DATAFIELD_TYPE_UINT32: return BitConverter.ToUInt32(Read(data, 4), 0);
                case CommunicationConstants.DATAFIELD_TYPE_INT64: return BitConverter.ToInt64(Read(data, 8), 0);
                case CommunicationConstants.DATAFIELD_TYPE_UINT64: return BitConverter.ToUInt64(Read(data, 8), 0);
                case CommunicationConstants.DATAFIELD_TYPE_BOOLEAN: return BitConverter.ToBoolean(Read(data, 1), 0);
                case CommunicationConstants.DATAFIELD_TYPE_CHAR: return BitConverter.ToChar(Read(data, 2), 0);
                case CommunicationConstants.DATAFIELD_TYPE_DATETIME: return DateTime.FromBinary(BitConverter.ToInt64(Read(data, 8), 0));
                case CommunicationConstants.DATAFIELD_TYPE_DOUBLE: return BitConverter.ToDouble(Read(data, 8), 0);
                case CommunicationConstants.DATAFIELD_TYPE_SINGLE: return BitConverter.ToSingle(Read(data, 4), 0);
                case CommunicationConstants.DATAFIELD_TYPE_GUID: return new Guid(Read(data, 16));
                case CommunicationConstants.DATAFIELD_TYPE_TIMESPAN: return new TimeSpan(BitConverter.ToInt64(Read(data, 8), 0));
                case CommunicationConstants.DATAFIELD_TYPE_DECIMAL:
                    byte[] bits = Read(data, 16);
                    // This rebuilds the four GetBits ints in the order Serialize(decimal) wrote
                    // them.
                    return new decimal(new int[] { BitConverter.ToInt32(bits, 0), BitConverter.ToInt32(bits, 4), BitConverter.ToInt32(bits, 8), BitConverter.ToInt32(bits, 12) });
                // The cursor has already moved past the unknown tag when this throws.
                default: throw new CommunicationException("Unknown field type " + tag);
            }
        }

        /// <summary>
        /// Mapped types travel under their client names, others under their full names.
        /// </summary>
        private static string ClientTypeName(Type type) {
            // A null from the mapping means the type is unmapped, and then the full name is sent
            // as it is.
            return CommunicationClassMapping.GetClientClassName(type.FullName) ?? type.FullName;
        }

        /// <summary>
        /// GetServerClass drops "[]", so array types are rebuilt here. An unmapped name throws.
        /// </summary>
        private static Type ServerType(string clientName) {
            // object is returned without a mapping lookup.
            if (clientName == typeof(object).FullName) return typeof(object);

            Type type = CommunicationClassMapping.GetServerClass(clientName);
            if (type == null) throw new CommunicationException("Class '" + clientName + "' is not found");
            // For a client name ending in the array brackets, the mapping gives the element type,
            // and MakeArrayType turns that element type into its array type.
            return clientName.EndsWith(CommunicationClassMapping.ARRAY_BRACKETS) ? type.MakeArrayType() : type;
        }

        /// <summary>
        /// Builds one tag byte followed by the parts joined in order, with no length of its own.
        /// Lengths come only from the parts the callers pass.
        /// </summary>
        private static byte[] Field(byte tag, params byte[][] parts) {
            List<byte> result = new List<byte>();
            result.Add(tag);
            foreach (byte[] part in parts)
                result.AddRange(part);
            return result.ToArray();
        }

        private void ReadTag(byte[] data, byte expected) {
            byte tag = Read(data, 1)[0];
            if (tag != expected) throw new CommunicationException("Field type " + expected + " expected, found " + tag);
        }

        private string ReadString(byte[] data) {
            int length = BitConverter.ToInt32(Read(data, 4), 0);
            // A negative length stands for null and reads no further bytes. Any other length reads
            // that many bytes and decodes them as UTF-8.
            return length < 0 ? null : Encoding.UTF8.GetString(Read(data, length));
        }

        private byte[] Read(byte[] data, int count) {
            // The range is checked before anything is copied, so on failure the cursor stays where
            // it was. For example, with position 10 in a 12-byte buffer, Read(data, 4) needs bytes
            // up to 14 and throws.
            if (count < 0 || __Position + count > data.Length) throw new CommunicationException("Unexpected end of data");

            byte[] result = new byte[count];
            Array.Copy(data, __Position, result, 0, count);
            // Moving the cursor here is what makes consecutive reads walk through the fields in
            // sequence.
            __Position += count;
            return result;
        }
    }
}
