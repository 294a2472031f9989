/*
 * Builds and reads binary frames for a serial bus, with a checksum appended. The outgoing frame is
 * kept as a byte list that starts with the 0xF4 header. Typed properties read and write fixed
 * offsets in that list, with a two-byte length in the standard layout and a one-byte length in the
 * legacy layout. TXMessageBin adds a two-byte one's-complement sum when the frame is read, and
 * Send passes the messages to a static serial Comms link, which fills RXMessageBin and the status
 * fields. The RX properties then decode the reply with the same offsets.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace CommsLib
{
    public class ExtendedBannerBus : IMessage
    {

        //Byte List to append the TX Binary
        private List<Byte> _TXbinaryCommand;
        /// <summary>
        /// Holds the received frame as stored by the link, checksum included; it is empty until a
        /// reply arrives.
        /// </summary>
        private List<Byte> _RXbinaryCommand;

        /// <summary>
        /// The TX list starts with only the header byte, so every later setter pads from index 1
        /// onward.
        /// </summary>
        public ExtendedBannerBus(bool useLegacyFormat = false)
        {
            _TXbinaryCommand = new List<byte>();
            _RXbinaryCommand = new List<byte>();
            MessageFormat = Comms.PacketFormat.Binary;
            ExpectsResponse = true;

            // Add the SOH at the start
            _TXbinaryCommand.Add(StartOfHeader);

            // The layout flag is set once here, and the private setter is not called anywhere else
            // in this class, so an instance keeps one layout for its whole life.
            LegacyCommand = useLegacyFormat;
             
        }

        private bool LegacyCommand { get; set; }

        
        /// <summary>
        /// Address is index 1 in both layouts; the branch only chooses which padding helper runs.
        /// </summary>
        public byte TXAddress
        {
            get
            {
                if (!LegacyCommand)
                    return CommandGetter(CommandIndex.Address);
                return LegacyCommandGetter(LegacyCommandIndex.Address);
            }
            set {
                if (!LegacyCommand)
                    CommandSetter(CommandIndex.Address, value);
                else
                    LegacyCommandSetter(LegacyCommandIndex.Address, value);
            } 
        }

        public Byte TXCommandEnum
        {
            get
            {
                // Command is index 2 in both layouts, so reading it through the standard index
                // gives the same byte for legacy frames.
                return CommandGetter(CommandIndex.Command);
            }
            set
            {
                if (!LegacyCommand)
                    CommandSetter(CommandIndex.Command, value);
                else
                    LegacyCommandSetter(LegacyCommandIndex.Command, value);
            }
        }

        public Byte TXCommand
        {
            get {
                if(!LegacyCommand)
                    return CommandGetter(CommandIndex.Command);
                return LegacyCommandGetter(LegacyCommandIndex.Command);
            }
            // Writing TXCommand goes through TXCommandEnum, so both properties set the same byte.
            set => TXCommandEnum = value;
            
        }

        //This is just two byte values
        public ushort TXDataLength
        {
            get
            {
                if(!LegacyCommand)
                    return (ushort)((CommandGetter(CommandIndex.LengthUpper) << 8) | CommandGetter(CommandIndex.LengthLower));
                return LegacyCommandGetter(LegacyCommandIndex.Length);
                
            }
            private set
            {
                if (!LegacyCommand)
                {
                    // split data into upper and lower bytes
                    var upper = Convert.ToByte((value & 0xFF00) >> 8);
                    // Example: a length of 300 (0x012C) stores 0x2C at index 3 and 0x01 at index
                    // 4. In the legacy branch the byte cast keeps only 0x2C.
                    var lower = Convert.ToByte((value & 0x00FF));

                    CommandSetter(CommandIndex.LengthUpper, upper);
                    CommandSetter(CommandIndex.LengthLower, lower);
                }
                else
                    LegacyCommandSetter(LegacyCommandIndex.Length, (byte)value);
            }
            
        }

        public List<byte> TXData
        {
            get
            {
                var dataList = new List<Byte>();
                if (TXDataLength > 0)
                {
                    var dataIndex = 0;
                    if(!LegacyCommand)
                        dataIndex = Convert.ToInt32(CommandIndex.DataStart);
                    else
                        dataIndex = Convert.ToInt32(LegacyCommandIndex.DataStart);
                    // GetRange throws if fewer bytes follow DataStart than the length field
                    // claims.
                    dataList.AddRange(_TXbinaryCommand.GetRange(dataIndex, Convert.ToInt32(TXDataLength)));
                }

                return dataList;
            }
            set
            {
                // Zeroing the length first also pads the header out to the length slot, so the
                // truncation below keeps a full header. When value is null, only the length is
                // cleared and any old data bytes stay in the list.
                TXDataLength = 0;


                if (value != null)
                {
                    // clear out existing data
                    var dataStart = LegacyCommand ? Convert.ToInt32(LegacyCommandIndex.DataStart) : Convert.ToInt32(CommandIndex.DataStart);
                    if (_TXbinaryCommand.Count > dataStart)
                        _TXbinaryCommand = _TXbinaryCommand.Take(dataStart).ToList();



                    /*
                     * Don't allow length over 65535, this could break the formatting
                     */
                    var dataLength = value.Count >= 65535 ? 65535 : value.Count;

                    _TXbinaryCommand.AddRange(value.Take(dataLength));
                    // The length is written after the data, so the length slot already exists and
                    // nothing extra is padded.
                    TXDataLength = Convert.ToUInt16(dataLength);
                }
            }
        }

        /// <summary>
        /// The RX getters read the same offsets from the received list and return 0 for any byte
        /// the reply is too short to hold.
        /// </summary>
        public byte RXStartOfHeader
        {
            get
            {
                if (!LegacyCommand)
                    return CommandGetter(CommandIndex.Header, false);
                else
                    return LegacyCommandGetter(LegacyCommandIndex.Header, false);
            }
        }

        public byte RXAddress
        {
            get
            {
                if (!LegacyCommand)
                    return CommandGetter(CommandIndex.Address, false);
                return LegacyCommandGetter(LegacyCommandIndex.Address, false);
            }
        }

        public byte RXCommand
        {
            get
            {
                if (!LegacyCommand)
                    return CommandGetter(CommandIndex.Command, false);
                return LegacyCommandGetter(LegacyCommandIndex.Command, false);
            }
        }

        //This is just two byte values
        public ushort RXDataLength
        {
            get
            {
                if(!LegacyCommand)
                    return (ushort)((CommandGetter(CommandIndex.LengthUpper, false) << 8) | CommandGetter(CommandIndex.LengthLower, false));
                return LegacyCommandGetter(LegacyCommandIndex.Length, false);
            }
        }

        public List<byte> RXData
        {
            get
            {
                var dataList = new List<Byte>();
                if (RXDataLength > 0)
                {
                    var dataIndex = 0;
                    if (!LegacyCommand)
                        dataIndex = Convert.ToInt32(CommandIndex.DataStart);
                    else
                        dataIndex = Convert.ToInt32(LegacyCommandIndex.DataStart);

                    dataList.AddRange(_RXbinaryCommand.GetRange(dataIndex, Convert.ToInt32(RXDataLength)));
                }

                return dataList;
            }
        }
        /// <summary>
        /// Recomputes the checksum over every received byte except the last two. Comparing the
        /// result with those two bytes checks the reply. The result is empty when 3 or fewer bytes
        /// were received.
        /// </summary>
        public List<Byte> RXChecksum
        {
            get
            {
                var lower = new List<byte>();
                if (_RXbinaryCommand.Count > 3)
                    lower = CalculateChecksum(_RXbinaryCommand.GetRange(0, _RXbinaryCommand.Count - 2));
                return lower;
            }
        }

        #region IMessage Implementation
        /// <summary>
        /// Uppercase hex of the full outgoing frame with its checksum, for example "F4013E0000CCFE"
        /// for address 1 and Ping.
        /// </summary>
        public string TXMessage
        {
            get
            {
                var txMessage = new StringBuilder();
                foreach (byte _bin in TXMessageBin)
                    txMessage.Append(_bin.ToString("X2"));

                return txMessage.ToString();
            }
        }

        public List<byte> TXMessageBin
        {
            get
            {
                var messageList = new List<byte>();
                // With 4 or fewer bytes, writing a zero length pads the frame. Address 1 with Ping
                // gives F4 01 3E 00 00 before the checksum.
                if (_TXbinaryCommand.Count <= Convert.ToInt32(CommandIndex.LengthUpper))
                {
                    TXDataLength = 0;
                }
                messageList.AddRange(_TXbinaryCommand);
                // The checksum is added only to the returned copy, so the stored list never holds
                // it and every read recomputes it.
                messageList.AddRange(CalculateChecksum(_TXbinaryCommand));
                return messageList;
            }
            // Stores the caller's list itself. The getter appends a checksum to whatever is
            // stored, so the list should hold header and data only.
            set { _TXbinaryCommand = value; }
        }
        public bool ExpectsResponse { get; set; }
        public string RXMessage
        {
            get
            {
                var rxMessage = new StringBuilder();
                foreach (byte _bin in _RXbinaryCommand)
                    rxMessage.Append(_bin.ToString("X2"));

                return rxMessage.ToString();
            }
            // Received bytes come in only through RXMessageBin; this text form is read-only.
            set { throw new NotSupportedException(); }
        }
        public List<byte> RXMessageBin {
            get {
                // Returns the live list, so changes made by a caller show up in the RX properties.
                return _RXbinaryCommand;
            }
            set {
                _RXbinaryCommand = value;
            }
        }

        public bool LegacyMessage { get { return LegacyCommand; } }

        public Comms.Errors TXStatus { get; set; }
        public Comms.Errors RXStatus { get; set; }

        public Comms.PacketFormat MessageFormat { get; set; }

        public bool Send()
        {
            return Send(new List<IMessage> { this });
        }

        #endregion

        #region Extended Banner Bus Implementation
        /// <summary>
        /// Standard layout: header, address, command, length low byte, length high byte, then data.
        /// </summary>
        private enum CommandIndex
        {
            Header = 0,
            Address = 1,
            Command = 2,
            LengthLower = 3,
            LengthUpper = 4,
            DataStart = 5
        }

        /// <summary>
        /// Legacy layout: the same first three bytes, then a single length byte, so data starts one
        /// byte earlier.
        /// </summary>
        private enum LegacyCommandIndex
        {
            Header = 0,
            Address = 1,
            Command = 2,
            Length = 3,
            DataStart = 4
        }

        private static readonly Byte StartOfHeader = 0xF4;

        /// <summary>
        /// Reference from Comms _commsIfc
        /// </summary>
        private static Comms _commsIfc = new Comms();

        /// <summary>
        /// Configures the static link, so the settings apply to every instance; it is always serial
        /// and uses TimeoutPolicy.None.
        /// </summary>
        public void ConfigureComms(int lineSil, string commport, int retries, int baud, int timeout, Parity parity, CancellationToken token)
        {
            _commsIfc.ConfigureComms(Comms.TimeoutPolicy.None,
                                     lineSil,
                                     commport,
                                     Comms.ConnectionType.Serial,
                                     retries,
                                     baud,
                                     timeout,
                                     parity,
                                     token);
        }

        public enum Commands : byte
        {
            ReadModelInfo = 0x30,
            WriteModelInfo = 0x31,
            CopyFactoryPSFToUserPSF = 0x3A,
            CopyUserPSFToFactoryPSF = 0x3B,
            ReadUserPSF = 0x3C,
            WriteUserPSF = 0x3D,
            Ping = 0x3E,
            WritePassword = 0x3F,
            ReadFirmwareID = 0x40,
            ReadFactoryTestFlags = 0x8C,
            ReadFactoryPSF = 0x8D,
            ReadDateCode = 0x8E,
            WriteFactoryTestFlags = 0xCC,
            WriteFactoryPSF = 0xCD,
            WriteDateCode = 0xCE,
            DiagMode = 0xDF
        }

        /// <summary>
        /// The whole list goes to the link in one call over serial. The result is true only when
        /// each message has Success for both TX and RX, which includes an empty list.
        /// </summary>
        public bool Send(List<IMessage> msgs) {
            _commsIfc.SetupConnection(Comms.ConnectionType.Serial);
            _commsIfc.DXMTransmitRecSync(msgs, 2);
            _commsIfc.DisposeConnection();
            return msgs.All(msg => msg.TXStatus == Comms.Errors.Success && msg.RXStatus == Comms.Errors.Success);
        }


        /// <summary>
        /// Pads with zeros up to the target index. Example: setting LengthUpper on a list holding
        /// only F4 gives F4 00 00 00 and then the value.
        /// </summary>
        private void CommandSetter(CommandIndex cid, Byte val)
        {
            // Add in required 0x00 values so that the value can be set without error
            while (_TXbinaryCommand.Count < Convert.ToInt32(cid) + 1)
                _TXbinaryCommand.Add(0x00);

            _TXbinaryCommand[Convert.ToInt32(cid)] = val;
        }

        private void LegacyCommandSetter(LegacyCommandIndex cid, Byte val)
        {
            // Add in required 0x00 values so that the value can be set without error
            while (_TXbinaryCommand.Count < Convert.ToInt32(cid) + 1)
                _TXbinaryCommand.Add(0x00);

            _TXbinaryCommand[Convert.ToInt32(cid)] = val;
        }


        /// <summary>
        /// Returns 0 for a null or too-short buffer, so reading reply fields before any reply does
        /// not throw.
        /// </summary>
        private byte CommandGetter(CommandIndex cid, bool UseTX = true)
        {
            Byte val = 0x00;
            List<Byte> command = UseTX ? _TXbinaryCommand : _RXbinaryCommand;
            if (command != null && command.Count >= Convert.ToInt32(cid) + 1)
                val = command[Convert.ToInt32(cid)];

            return val;
        }

        private byte LegacyCommandGetter(LegacyCommandIndex cid, bool UseTX = true)
        {
            Byte val = 0x00;
            List<Byte> command = UseTX ? _TXbinaryCommand : _RXbinaryCommand;
            if (command != null && command.Count >= Convert.ToInt32(cid) + 1)
                val = command[Convert.ToInt32(cid)];

            return val;
        }


        /// <summary>
        /// Takes in the byte list and calcuates the checksum for it so it can e passed into the commands.
        /// 
        /// We need to make sure we have the write structure with header, address, etc. before calling this.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private static List<Byte> CalculateChecksum(List<Byte> message)
        {
            // The ushort sum wraps at 65536. Example: F4 01 3E 00 00 sums to 0x0133, whose
            // complement gives low byte 0xCC, sent first, and high byte 0xFE.
            ushort checkSum = 0;
            foreach (byte _byte in message)
                checkSum += _byte;

            return new List<byte>() { (byte)((~checkSum) & 0xFF),
                                      (byte)((~checkSum) >> 8)
                                    };

        }

        /// <summary>
        /// Needs at least five bytes. It expects the low checksum byte second-to-last and the high
        /// byte last, which is the order CalculateChecksum returns.
        /// </summary>
        private static bool ValidateChecksum(List<byte> message)
        {
            bool valid = false;

            if (message.Count >= 5)
            {
                var checksum = CalculateChecksum(message.GetRange(0, message.Count - 2));

                if (checksum != null && checksum.Count == 2)
                {
                    if (checksum[1] == message.Last() &&
                        checksum[0] == message[message.Count - 2])
                        valid = true;
                }
            }

            return valid;
        }
        #endregion

    }
}
