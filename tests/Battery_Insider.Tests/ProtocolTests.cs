/*
 * Checks the two wire protocols against fixed bytes: the Modbus request builder and CRC check, and
 * the Zalvatia header writers read back through their parsers, plus the Zalvatia CRC check and
 * status text. No test opens a connection.
 */
using Battery_Insider;
using Xunit;

namespace Battery_Insider.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void BuildMessage_ReadsInputRegistersWithBigEndianFieldsAndCrcLowByteFirst()
        {
            CommunicationInterface noInterface = null;
            Modbus modbus = new Modbus(ref noInterface);
            byte[] message = new byte[8];

            modbus.BuildMessage(1, 4, 0x0000, 10, ref message);

            // Slave 1, function 4, then start 0x0000 and count 10 as big-endian words, then the
            // two CRC bytes with the low byte first.
            Assert.Equal(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x0A, 0x70, 0x0D }, message);
        }

        [Fact]
        public void CheckResponse_AcceptsItsOwnCrcAndRejectsAChangedByte()
        {
            byte[] response = { 0x01, 0x03, 0x04, 0x00, 0x01, 0x00, 0x02, 0x2A, 0x32 };
            Assert.True(Modbus.CheckResponse(response));

            // Changing one data byte from 0x01 to 0x02 must make the stored CRC 0x2A 0x32 fail.
            response[4] = 0x02;
            Assert.False(Modbus.CheckResponse(response));
        }
    }

    public class ZalvatiaProtocolTests
    {
        [Fact]
        public void HeadersAndCrc_ReadBackThroughTheParsers()
        {
            byte[] message = new byte[1024];
            int added = 0;

            ZalvatiaProtocol.AddDataLinkHeader((byte)commandID.FirmwareUpdate, 0, 35, ref message, ref added);
            ZalvatiaProtocol.AddTransportHeader((byte)payloadFirmType.FirmData, 600, 70, 5, ref message, ref added);
            // AddCRC runs last, and flipping byte 9 below breaks the check, so the CRC covers the
            // header bytes before it.
            ZalvatiaProtocol.AddCRC(ref message, ref added);

            // By now the 1024-byte buffer has been replaced by an array holding just the 18 bytes
            // written.
            Assert.Equal(18, message.Length);
            Assert.Equal(0x6C, message[0]);
            // Byte 1 is the complement of byte 0 (0x6C ^ 0xFF = 0x93).
            Assert.Equal(0x93, message[1]);
            Assert.Equal(0x0C, ZalvatiaProtocol.GetLinkInfoPrefix(message));
            Assert.Equal(0, ZalvatiaProtocol.GetLinkSourceID(message));
            CommunicationInterface noInterface = null;
            ZalvatiaProtocol protocol = new ZalvatiaProtocol(ref noInterface);
            Assert.Equal(35, protocol.GetLinkTargetID(message));
            // Only the low byte of the length comes back: 600 = 0x258, giving 0x58 = 88.
            Assert.Equal(600 & 0xFF, protocol.GetPayloadLen(message));
            Assert.Equal(70, protocol.GetTotalPacks(message));
            Assert.Equal(5, protocol.GetCurrentPack(message));
            Assert.True(ZalvatiaProtocol.CheckResponseCRC(message));

            message[9] ^= 0x01;
            Assert.False(ZalvatiaProtocol.CheckResponseCRC(message));
        }

        [Fact]
        public void GetLinkInfoPrefix_RejectsAByteThatIsNotTheComplement()
        {
            // 0x92 is not the complement of 0x6C, so the prefix read yields 0.
            Assert.Equal(0, ZalvatiaProtocol.GetLinkInfoPrefix(new byte[] { 0x6C, 0x92 }));
        }

        [Fact]
        public void GetStatusString_ReadsTheLowSixBitsOfByte16()
        {
            byte[] response = new byte[18];
            // Only the low six bits of byte 16 select the text. 0xC0 has them all clear and reads
            // as OK, and 0x09 matches no known code.
            response[16] = 0xC0;
            Assert.Equal("Status : OK", ZalvatiaProtocol.GetStatusString(response));
            response[16] = 0x08;
            Assert.Equal("Firmware CRC calculated mismatch", ZalvatiaProtocol.GetStatusString(response));
            response[16] = 0x09;
            Assert.Equal("Unknown status", ZalvatiaProtocol.GetStatusString(response));
        }
    }
}
