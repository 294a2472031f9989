using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommsLib;
using CommsLib.Stubs;
using Xunit;

namespace CommsLib.Tests
{
    /// <summary>
    /// Exchanges with the device stand-in (stubs/Device) on the far end of the serial-port stand-in
    /// (stubs/serial-port.sh, which the README's test command runs these tests under), or over TCP on loopback.
    /// </summary>
    public class ExchangeTests
    {
        private const string Port = "/dev/ttyV0";
        private const string DeviceEnd = "/tmp/ttyV0-device";

        private static Comms SerialComms(int retries = 1, int timeout = 500, Comms.TimeoutPolicy policy = Comms.TimeoutPolicy.None, CancellationToken token = default)
        {
            var comms = new Comms();
            comms.ConfigureComms(policy, 10, Port, Comms.ConnectionType.Serial, retries, 19200, timeout, Parity.None, token);
            return comms;
        }

        private static ExtendedBannerBus Ping(bool legacy, params byte[] data)
        {
            return new ExtendedBannerBus(legacy) { TXAddress = 5, TXCommand = (byte)ExtendedBannerBus.Commands.Ping, TXData = data.ToList() };
        }

        /// <summary>
        /// A request to slave 1. The payload is the bytes after the function code, without the CRC.
        /// </summary>
        private static ModbusProto Modbus(Comms comms, ModbusProto.Commands function, params byte[] payload)
        {
            return new ModbusProto(comms) { SlaveID = 1, TXCommand = (int)function, Payload = payload.ToList() };
        }

        /// <summary>
        /// Counts log lines that begin with start, such as Opened, Closing, Timeout or Entering
        /// SerialTX.
        /// </summary>
        private static int Count(Comms comms, string start)
        {
            return comms.CommsBuffer.Count(line => line.StartsWith(start));
        }

        [Fact]
        public void DXMProtocolSend_OverTcp_GetsAnAnswerForEachCommand()
        {
            // Port 0 lets the listener take any free port, which is read back through device.Port.
            using (Device device = Device.Tcp(0))
            {
                var comms = new Comms();
                comms.ConfigureCommsWEth(Comms.TimeoutPolicy.None, 10, "", Comms.ConnectionType.TCP, 1, 19200, 500, Parity.None, CancellationToken.None, "127.0.0.1", device.Port);
                var version = new DXMProtocol(comms) { TXCommand = (int)DXMProtocol.Commands.GetFWVers };
                // built without a Comms, it goes through the one the protocol was given
                var unknown = new DXMProtocol() { TXCommand = 42, TXMessage = "x" };

                Assert.True(version.Send(new List<IMessage> { version, unknown }));
                Assert.Equal("CMD0042x\r", unknown.TXMessage);
                Assert.Equal(Device.FirmwareVersion + "\r", version.RXMessage);
                Assert.Equal("BAD_COMMAND\r", unknown.RXMessage);
                Assert.Equal("Connected to 127.0.0.1 on port " + device.Port, comms.CommsBuffer.First());
                Assert.Equal("Closed IP: 127.0.0.1:" + device.Port, comms.CommsBuffer.Last());
            }
        }

        [Fact]
        public void DXMProtocolSend_OverSerial_ExchangesAsciiCommands()
        {
            using (Device.Serial(DeviceEnd, "dxm"))
            {
                Comms comms = SerialComms();
                var reboot = new DXMProtocol(comms) { TXCommand = (int)DXMProtocol.Commands.Reboot, MessageFormat = Comms.PacketFormat.ASCII };
                // 63 characters with its \r, so Send pends one more \r
                var file = new DXMProtocol(comms) { TXCommand = (int)DXMProtocol.Commands.SendFile, TXMessage = new string('A', 55), MessageFormat = Comms.PacketFormat.ASCII };

                // Over serial in ASCII format the answers are expected without the carriage return
                // that the TCP answers keep.
                Assert.True(reboot.Send(new List<IMessage> { reboot, file }));
                Assert.EndsWith("\r\r", file.TXMessage);
                Assert.Equal("SUCCESS", reboot.RXMessage);
                Assert.Equal("SUCCESS", file.RXMessage);
                Assert.Equal("Opened " + Port, comms.CommsBuffer.First());
                Assert.Equal("Closed " + Port, comms.CommsBuffer.Last());
            }
        }

