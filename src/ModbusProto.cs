/*
 * Builds Modbus RTU request frames and sends them over a Comms link that all instances share.
 * TXMessageBin assembles slave ID, function code and caller-supplied payload bytes, then appends
 * the CRC. The link fills RXMessageBin and the status fields. Send opens and closes the connection
 * for each batch. Start, Send_NoOpenDispose and Stop let several batches share one open
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Windows;

namespace CommsLib
{
    public class ModbusProto : IMessage
    {

        /// <summary>
        /// Written as the first byte of every outgoing frame.
        /// </summary>
        public byte SlaveID { get; set; }
        #region Properties
        public string TXMessage
        {
            get
            {
                var txMessage = new StringBuilder("");

                foreach (byte _bin in TXMessageBin)
                    txMessage.AppendFormat("{0:X2}", _bin);

                return txMessage.ToString();
            }
            set { throw new NotSupportedException(); }
        }
        public int TXCommand { get; set; }
        public int PercentDone { get; set; }
        public string Transport { get; set; }

        private List<Byte> _rxMessageBin;

        /// <summary>
        /// Copied unchanged after the function code, so register addresses, counts and values must
        /// already be in wire order.
        /// </summary>
        public List<Byte> Payload { get; set; }
        #endregion

        #region Members and Accessors
        /// <summary>
        /// Static, so every ModbusProto shares one link; a non-null Comms passed to the constructor
        /// replaces it.
        /// </summary>
        private static Comms _commsIfc;
        #endregion

        public enum Commands
        {
            ReadCoil = 0x01, //Read Discrete Outputs ("Coils")
            ReadDiscreteInput = 0x02, //Read Discrete Inputs
            ReadHoldingRegs = 0x03,  //Read Multiple Input Registers
            ReadInputRegs = 0x04,  //Read Input Registers
            WriteCoil = 0x05,  //Write Single Discrete Output ("Coil")
            WriteHoldingReg = 0x06,  //Write Single Holding Register
            WriteCoils = 0x0F,  //Write Multiple Discrete Outputs ("Coils")
            WriteHoldingRegs = 0x10  //Write Multiple Holding Registers
        }




        //Constructor
        public ModbusProto(Comms curComms = null)
        {
            _commsIfc = curComms ?? _commsIfc ?? new Comms();
            ExpectsResponse = true;
            // Only a TCP connection yields Ethernet; every other connection type is treated as
            // Serial.
            if (_commsIfc.Connection == Comms.ConnectionType.TCP)
                Transport = "Ethernet";
            else
                Transport = "Serial";
            Payload = new List<Byte>();
        }


        #region Methods

        public List<byte> TXMessageBin
        {
            get
            {
                var messageList = new List<byte>();
                messageList.Add(SlaveID);
                // The cast keeps only the low byte of TXCommand.
                messageList.Add((Byte)TXCommand);
                //Need to provide values for Coils or Registers through the 'Payload' field
                for (int i = 0; i < Payload.Count; i++)
                {
                    //Add the Payload Values
                    messageList.Add(Payload[i]);
                }
                // Example: 01 03 00 00 00 01 gets CRC 0x0A84, appended as 84 then 0A.
                ModbusChecksum(messageList);
                return messageList;
            }
            set { throw new NotSupportedException(); }
        }
        public bool ExpectsResponse { get; set; }
        public string RXMessage
        {
            get
            {
                var rxMessage = new StringBuilder("");

                // RXMessageBin is null until the link assigns it, so reading this before a reply
                // throws.
                foreach (byte _bin in RXMessageBin)
                    rxMessage.AppendFormat("{0:X2}", _bin);

                return rxMessage.ToString();
            }
            set { throw new NotSupportedException(); }
        }
        public List<Byte> RXMessageBin { get { return _rxMessageBin; } set { _rxMessageBin = value; } }
        public Comms.Errors TXStatus { get; set; }
        public Comms.Errors RXStatus { get; set; }

        public void Disconnect()
        {
            if (Transport.Contains("Serial"))
            {
                _commsIfc.DisposeSerialPort();
            }
            else if (Transport.Contains("Ethernet"))
            {
                _commsIfc.DisposeTcpConn();
            }
        }

        /// <summary>
        /// Start must run before Send_NoOpenDispose, and Stop must follow it, because that method
        /// neither opens nor closes the connection.
        /// </summary>
        public void Start()
        {
            if (Transport.Contains("Ethernet"))
                _commsIfc.SetupConnection(Comms.ConnectionType.TCP);
            else if (Transport.Contains("Serial"))
                _commsIfc.SetupConnection(Comms.ConnectionType.Serial);
        }

        public bool Send_NoOpenDispose(List<IMessage> msgs)
        {
            List<IMessage> threadMsg = new List<IMessage>();
            bool passed = true;

            for (int currentMessageIndex = 0; currentMessageIndex < msgs.Count; currentMessageIndex++)
            {
                threadMsg.Clear();
                // Every entry must be a ModbusProto; the cast throws for any other IMessage type.
                var msg = (ModbusProto)msgs[currentMessageIndex];
                threadMsg.Add(msg);

                _commsIfc.DXMTransmitRecSync(threadMsg, 25);

                // Any failure marks the batch failed, but the remaining messages are still sent.
                if (msg.RXStatus != Comms.Errors.Success || msg.TXStatus != Comms.Errors.Success)
                    passed = false;
            }

            return passed;
        }

        public void Stop()
        {
            _commsIfc.DisposeConnection();
        }

        /// <summary>
        /// Opens the connection, sends each message separately, and disposes the connection once
        /// all are done.
        /// </summary>
        public bool Send(List<IMessage> msgs)
        {
            List<IMessage> threadMsg = new List<IMessage>();
            bool passed = true;

            if (Transport.Contains("Ethernet"))
                _commsIfc.SetupConnection(Comms.ConnectionType.TCP);
            else if (Transport.Contains("Serial"))
                _commsIfc.SetupConnection(Comms.ConnectionType.Serial);

            for (int currentMessageIndex = 0; currentMessageIndex < msgs.Count; currentMessageIndex++)
            {
                threadMsg.Clear();
                var msg = (ModbusProto)msgs[currentMessageIndex];
                threadMsg.Add(msg);

                _commsIfc.DXMTransmitRecSync(threadMsg, 25);

                if (msg.RXStatus != Comms.Errors.Success || msg.TXStatus != Comms.Errors.Success)
                    passed = false;
            }

            _commsIfc.DisposeConnection();

            return passed;

        }
        #endregion

       

        public Comms.PacketFormat MessageFormat { get; set; }
        public bool LegacyMessage { get; set; }

        /// <summary>
        /// Appends to the caller's list in place, low CRC byte first, as Modbus RTU sends it.
        /// </summary>
        public void ModbusChecksum(List<byte> bytes) {
            ushort crc = Checksum(bytes.ToArray());
            bytes.Add(Convert.ToByte(crc & 0x00FF));
            bytes.Add(Convert.ToByte(crc >> 8));
        }

        //Compute the MODBUS RTU CRC
        private ushort Checksum(byte[] bytes) {
            // CRC-16 with reflected polynomial 0xA001 and a start value of 0xFFFF, processing each
            // byte least significant bit first.
            ushort crc = 0xFFFF;
            for (int pos = 0; pos<bytes.Length; pos++) {
                crc ^= bytes[pos];
                for (int i = 8; i != 0; i--) {
                    if ((crc & 0x0001) != 0) {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }

    }
}
