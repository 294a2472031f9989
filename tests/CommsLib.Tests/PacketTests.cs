/*
 * Checks the bytes and text that the protocol classes build and parse, with no device. It covers
 * Banner Bus packets in both length formats, fields read from a received packet, Modbus and
 * Seldenor frames, and the CRC and XOR helpers.
 */
using System.Collections.Generic;
using System.Text;
using CommsLib;
using Xunit;

// The protocol classes share static Comms instances, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommsLib.Tests
{
    public class PacketTests
    {
        [Fact]
        public void ExtendedBannerBus_BuildsPacket_AndTXDataReplacesOldData()
        {
            var packet = new ExtendedBannerBus { TXAddress = 1, TXCommand = (byte)ExtendedBannerBus.Commands.Ping };
            packet.TXData = new List<byte> { 0xAA, 0xBB };
            // The checksum is the complement of the 16-bit byte sum, sent low byte first:
            // F4+01+3E+02+00+AA+BB = 0x29A, and ~0x029A = 0xFD65, sent as 65 FD.
            Assert.Equal("F4013E0200AABB65FD", packet.TXMessage);

            packet.TXData = new List<byte> { 0xCC };
            // Setting TXData again replaces the data and recomputes the length and checksum:
            // F4+01+3E+01+00+CC = 0x200, which gives FF FD.
            Assert.Equal("F4013E0100CCFFFD", packet.TXMessage);
            Assert.Equal(new List<byte> { 0xCC }, packet.TXData);
        }

        [Fact]
        public void LegacyBannerBus_BuildsPacket_AndTXDataReplacesOldData()
        {
            var packet = new ExtendedBannerBus(true) { TXAddress = 1, TXCommand = (byte)ExtendedBannerBus.Commands.Ping };
            packet.TXData = new List<byte> { 0xAA, 0xBB };
            // The legacy length is a single byte, so no 00 follows 02; the byte sum and checksum
            // come out the same as in the extended packet.
            Assert.Equal("F4013E02AABB65FD", packet.TXMessage);

            packet.TXData = new List<byte> { 0xCC, 0xDD, 0xEE };
            Assert.Equal("F4013E03CCDDEE32FC", packet.TXMessage);
            Assert.Equal(new List<byte> { 0xCC, 0xDD, 0xEE }, packet.TXData);
        }

        [Fact]
        public void BannerBusResponse_FieldsAreReadFromRXMessageBin()
        {
            var extended = new ExtendedBannerBus();
            // Fields are read by position from RXMessageBin. In the extended form the data length
            // is bytes 3 and 4, low byte first; in the legacy form it is byte 3 alone.
            extended.RXMessageBin = new List<byte> { 0xF4, 0x07, 0x40, 0x02, 0x00, 0x12, 0x34, 0x7C, 0xFE };
            Assert.Equal(0xF4, extended.RXStartOfHeader);
            Assert.Equal(0x07, extended.RXAddress);
            Assert.Equal(0x40, extended.RXCommand);
            Assert.Equal(2, extended.RXDataLength);
            Assert.Equal(new List<byte> { 0x12, 0x34 }, extended.RXData);
            Assert.Equal(new List<byte> { 0x7C, 0xFE }, extended.RXChecksum);

            var legacy = new ExtendedBannerBus(true);
            legacy.RXMessageBin = new List<byte> { 0xF4, 0x07, 0x40, 0x01, 0x12, 0xB1, 0xFE };
            Assert.Equal(0x07, legacy.RXAddress);
            Assert.Equal(0x40, legacy.RXCommand);
            Assert.Equal(1, legacy.RXDataLength);
            Assert.Equal(new List<byte> { 0x12 }, legacy.RXData);
            Assert.Equal(new List<byte> { 0xB1, 0xFE }, legacy.RXChecksum);
        }

        [Fact]
        public void ModbusFrame_IsSlaveFunctionPayloadAndCrcLowByteFirst()
        {
            var read = new ModbusProto
            {
                SlaveID = 1,
                TXCommand = (int)ModbusProto.Commands.ReadHoldingRegs,
                Payload = new List<byte> { 0x00, 0x00, 0x00, 0x0A }
            };
            // The CRC 0xCDC5 is sent low byte first, C5 then CD.
            Assert.Equal(new List<byte> { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, read.TXMessageBin);
            Assert.Equal("01030000000AC5CD", read.TXMessage);
        }

        [Fact]
        public void SeldenorFrame_EndsWithXorCheckSeededWith5A()
        {
            var frame = new SeldenorBusProto { CommandCode = 1, DataCode = 2, Data1 = 3, Data0 = 0x14 };
            Assert.Equal(new List<byte> { 1, 2, 3, 0x14, 0x4E }, frame.TXMessageBin);
            // The text form writes each byte in decimal, 20 for 0x14 and 78 for 0x4E. The check is
            // 0x5A^1^2^3^0x14 = 0x4E.
            Assert.Equal("0102032078", frame.TXMessage);
        }

        [Fact]
        public void CRCHelper_ComputesCrc16AndSeldenorXor()
        {
            // 0x4B37 is the standard CRC-16/Modbus check value over "123456789". An empty input
            // leaves the XOR at its seed, 0x5A.
            Assert.Equal(0x4B37, CRCHelper.Calc_CRC(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0xCDC5, CRCHelper.Calc_CRC(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A }));
            Assert.Equal(0x5A, CRCHelper.Calc_SeldenorBusXORVal(new byte[0]));
            Assert.Equal(0x4E, CRCHelper.Calc_SeldenorBusXORVal(new byte[] { 1, 2, 3, 0x14 }));
        }
    }
}
