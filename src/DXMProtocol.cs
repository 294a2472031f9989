/*
 * Sends text commands as ASCII lines over a Comms link that all instances share. Each DXMProtocol
 * instance holds one request's command number and text, plus the reply and status fields that the
 * link fills in. Send takes a list of such instances and opens TCP or serial according to
 * Transport. It then frames each message as "CMD", a four-digit command and the text, transmits
 * and receives it, and disposes the connection once all are done.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace CommsLib
{
    public class DXMProtocol : IMessage
    {
        #region Properties
        public string TXMessage { get; set; }
        public int TXCommand { get; set; }
        public int PercentDone { get; set; }
        public string Transport { get; set; }
        public List<Byte> TXMessageBin { get; set; }
        public bool ExpectsResponse { get; set; }
        public string RXMessage { get; set; }
        public List<Byte> RXMessageBin { get; set; }
        public Comms.Errors TXStatus { get; set; }
        public Comms.Errors RXStatus { get; set; }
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
        /// Static, so every DXMProtocol uses one link; the constructor replaces it only when given
        /// a non-null Comms, and creates one on the first construction without an argument.
        /// </summary>
        private static Comms _commsIfc;
        #endregion

        //Constructor
        public DXMProtocol(Comms curComms = null)
        {
            _commsIfc = curComms ?? _commsIfc ?? new Comms();
            ExpectsResponse = true;
            // Transport is fixed here from the link's connection type: anything other than Serial
            // becomes Ethernet. Send and Disconnect later branch on this string.
            if (_commsIfc.Connection == Comms.ConnectionType.Serial)
                Transport = "Serial";
            else
                Transport = "Ethernet";
        }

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
                // Every entry must be a DXMProtocol, since this cast throws for any other IMessage
                // type.
                var msg = (DXMProtocol)msgs[currentMessageIndex];
                /******
                 * This section is to build the message as we need to so we can send from the Hex Editors
                 * and get the same results, this is modified from the original messages and the non hex editors
                 *****/
                var txMessage = new StringBuilder();
                //leadingzeroes must be entered for commands less than 1000 and 100
                txMessage.AppendFormat("CMD{0:D4}{1}\r", msg.TXCommand, msg.TXMessage);

                //need to pend a cr if full to ensure we accept the packet
                if ((txMessage.Length % 64) == 63)
                {
                    // Example: command 103 with a 55-character text gives 3 + 4 + 55 + 1 = 63
                    // characters, so a second carriage return brings it to 64.
                    txMessage.Append("\r");
                }

                
                // The framed text replaces TXMessage, so sending the same object again wraps it in
                // a second CMD prefix.
                msg.TXMessage = txMessage.ToString();

                threadMsg.Add(msg);

                _commsIfc.DXMTransmitRecSync(threadMsg,2);

                // One failed message marks the whole batch failed, but the loop still sends the
                // remaining messages.
                if (msg.RXStatus != Comms.Errors.Success || msg.TXStatus != Comms.Errors.Success)
                    passed = false;
               

            }

            _commsIfc.DisposeConnection();

            return passed;
          
        }

        private int GetCRCForString(string curSubStr)
        {
            var byteArray = Encoding.ASCII.GetBytes(curSubStr);
            return CRCHelper.Calc_CRC(byteArray);
        }

        #endregion

        public Comms.PacketFormat MessageFormat { get; set; }
        public bool LegacyMessage { get; set; }
    }
}