        [Fact]
        public void ModbusSend_WritesRegistersThenReadsThemBack()
        {
            using (Device.Serial(DeviceEnd, "modbus"))
            {
                Comms comms = SerialComms();
                ModbusProto write = Modbus(comms, ModbusProto.Commands.WriteHoldingRegs, 0x00, 0x10, 0x00, 0x02, 0x04, 0x12, 0x34, 0x56, 0x78);
                // Built with null, read goes through write's Comms. Its answer is 01 03, byte
                // count 04, the four data bytes and a two-byte CRC, nine bytes in all.
                ModbusProto read = Modbus(null, ModbusProto.Commands.ReadHoldingRegs, 0x00, 0x10, 0x00, 0x02);

                Assert.True(write.Send(new List<IMessage> { write, read }));
                Assert.StartsWith("011000100002", write.RXMessage);
                Assert.StartsWith("01030412345678", read.RXMessage);
                Assert.Equal(9, read.RXMessageBin.Count);
            }
        }

        [Fact]
        public void ModbusStartSendStop_ExchangesManyUnderOneOpen()
        {
            using (Device.Serial(DeviceEnd, "modbus"))
            {
                Comms comms = SerialComms();
                ModbusProto write = Modbus(comms, ModbusProto.Commands.WriteHoldingReg, 0x00, 0x20, 0xBE, 0xEF);
                ModbusProto read = Modbus(comms, ModbusProto.Commands.ReadHoldingRegs, 0x00, 0x20, 0x00, 0x01);

                // Start opens the port once and Stop closes it. The Send_NoOpenDispose calls
                // between them use the port as it is, so the log shows one Opened.
                write.Start();
                Assert.True(write.Send_NoOpenDispose(new List<IMessage> { write }));
                Assert.True(read.Send_NoOpenDispose(new List<IMessage> { read }));
                write.Stop();

                Assert.Equal(write.TXMessage, write.RXMessage);
                Assert.StartsWith("010302BEEF", read.RXMessage);
                Assert.Equal(1, Count(comms, "Opened"));
                Assert.Equal("Closed " + Port, comms.CommsBuffer.Last());
            }
        }

        [Fact]
        public void SeldenorBusSend_GetsTheFrameBack()
        {
            using (Device.Serial(DeviceEnd, "seldenor"))
            {
                var frame = new SeldenorBusProto(SerialComms()) { CommandCode = 0x21, DataCode = 0x02, Data1 = 0x00, Data0 = 0x7F };
                var second = new SeldenorBusProto() { CommandCode = 0x21, DataCode = 0x03, Data1 = 0x01, Data0 = 0x00 };

                Assert.True(frame.Send(new List<IMessage> { frame, second }));
                Assert.Equal(frame.TXMessageBin, frame.RXMessageBin);
                Assert.Equal(second.TXMessageBin, second.RXMessageBin);
            }
        }

        [Fact]
        public void SyncTXRX_ReadsExtendedAndLegacyPacketsByTheirHeaderLength()
        {
            foreach (bool legacy in new[] { false, true })
            {
                using (Device.Serial(DeviceEnd, legacy ? "legacy" : "bannerbus"))
                {
                    ExtendedBannerBus packet = Ping(legacy, 1, 2, 3);
                    SerialComms().SyncTXRX(new List<IMessage> { packet });

                    Assert.Equal(Comms.Errors.Success, packet.RXStatus);
                    Assert.Equal(5, packet.RXAddress);
                    Assert.Equal((byte)ExtendedBannerBus.Commands.Ping, packet.RXCommand);
                    Assert.Equal(new List<byte> { 1, 2, 3 }, packet.RXData);
                    Assert.Equal(packet.TXMessageBin, packet.RXMessageBin);
                }
            }
        }

