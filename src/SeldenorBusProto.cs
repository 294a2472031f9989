/*
 * Builds fixed five-byte command frames, a command code, a data code, two data bytes and an XOR
 * check byte, and sends them over a Comms link that all instances share. TXMessageBin and
 * TXMessage both compute the check byte through CRCHelper. Send opens the connection, transmits
 * and receives each message, then disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Windows;

namespace CommsLib
{
    public class SeldenorBusProto : IMessage
    {
        #region Properties
        public string TXMessage
        {
            get
            {
                var txMessage = new StringBuilder();
                // Each byte prints in decimal with at least two digits, so a value of 100 or more
                // takes three digits and the fields are not fixed width.
                txMessage.AppendFormat("{0}{1}{2}{3}", CommandCode.ToString("D2"), DataCode.ToString("D2"), Data1.ToString("D2"), Data0.ToString("D2"));
                var bytes = new List<byte>() { CommandCode, DataCode, Data1, Data0 };
                int XORVal = GetXORVal(bytes);
                // Example: bytes 01 02 03 04 give check byte 0x5E, so the text is "0102030494".
                txMessage.Append(XORVal.ToString("D2"));
                return txMessage.ToString();
            }
            set { throw new NotSupportedException(); }
        }
        public int TXCommand { get; set; }
        public int PercentDone { get; set; }
        public string Transport { get; set; }
        public Byte CommandCode { get; set; }
        public Byte DataCode { get; set; }
        public Byte Data1 { get; set; }
        public Byte Data0 { get; set; }

        private List<Byte> _rxMessageBin;
        #endregion

        public enum Commands
        {
            GetFWVers = 103, // 0x67

            Reboot = 200, // 0xC8
            IsPasswdSet = 449, // 0x1C1
            CloseFile = 1003, // 0x3EB
            OpenFile = 1001, // 0x3E9
            SendFile = 1002 // 0x3EA
        }

        #region Members and Accessors
        /// <summary>
        /// Static, so every SeldenorBusProto shares one link; a non-null Comms passed to the
        /// constructor replaces it.
        /// </summary>
        private static Comms _commsIfc;
        #endregion

        //Constructor
        public SeldenorBusProto(Comms curComms = null)
        {
            _commsIfc = curComms ?? _commsIfc ?? new Comms();
            ExpectsResponse = true;
            // Only a TCP connection yields Ethernet; every other connection type is treated as
            // Serial.
            if (_commsIfc.Connection == Comms.ConnectionType.TCP)
                Transport = "Ethernet";
            else
                Transport = "Serial";
        }


        #region IMessage Interface
        public List<byte> TXMessageBin
        {
            get
            {
                var messageList = new List<byte>();
                messageList.Add(CommandCode);
                messageList.Add(DataCode);
                messageList.Add(Data1);
                messageList.Add(Data0);
                // The XOR starts from 0x5A. For 01 02 03 04 it runs 5B, 59, 5A and ends at 5E.
                int XORVal = GetXORVal(messageList);
                messageList.Add((byte)XORVal);
                return messageList;
            }
            set { throw new NotSupportedException(); }
        }
        public bool ExpectsResponse { get; set; }
        /// <summary>
        /// Unlike the TX text, this is a plain stored property and is not built from RXMessageBin.
        /// </summary>
        public string RXMessage { get; set; }
        public List<Byte> RXMessageBin { get { return _rxMessageBin; } set { _rxMessageBin = value; } }
        public Comms.Errors TXStatus { get; set; }
        public Comms.Errors RXStatus { get; set; }
        #endregion

        #region Methods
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
        /// Developer Note: This single entry point opens/closes the connection every time. Not efficient if we
        /// are doing grouped data elements.
        /// </summary>
        /// <param name="msgs"></param>
        /// <returns></returns>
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
                // Every entry must be a SeldenorBusProto; the cast throws for any other IMessage
                // type.
                var msg = (SeldenorBusProto)msgs[currentMessageIndex];
                threadMsg.Add(msg);

                _commsIfc.DXMTransmitRecSync(threadMsg, 5);

                // One failed message marks the batch failed while the loop continues with the
                // rest.
                if (msg.RXStatus != Comms.Errors.Success || msg.TXStatus != Comms.Errors.Success)
                    passed = false;
            }

            _commsIfc.DisposeConnection();

            return passed;

        }

        /// <summary>
        /// Uses only the first four bytes and returns 0 when fewer are given, so a fifth byte never
        /// enters the check.
        /// </summary>
        private int GetXORVal(List<Byte> vals)
        {
            List<byte> bytes = new List<byte>();
            if (vals.Count >= 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    bytes.Add(vals[i]);
                }
                return CRCHelper.Calc_SeldenorBusXORVal(bytes.ToArray());
            }
            else
                return 0;

        }

        #endregion



        public Comms.PacketFormat MessageFormat { get; set; }
        public bool LegacyMessage { get; set; }
    }
}
