/*
 * Tests the pieces under the router without a network. The quick-command serializer encodes a
 * CommandPacket, and its decoder for each command kind reads it back. The class mapping translates
 * type names between client and server. The adapter, the CRC and Java conversion helpers, and
 * packet and value equality are checked on fixed inputs.
 */
using System;
using ATADevices;
using Communication;
using Communication.Tcp;
using Xunit;

namespace Communication.Tests
{
    public class SerializerTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so no serializer state carries
        /// over between tests.
        /// </summary>
        private readonly QuickCommandSerializer serializer = new QuickCommandSerializer();

        public SerializerTests()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        [Fact]
        public void DecodersReadFieldsInWriteOrder()
        {
            // Each command is encoded with TransformToBytes and decoded with the decoder for its
            // kind. Every decoded parameter must match its original by position, so a decoder
            // reading the fields in another order fails.
            byte[] buffer = { 1, 2, 3 };
            CommandPacket read = serializer.TransformBytesToScsiReadCommand(serializer.TransformToBytes(
                new CommandPacket(Commands.SCSI_READ_SECTORS, 0, 1, false, ATADeviceLocation.Master, buffer, 4, 512)));
            Assert.Equal(new CommandPacket(Commands.SCSI_READ_SECTORS, 0, 1, false, ATADeviceLocation.Master, buffer, 4, 512).Parameters[0], read.Parameters[0]);
            Assert.Equal(buffer, read.Parameters[1]);
            // The two values are compared as an object array, so they must come back as the same
            // boxed type as the ints 4 and 512.
            Assert.Equal(new object[] { 4, 512 }, new[] { read.Parameters[2], read.Parameters[3] });

            CommandPacket write = serializer.TransformBytesToScsiWriteCommand(serializer.TransformToBytes(
                new CommandPacket(Commands.SCSI_WRITE_SECTORS, 0, 1, false, ATADeviceLocation.Slave, 3)));
            Assert.Equal(new object[] { ATADeviceLocation.Slave, 3 }, write.Parameters);

            CommandPacket status = serializer.TransformBytesToReadStatusCommand(serializer.TransformToBytes(
                new CommandPacket(Commands.READ_STATUS, 0, 1, false, (byte)1, (byte)0x50)));
            Assert.Equal(new object[] { (byte)1, (byte)0x50 }, status.Parameters);
        }

        [Fact]
        public void ProcessATACommandCarriesOnlyBytesUIntAndEnums()
        {
            // The test expects the string parameter to be dropped by the encoding. The bool
            // argument to the decoder picks the form: true keeps the trailing byte array, while
            // false ends after the 512.
            CommandPacket command = new CommandPacket(Commands.PROCESS_ATA_COMMAND, 0, 0, false, ATADeviceLocation.Slave, "skipped", 512u, new byte[] { 7 });
            byte[] bytes = serializer.TransformProcessATACommandToBytes(command);

            CommandPacket dataIn = serializer.TransformBytesToProcessATACommand(bytes, true);
            Assert.Equal(new object[] { ATADeviceLocation.Slave, 512, new byte[] { 7 } }, dataIn.Parameters);
            CommandPacket dataOut = serializer.TransformBytesToProcessATACommand(bytes, false);
            Assert.Equal(new object[] { ATADeviceLocation.Slave, 512 }, dataOut.Parameters);
        }

        [Fact]
        public void ExceptionFlagThrowsWithServerText()
        {
            // With the exception flag set, the decoder is expected to throw instead of returning a
            // packet, carrying the server text after [DSEthernet].
            byte[] bytes = serializer.TransformToBytes(new CommandPacket(Commands.SCSI_VERIFY_SECTORS, 0, 0, true, "no medium"));
            CommunicationException ex = Assert.Throws<CommunicationException>(() => serializer.TransformBytesToScsiVerifyCommand(bytes));
            Assert.Equal("[DSEthernet] no medium", ex.Message);
        }

        [Fact]
        public void UnsupportedParametersAreRefused()
        {
            // An int array parameter and a bare boxed int are refused with NotSupportedException,
            // and a null parameter with ArgumentNullException. A bare boxed ushort is accepted and
            // must encode exactly as BinaryDataFormatter serializes it.
            Assert.Throws<NotSupportedException>(() => serializer.TransformToBytes(new CommandPacket(Commands.RESET, 0, 0, false, new int[1])));
            Assert.Throws<NotSupportedException>(() => serializer.TransformToBytes((object)1));
            Assert.Throws<ArgumentNullException>(() => serializer.TransformToBytes(new CommandPacket(Commands.RESET, 0, 0, false, new object[] { null })));
            Assert.Equal(new BinaryDataFormatter().Serialize((ushort)9), serializer.TransformToBytes((object)(ushort)9));
        }