        [Fact]
        public void ExtendedBannerBusSend_OpensTheConfiguredPort_AndTellsWhetherItWasAnswered()
        {
            ExtendedBannerBus packet = Ping(false, 7, 8);
            // The packet is configured directly, and Send with no arguments exchanges just this
            // packet.
            packet.ConfigureComms(10, Port, 1, 19200, 300, Parity.None, CancellationToken.None);
            using (Device.Serial(DeviceEnd, "bannerbus"))
            {
                Assert.True(packet.Send());
                Assert.Equal(5, packet.RXAddress);
                Assert.Equal((byte)ExtendedBannerBus.Commands.Ping, packet.RXCommand);
                Assert.Equal(new List<byte> { 7, 8 }, packet.RXData);
            }
            Assert.False(packet.Send(new List<IMessage> { packet }));
        }

        [Fact]
        public void CommsBuffer_LogsOpenSendReceiveAndClose()
        {
            using (Device.Serial(DeviceEnd, "bannerbus"))
            {
                Comms comms = SerialComms();
                ExtendedBannerBus packet = Ping(false, 9);
                comms.SyncTXRX(new List<IMessage> { packet });

                List<string> lines = comms.CommsBuffer.ToList();
                Assert.Equal(5, lines.Count);
                Assert.Equal("Opened " + Port, lines[0]);
                Assert.Equal("Entering SerialTX. Sending: " + packet.TXMessage.ToLowerInvariant(), lines[1]);
                Assert.EndsWith(" TX: " + packet.TXMessage, lines[2]);
                Assert.EndsWith(" RX: " + packet.TXMessage, lines[3]);
                Assert.Equal("Closing " + Port, lines[4]);
            }
        }

        [Fact]
        public void PersistentComms_KeepsThePortOpenUntilTheConnectionChanges()
        {
            using (Device.Serial(DeviceEnd, "bannerbus"))
            {
                Comms comms = SerialComms();
                // With PersistentComms set, three exchanges share one open port and none of them
                // closes it.
                comms.PersistentComms = true;
                Assert.True(comms.PersistentComms);
                ExtendedBannerBus first = Ping(false, 1), second = Ping(false, 2);
                comms.SyncTXRX(new List<IMessage> { first });
                comms.SyncTXRX(new List<IMessage> { second });
                Assert.Equal(Comms.Errors.Success, first.RXStatus);
                Assert.Equal(Comms.Errors.Success, second.RXStatus);
                // Reusing first with new data must bring back 3, so the reply is read fresh each
                // time.
                first.TXData = new List<byte> { 3 };
                comms.SyncTXRX(new List<IMessage> { first });
                Assert.Equal(new List<byte> { 3 }, first.RXData);
                Assert.Equal(1, Count(comms, "Opened"));
                Assert.Equal(0, Count(comms, "Closing"));

                // Changing Connection clears PersistentComms and closes the open serial port.
                comms.Connection = Comms.ConnectionType.TCP;
                Assert.False(comms.PersistentComms);
                Assert.Equal("Closing " + Port, comms.CommsBuffer.Last());
            }
        }

        [Fact]
        public void SyncTXRX_WithNoAnswer_MovesOnUnderPolicyNone_AndBacksOffUnderLinearBackOff()
        {
            Comms comms = SerialComms(retries: 3, timeout: 100);
            ExtendedBannerBus packet = Ping(false, 1);
            comms.SyncTXRX(new List<IMessage> { packet, Ping(false, 2) });
            Assert.Equal(2, Count(comms, "Timeout"));
            Assert.Equal(2, Count(comms, "Entering SerialTX"));
            Assert.NotEqual(Comms.Errors.Success, packet.RXStatus);

            // Under LinearBackOff a timeout is followed by a logged sleep.
            comms = SerialComms(retries: 1, timeout: 100, policy: Comms.TimeoutPolicy.LinearBackOff);
            comms.SyncTXRX(new List<IMessage> { Ping(false, 1) });
            Assert.Contains("Timeout, sleeping 1.5s", comms.CommsBuffer);
        }

        [Fact]
        public void SyncTXRX_SendsTheNextMessage_AfterOneThatExpectsNoResponse()
        {
            Comms comms = SerialComms();
            ExtendedBannerBus first = Ping(false, 1), second = Ping(false, 2);
            first.ExpectsResponse = second.ExpectsResponse = false;
            comms.SyncTXRX(new List<IMessage> { first, second });
            Assert.Equal(Comms.Errors.Success, second.TXStatus);
            Assert.Equal(0, Count(comms, "Timeout"));
        }

