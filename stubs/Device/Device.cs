// Stand-in for the device (a DXM controller, a Modbus RTU slave, a Banner Bus or Seldenor sensor),
// for a machine that has none: not the real firmware. It answers each request with a reply computed
// from it; a frame whose check fails gets no answer, as from a real device.
// Usage: Device [tcp PORT] [serial PATH dxm|modbus|bannerbus|legacy|seldenor]
//   tcp: DXM commands on 127.0.0.1:PORT; serial: the far end of stubs/serial-port.sh (/tmp/ttyV0-device).
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommsLib.Stubs
{
    public sealed class Device : IDisposable
    {
        public const string FirmwareVersion = "DXM stand-in firmware 1.0.0";
        private static readonly int[] DxmCommands = { 103, 200, 449, 1001, 1002, 1003 };

        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ushort[] _registers = new ushort[65536];
        private TcpListener _listener;
        private SerialPort _port;
        private Thread _serial;

        public int Port { get; private set; }

        public static int Main(string[] args)
        {
            var devices = new List<Device>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "tcp" && i + 1 < args.Length)
                    devices.Add(Tcp(int.Parse(args[++i])));
                else if (args[i] == "serial" && i + 2 < args.Length)
                    devices.Add(Serial(args[++i], args[++i]));
                else
                    devices.Clear();
            }
            if (devices.Count == 0)
            {
                Console.Error.WriteLine("usage: Device [tcp PORT] [serial PATH dxm|modbus|bannerbus|legacy|seldenor]");
                return 2;
            }
            Console.WriteLine("Device stand-in ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Serves DXM commands on 127.0.0.1 at the given port (0: any free one, see Port).</summary>
        public static Device Tcp(int port)
        {
            var device = new Device { _listener = new TcpListener(IPAddress.Loopback, port) };
            device._listener.Start();
            device.Port = ((IPEndPoint)device._listener.LocalEndpoint).Port;
            Task.Run(device.AcceptClients);
            return device;
        }

        /// <summary>Answers the given protocol on the serial line at path.</summary>
        public static Device Serial(string path, string protocol)
        {
            Func<byte[], byte[]> answer;
            var device = new Device();
            switch (protocol)
            {
                case "dxm": answer = frame => Encoding.ASCII.GetBytes(Dxm(Encoding.ASCII.GetString(frame))); break;
                case "modbus": answer = device.Modbus; break;
                case "bannerbus": answer = frame => BannerBus(frame, false); break;
                case "legacy": answer = frame => BannerBus(frame, true); break;
                case "seldenor": answer = Seldenor; break;
                default: throw new ArgumentException("unknown protocol " + protocol);
            }
            device._port = new SerialPort(path);
            device._port.Open();
            device._port.DiscardInBuffer(); // what was sent while nothing listened is lost, as on a real line
            device._serial = new Thread(() => device.ServeSerial(answer)) { IsBackground = true };
            device._serial.Start();
            return device;
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
            _serial?.Join();
            _port?.Close();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Task.Run(() => ServeTcp(client));
                }
            }
            catch (SocketException) { } // listener stopped
            catch (ObjectDisposedException) { }
        }

        private void ServeTcp(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var text = new StringBuilder();
                var buf = new byte[1024];
                int n;
                try
                {
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        text.Append(Encoding.ASCII.GetString(buf, 0, n));
                        int end = text.ToString().LastIndexOf('\r');
                        if (end < 0)
                            continue;
                        byte[] reply = Encoding.ASCII.GetBytes(Dxm(text.ToString(0, end + 1)));
                        text.Remove(0, end + 1);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (System.IO.IOException) { } // the client went away
            }
        }

        // A frame ends when the line has been silent for about 10 ms, as Modbus RTU frames do.
        private void ServeSerial(Func<byte[], byte[]> answer)
        {
            var frame = new List<byte>();
            int silent = 0;
            while (!_stop.IsCancellationRequested)
            {
                int count = _port.BytesToRead;
                if (count > 0)
                {
                    var buf = new byte[count];
                    frame.AddRange(buf.Take(_port.Read(buf, 0, count)));
                    silent = 0;
                }
                else if (frame.Count > 0 && ++silent >= 5)
                {
                    byte[] reply;
                    try { reply = answer(frame.ToArray()); }
                    catch (IndexOutOfRangeException) { reply = null; } // a frame too short for its function
                    if (reply != null && reply.Length > 0)
                        _port.Write(reply, 0, reply.Length);
                    frame.Clear();
                }
                Thread.Sleep(2);
            }
        }

        // Each CMDnnnn line gets an answer line; a firmware version for GetFWVers (103).
        private static string Dxm(string lines)
        {
            var reply = new StringBuilder();
            foreach (string line in lines.Split('\r').Where(l => l.Length > 0))
            {
                if (line.Length < 7 || !line.StartsWith("CMD") || !line.Substring(3, 4).All(char.IsDigit))
                    reply.Append("BAD_SYNTAX");
                else
                {
                    int command = int.Parse(line.Substring(3, 4));
                    reply.Append(command == 103 ? FirmwareVersion : DxmCommands.Contains(command) ? "SUCCESS" : "BAD_COMMAND");
                }
                reply.Append('\r');
            }
            return reply.ToString();
        }

        // Modbus RTU: 16-bit holding registers kept in memory.
        private byte[] Modbus(byte[] frame)
        {
            int last = frame.Length - 2;
            if (frame.Length < 4 || Crc16(frame.Take(last)) != (frame[last] | frame[last + 1] << 8))
                return null;
            var reply = new List<byte> { frame[0], frame[1] };
            int address = frame[2] << 8 | frame[3];
            int count = frame[4] << 8 | frame[5];
            switch (frame[1])
            {
                case 0x03:
                case 0x04:
                    reply.Add((byte)(count * 2));
                    for (int i = 0; i < count; i++)
                    {
                        ushort value = _registers[(address + i) & 0xFFFF];
                        reply.Add((byte)(value >> 8));
                        reply.Add((byte)value);
                    }
                    break;
                case 0x06:
                    _registers[address] = (ushort)count;
                    reply.AddRange(frame.Skip(2).Take(4));
                    break;
                case 0x10:
                    for (int i = 0; i < count; i++)
                        _registers[(address + i) & 0xFFFF] = (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                    reply.AddRange(frame.Skip(2).Take(4));
                    break;
                default:
                    reply[1] = (byte)(frame[1] | 0x80);
                    reply.Add(0x01); // illegal function
                    break;
            }
            ushort crc = Crc16(reply);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            return reply.ToArray();
        }

        private static ushort Crc16(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        // Banner Bus: SOH, address, command, length (8-bit legacy, 16-bit low first extended), data, checksum.
        // The answer has the same address and command, and the request's data echoed.
        private static byte[] BannerBus(byte[] frame, bool legacy)
        {
            int header = legacy ? 4 : 5;
            if (frame.Length < header + 2)
                return null;
            int length = legacy ? frame[3] : frame[3] | frame[4] << 8;
            ushort check = BannerChecksum(frame.Take(frame.Length - 2));
            if (frame.Length != header + length + 2 || check != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                return null;
            return frame; // the same packet, so its length and checksum are the reply's own
        }

        private static ushort BannerChecksum(IEnumerable<byte> bytes)
        {
            ushort sum = 0;
            foreach (byte b in bytes)
                sum += b;
            return (ushort)~sum;
        }

        // Seldenor bus: command code, data code, data1, data0 and an XOR check seeded with 0x5A.
        private static byte[] Seldenor(byte[] frame)
        {
            if (frame.Length != 5 || SeldenorCheck(frame.Take(4)) != frame[4])
                return null;
            return frame; // the same four bytes, so the check just computed is the reply's own
        }

        private static byte SeldenorCheck(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate((byte)0x5A, (check, b) => (byte)(check ^ b));
        }
    }
}