        [Fact]
        public void ClassMappingTranslatesNamesAndArrays()
        {
            // The lowercase atadevices names are client names and the ATADevices names are server
            // names; the [] suffix is kept across the mapping. System names map to themselves. An
            // unknown name gives null from GetClientClassName but a CommunicationException from
            // GetServerClassName.
            Assert.Equal("ATADevices.ATAStatus[]", CommunicationClassMapping.GetServerClassName("atadevices.ATAStatus[]"));
            Assert.Equal("atadevices.Enums.ATAResult", CommunicationClassMapping.GetClientClassName("ATADevices.ATAResult"));
            Assert.Equal("System.Int32", CommunicationClassMapping.GetServerClassName("System.Int32"));
            Assert.Null(CommunicationClassMapping.GetClientClassName("Some.Other"));
            Assert.True(CommunicationClassMapping.HasClientClassName("System.Byte[]"));
            Assert.False(CommunicationClassMapping.HasServerClassName("atadevices.ATAStatus"));
            Assert.Throws<CommunicationException>(() => CommunicationClassMapping.GetServerClassName("Some.Other"));

            // For an array name, GetServerClass gives the element type: atadevices.ATAStatus[]
            // resolves to ATAStatus, not ATAStatus[]. IsObjectType is expected to be true for the
            // class and false for the enum and for string.
            Assert.Equal(typeof(ATAStatus), CommunicationClassMapping.GetServerClass("atadevices.ATAStatus[]"));
            Assert.Equal(typeof(ATADevices.Information.ATADeviceInfo), CommunicationClassMapping.GetServerClass("atadevices.Information.ATADeviceInfo"));
            Assert.True(CommunicationClassMapping.IsObjectType(typeof(ATAStatus)));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(ATAResult)));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(string)));
        }

        /// <summary>
        /// Has only public fields and no properties, so the round trip shows that the adapter
        /// copies fields.
        /// </summary>
        public class PublicFields
        {
            public int Count;
            public string Name;
        }

        [Fact]
        public void AdapterCarriesPublicFields()
        {
            CommandPacketAdapter adapter = new CommandPacketAdapter();
            // The round trip runs through the adapter alone, with no bytes in between.
            CommandPacket back = adapter.TransformToCommandPacket(adapter.TransformToDataPacket(
                new CommandPacket(Commands.RESET, 0, 0, false, new PublicFields { Count = 3, Name = "n" })));
            PublicFields fields = (PublicFields)back.Parameters[0];
            Assert.Equal(3, fields.Count);
            Assert.Equal("n", fields.Name);
        }

        [Fact]
        public void HelpersComputeChecksumsConversionsAndEquality()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII string 123456789. Offset
            // 1 with count 2 runs past a 2-byte array, so an ArgumentOutOfRangeException is
            // expected.
            Assert.Equal(0xCBF43926u, Crc32Calculator.Process(System.Text.Encoding.ASCII.GetBytes("123456789")));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc32Calculator.Process(new byte[2], 1, 2));
            // A signed Java value is read as unsigned bits, so -1 becomes all ones in each width:
            // 4294967295, 65535 and 255.
            Assert.Equal(4294967295u, JavaTypeConverter.ToUInt(-1));
            Assert.Equal((ushort)65535, JavaTypeConverter.ToUShort(-1));
            Assert.Equal((byte)255, JavaTypeConverter.ToByte(-1));

            // Packet equality ignores the two index arguments but not the exception flag.
            // DataValue compares nested values by content, and a ValueType as its type is
            // rejected. DataPacket equality ignores the two middle numbers but not the request id.
            Assert.Equal(new CommandPacket("A", 0, 0, false, 1, "b"), new CommandPacket("A", 1, 1, false, 1, "b"));
            Assert.NotEqual(new CommandPacket("A", 0, 0, false, 1), new CommandPacket("A", 0, 0, true, 1));
            DataValue nested = new DataValue(typeof(int[]), "", new[] { new DataValue(typeof(int), "", 1) }, 1);
            Assert.Equal(nested, new DataValue(typeof(int[]), "", new[] { new DataValue(typeof(int), "", 1) }, 1));
            Assert.NotEqual(nested, new DataValue(typeof(int[]), "", new[] { new DataValue(typeof(int), "", 2) }, 1));
            Assert.Throws<ArgumentException>(() => new DataValue(typeof(ValueType), "", null, 1));
            Assert.Equal(new DataPacket(1, "A", 0, 0, false, new[] { nested }), new DataPacket(1, "A", 3, 3, false, new[] { nested }));
            Assert.NotEqual(new DataPacket(1, "A", 0, 0, false, new[] { nested }), new DataPacket(2, "A", 0, 0, false, new[] { nested }));
        }
    }
}