        [Fact]
        public void DisposeTcpConn_AfterTheDeviceDroppedTheConnection_LetsTheNextSendConnectAgain()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var comms = new Comms();
            comms.ConfigureCommsWEth(Comms.TimeoutPolicy.None, 10, "", Comms.ConnectionType.TCP, 1, 19200, 500, Parity.None, CancellationToken.None, "127.0.0.1", port);
            // The connect is made before the listener accepts. The accepted side is then closed
            // and the listener stopped, so comms holds a connection that the far end has dropped.
            comms.SetupConnection(Comms.ConnectionType.TCP);
            listener.AcceptTcpClient().Close();
            listener.Stop();
            var lost = new DXMProtocol(comms) { TXMessage = "CMD0103\r" };
            comms.DXMTransmitRecSync(new List<IMessage> { lost, lost }, 2);
            comms.DisposeConnection();

            using (Device.Tcp(port))
            {
                var version = new DXMProtocol(comms) { TXCommand = (int)DXMProtocol.Commands.GetFWVers };
                Assert.True(version.Send(new List<IMessage> { version }));
                Assert.Equal(Device.FirmwareVersion + "\r", version.RXMessage);
            }
        }

        [Fact]
        public void Exchanges_OnAPortThatIsNotListed_SendNothing()
        {
            var comms = new Comms();
            // A path with no device behind it: both exchanges log nothing, and the packet's
            // TXStatus stays None.
            comms.ConfigureComms(Comms.TimeoutPolicy.None, 10, "/dev/ttyNotThere", Comms.ConnectionType.Serial, 1, 19200, 100, Parity.None, CancellationToken.None);
            ExtendedBannerBus packet = Ping(false, 1);
            comms.SyncTXRX(new List<IMessage> { packet });
            comms.SyncTXRX_DXM(new List<IMessage> { packet });
            Assert.Empty(comms.CommsBuffer);
            Assert.Equal(Comms.Errors.None, packet.TXStatus);
        }

        [Fact]
        public void DXMTransmitRecSync_OnAClosedPort_LogsSerialPortClosed()
        {
            Comms comms = SerialComms();
            ExtendedBannerBus packet = Ping(false, 1);
            // Without SetupConnection the port is closed, so the call logs one line and sends
            // nothing.
            comms.DXMTransmitRecSync(new List<IMessage> { packet }, 2);
            Assert.Equal(new[] { "Serial port closed" }, comms.CommsBuffer);
            Assert.Equal(Comms.Errors.None, packet.TXStatus);
        }

        [Fact]
        public void CancelledStopTraffic_StopsTheExchange_UnlessIgnored()
        {
            using (Device.Serial(DeviceEnd, "bannerbus"))
            {
                // The token is cancelled from the start, so SyncTXRX and SyncTXRX_DXM send nothing
                // and log no entry line.
                var cancelled = new CancellationToken(true);
                Comms comms = SerialComms(token: cancelled);
                ExtendedBannerBus packet = Ping(false, 1);
                comms.SyncTXRX(new List<IMessage> { packet });
                comms.SetupConnection(Comms.ConnectionType.Serial);
                comms.SyncTXRX_DXM(new List<IMessage> { packet });
                comms.DisposeConnection();
                Assert.Equal(Comms.Errors.None, packet.TXStatus);
                Assert.Equal(0, Count(comms, "Entering SerialTX"));

                // With IgnoreCancellation set, the same token no longer stops either exchange.
                comms.IgnoreCancellation = true;
                comms.SetupConnection(Comms.ConnectionType.Serial);
                comms.SyncTXRX_DXM(new List<IMessage> { packet });
                comms.DisposeConnection();
                Assert.Equal(Comms.Errors.Success, packet.TXStatus);
                Assert.Equal(Comms.Errors.Success, packet.RXStatus);
                comms.SyncTXRX(new List<IMessage> { packet });
                Assert.Equal(Comms.Errors.Success, packet.RXStatus);
            }
        }
    }
}
