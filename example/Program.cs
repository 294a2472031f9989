// The README's example: a DXM command over TCP and a Modbus read over a serial port.
// Usage: Example IP PORT SERIALPORT (example/run.sh runs it against the stand-ins in stubs/).
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using CommsLib;

public static class Program
{
    public static void Main(string[] args)
    {
        var comms = new Comms();
        comms.ConfigureCommsWEth(Comms.TimeoutPolicy.None, 55, args[2], Comms.ConnectionType.TCP, 3, 19200, 1000,
                                 Parity.None, CancellationToken.None, args[0], int.Parse(args[1]));

        var version = new DXMProtocol(comms) { TXCommand = (int)DXMProtocol.Commands.GetFWVers };
        bool sent = version.Send(new List<IMessage> { version });
        Console.WriteLine("DXM GetFWVers over TCP: " + sent + ", answer: " + version.RXMessage.TrimEnd('\r'));

        comms.Connection = Comms.ConnectionType.Serial;
        var read = new ModbusProto(comms)
        {
            SlaveID = 1,
            TXCommand = (int)ModbusProto.Commands.ReadHoldingRegs,
            Payload = new List<byte> { 0x00, 0x00, 0x00, 0x02 } // two registers from address 0
        };
        sent = read.Send(new List<IMessage> { read });
        Console.WriteLine("Modbus read over serial: " + sent + ", answer: " + read.RXMessage);

        Console.WriteLine("CommsBuffer:");
        foreach (string line in comms.CommsBuffer)
            Console.WriteLine("  " + line);
    }
}
