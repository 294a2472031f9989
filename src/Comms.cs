/*
 * Sends lists of IMessage objects over a serial port or a TCP connection, writes each message's
 * transmit and receive status and reply back into it, and logs each step as text lines in
 * CommsBuffer. SyncTXRX drives the serial-only retry loop in TXRX through the
 * _SendData/_ReceiveData delegates, which are bound to SerialTX and SerialRX; SerialRX reads a
 * frame whose length comes from its header. SyncTXRX_DXM and DXMTransmitRecSync send each message
 * once and read a reply of unknown length: on serial they wait until the byte count stops
 * changing, and on TCP they do one stream read. The serial port is either opened just for one
 * SyncTXRX call or kept open through PersistentComms or SetupConnection, and a TCP client exists
 * only after SetupConnection(TCP). Every wait and loop checks the StopTraffic token unless
 * IgnoreCancellation is set.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Linq;


namespace CommsLib
{
    /// <summary>
    /// Only the property accessors take _PropLock; the send and receive methods use _thePort,
    /// _tcpClient and the stopwatches without any lock.
    /// </summary>
    public class Comms : ISyncComms
    {
        #region Structs and Enums
        /// <summary>
        /// Device error names, each tagged with a Description string; the strings match the member
        /// names except TXFAIL ("TX_FAIL") and IPC_TIME ("IPC_TIMEOUT").
        /// </summary>
        public enum DXMErrors
        {
            [Description("QFULL")]
            QFULL = 0,
            [Description("IPC_PARAMS")]
            IPC_PARAMS = 1,
            [Description("TIME_OUT")]
            TIME_OUT = 2,
            [Description("UNSUPPORTED")]
            UNSUPPORTED = 3,
            [Description("BAD_COMMAND")]
            BAD_COMMAND = 4,
            [Description("BAD_SYNTAX")]
            BAD_SYNTAX = 5,
            [Description("BAD_DATA")]
            BAD_DATA = 6,
            [Description("NO_PAYLOAD")]
            NO_PAYLOAD = 7,
            [Description("PARAM_ERROR")]
            PARAM_ERROR = 8,
            [Description("BAD_SEQUENCE")]
            BAD_SEQUENCE = 9,
            [Description("FILE_ALREADY_OPEN")]
            FILE_ALREADY_OPEN = 10,
            [Description("NO_MEMORY")]
            NO_MEMORY = 11,
            [Description("INVALID_FILESIZE")]
            INVALID_FILESIZE = 12,
            [Description("NONE")]
            NONE = 13,
            [Description("SUCCESS")]
            SUCCESS = 14,
            [Description("NO_FILE")]
            NO_FILE = 15,
            [Description("NO_RESPONSE")]
            NO_RESPONSE = 16,
            [Description("OOM")]
            OOM = 17,
            [Description("TX_FAIL")]
            TXFAIL = 18,
            [Description("IPC_TIMEOUT")]
            IPC_TIME = 19,
        }
        /// <summary>
        /// Status values written to IMessage.TXStatus and RXStatus. In TXRX an RXStatus of None
        /// means a usable reply, and Success is set once a message has finished.
        /// </summary>
        public enum Errors
        {
            None,
            BadData,
            Timeout,
            TXFail,
            FailedToOpenPort,
            InvalidOperation,
            NoResponse,
            QFull,
            Success
        }
        public enum PacketFormat { Binary, ASCII }
        public enum TimeoutPolicy
        {
            LinearBackOff,
            None
        }
        /// <summary>
        /// Result of one attempt in TXRX. Proceed ends the retries and moves to the next message,
        /// Repeat tries again, and Stop, or None still present after the last retry, ends the whole
        /// list.
        /// </summary>
        public enum ConnectionAction { None, Proceed, Stop, Repeat }
        public enum ConnectionType { None, Serial, TCP }
        /// <summary>
        /// These let TXRX call send and receive without knowing the transport; SynchronousTXRX
        /// binds both to the serial implementations before calling it.
        /// </summary>
        private delegate void TransmitFunction(IMessage themessage);
        private delegate void RecieveFunction(IMessage themessage);
        #endregion
        #region Class Level Variables
        /// <summary>
        /// Used as the default serial timeout, for every TCP timeout, as the sleep after QFull, and
        /// as the base unit of the linear back-off.
        /// </summary>
        public const int SERIAL_TIMEOUT = 5000;
        private const int DXMBaseboardSLID = 200;
        private const int DXMLCDSLID = 201;
        private string _commPort;
        private int _baudRate;
        private int _timeOut;
        private Parity _parity;
        private ConnectionType _connectionType;
        private int _retries;
        private SerialPort _thePort;
        private TcpClient _tcpClient;
        private NetworkStream _tcpStream;
        private TransmitFunction _SendData;
        private RecieveFunction _ReceiveData;
        private bool _Persistent;
        private Stopwatch _VPNTimer;
        /// <summary>
        /// Minimum gap in milliseconds between the end of a serial receive and the next send,
        /// enforced by SleepIfNecessary.
        /// </summary>
        private int _LineSilence;
        /// <summary>
        /// Supplies the random multiplier for timeout back-off in TXRX.
        /// </summary>
        private Random _BackOff;
        /// <summary>
        /// Started after each reply is logged in TXRX and read by SleepIfNecessary to decide how
        /// much of LineSilence is still left to wait.
        /// </summary>
        private Stopwatch _RXProcesingTimer;
        /// <summary>
        /// Static, so all Comms instances share this one lock.
        /// </summary>
        private static object _PropLock = new object();
        #endregion
        #region Public Properties
        public bool IgnoreCancellation { get; set; }
        public CancellationToken StopTraffic { get; set; }
        public string IPAddress { get; set; }
        public int IPPort { get; set; }
        public int LineSilence { get { lock (_PropLock) { return _LineSilence; } } set { lock (_PropLock) { _LineSilence = value; } } }
        public string CommPort { get { lock (_PropLock) { return _commPort; } } set { lock (_PropLock) { _commPort = value; } } }
        public int BaudRate
        {
            get
            {
                lock (_PropLock)
                {
                    return _baudRate;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    // Rounds up to the next supported rate. For example, 4800 becomes 9600 and
                    // 50000 becomes 57600, anything above 57600 becomes 115200, and zero or a
                    // negative value falls back to 19200.
                    if (value <= 0)
                        _baudRate = 19200;
                    else if (value <= 1200)
                        _baudRate = 1200;
                    else if (value <= 2400)
                        _baudRate = 2400;
                    else if (value <= 9600)
                        _baudRate = 9600;
                    else if (value <= 19200)
                        _baudRate = 19200;
                    else if (value <= 38400)
                        _baudRate = 38400;
                    else if (value <= 57600)
                        _baudRate = 57600;
                    else
                        _baudRate = 115200;
                }
            }
        }
        public Parity Parity
        {
            get
            {
                lock (_PropLock)
                {
                    return _parity;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    _parity = value;
                }
            }
        }
        /// <summary>
        /// Number of times to retry
        /// </summary>
        public int Retries
        {
            get
            {
                lock (_PropLock)
                {
                    return _retries;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    // Clamped to at least 1 so TXRX makes at least one attempt for each message.
                    if (value <= 0)
                        _retries = 1;
                    else
                        _retries = value;
                }
            }
        }
        /// <summary>
        /// TCP or Serial
        /// </summary>
        public ConnectionType Connection
        {
            get
            {
                lock (_PropLock)
                {
                    return _connectionType;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    // Locks taken with lock are re-entrant on the same thread, so calling
                    // PersistentComms here while holding _PropLock does not deadlock.
                    if (_VPNTimer != null && _VPNTimer.IsRunning)
                        _VPNTimer.Stop();
                    // PersistentComms is switched off before _connectionType changes, so its
                    // setter still sees the old type. When switching away from Serial, it
                    // therefore closes a persistent serial port.
                    if (value != _connectionType)
                    {
                        if (PersistentComms == true)
                            PersistentComms = false;
                    }
                    switch (value)
                    {
                        case ConnectionType.Serial:
                            _connectionType = ConnectionType.Serial;
                            break;
                        case ConnectionType.TCP:
                            _connectionType = ConnectionType.TCP;
                            break;
                        default:
                            _connectionType = ConnectionType.None;
                            break;
                    }
                }
            }
        }
        public bool PersistentComms
        {
            get
            {
                lock (_PropLock)
                {
                    return _Persistent;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    if (value != _Persistent)
                    {
                        // Turning persistence on creates a fresh SerialPort and opens it. The flag
                        // is set only if the port actually opened, because SetupSerialPort logs
                        // failures instead of throwing. When the type is TCP, nothing happens.
                        if (value == true)
                        {
                            if (Connection == ConnectionType.Serial)
                            {
                                _thePort = new SerialPort();
                                SetupSerialPort();
                                if (_thePort.IsOpen == true)
                                    _Persistent = value;
                            }
                        }
                        else
                        {
                            // Turning persistence off closes and disposes the open port, then
                            // pauses 150 ms before clearing the flag. For any type other than
                            // Serial the flag is left as it is.
                            if (Connection == ConnectionType.Serial)
                            {
                                if (_thePort != null && _thePort.IsOpen)
                                {
                                    AddToCommsBuffer("Closing " + _commPort);
                                    _thePort.Close();
                                    _thePort.Dispose();
                                    Thread.Sleep(150);
                                }
                                _Persistent = value;
                            }
                        }
                    }
                }
            }
        }
        public int Timeout
        {
            get
            {
                lock (_PropLock)
                {
                    return _timeOut;
                }
            }
            set
            {
                lock (_PropLock)
                {
                    // Clamped to the range 1 to 900000 ms. An open persistent serial port picks up
                    // the new value at once; otherwise it takes effect the next time
                    // SetupSerialPort runs.
                    if (value < 1)
                        _timeOut = 1;
                    else if (value > 900000)
                        _timeOut = 900000;
                    else
                        _timeOut = value;
                    
                    if (PersistentComms == true && Connection == ConnectionType.Serial)
                    {
                        if (_thePort != null)
                        {
                            _thePort.ReadTimeout = _timeOut;
                            _thePort.WriteTimeout = _timeOut;
                        }
                    }
                }

            }
        }
        public TimeoutPolicy HandleTimeouts { get; set; }

        public AsyncObservableCollection<string> CommsBuffer { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Defaults: serial at 19200 baud with no parity, a 5000 ms timeout, 4 retries, 55 ms line
        /// silence, and a port opened per call.
        /// </summary>
        public Comms()
        {
            CommsBuffer = new AsyncObservableCollection<string>();
            _commPort = "";
            _baudRate = 19200;
            _parity = Parity.None;
            _connectionType = ConnectionType.Serial;
            _timeOut = SERIAL_TIMEOUT;
            _retries = 4;
            _Persistent = false;
            _VPNTimer = new Stopwatch();
            _RXProcesingTimer = new Stopwatch();
            LineSilence = 55;
            _BackOff = new Random();
            IgnoreCancellation = false;
            IPAddress = "";
            IPPort = 0;
        }

        /// <summary>
        /// Same as ConfigureComms, plus the TCP endpoint. The address and port are used only when
        /// SetupTCPConn creates the client, so changing them while a client exists has no effect
        /// until DisposeTcpConn runs.
        /// </summary>
        public void ConfigureCommsWEth(TimeoutPolicy handleTimeouts, int lineSil, string commport, ConnectionType con, int retries, int baud, int timeout, Parity parity, CancellationToken token,string ipAddr,int ipPort)
        {
            HandleTimeouts = handleTimeouts;
            LineSilence = lineSil;
            CommPort = commport;
            // Set after CommPort and before Timeout, because setting Connection may close a
            // persistent port, and Timeout is only pushed to a port that is still persistent.
            Connection = con;
            Retries = retries;
            BaudRate = baud;
            Timeout = timeout;
            Parity = parity;
            StopTraffic = token;
            IPAddress = ipAddr;
            IPPort = ipPort;
        }
        public void ConfigureComms(TimeoutPolicy handleTimeouts, int lineSil, string commport, ConnectionType con, int retries, int baud, int timeout, Parity parity, CancellationToken token)
        {
            HandleTimeouts = handleTimeouts;
            LineSilence = lineSil;
            CommPort = commport;
            Connection = con;
            Retries = retries;
            BaudRate = baud;
            Timeout = timeout;
            Parity = parity;
            StopTraffic = token;
        }

        /// <summary>
        /// Sends each message exactly once with no retry, and reads a reply only when the send
        /// succeeded and the message expects one. Serial needs a port that is already open
        /// (persistent or through SetupConnection) and whose name appears in GetPortNames;
        /// otherwise nothing happens for a Serial type whose name is not listed. The TCP branch
        /// needs the client created by SetupConnection(TCP).
        /// </summary>
        public void DXMTransmitRecSync(IEnumerable<IMessage> messageList, int delayTime )
        {
            if (_connectionType == ConnectionType.Serial && SerialPort.GetPortNames().Contains(_commPort))
            {

                if (_thePort != null && _thePort.IsOpen)
                {

                    foreach (IMessage TheMessage in messageList)
                    {
                        if (IgnoreCancellation == false)
                        {
                            if (StopTraffic.IsCancellationRequested)
                                break;
                        }

                        SerialTX(TheMessage);
                        if (TheMessage.TXStatus == Errors.Success && TheMessage.ExpectsResponse == true)
                        {
                            // delayTime is the polling interval used by SerialDXM_RX to decide
                            // when the reply has stopped growing.
                            SerialDXM_RX(TheMessage, delayTime);
                        }
                    }
                }
                else
                    AddToCommsBuffer("Serial port closed");
            }
            //TCP
            else if (_connectionType == ConnectionType.TCP)
            {
                if (_tcpClient.Connected)
                {
                    foreach (IMessage TheMessage in messageList)
                    {
                        if (IgnoreCancellation == false)
                        {
                            if (StopTraffic.IsCancellationRequested)
                                break;
                        }

                        TcpTX(TheMessage);
                        if (TheMessage.TXStatus == Errors.Success && TheMessage.ExpectsResponse == true)
                        {
                            TcpDXM_RX(TheMessage);
                        }
                    }
                }
            }
            else if(_connectionType == ConnectionType.None)//Error for None
            {
                AddToCommsBuffer("Not connected to a device yet.");
            }
        }

        public void SyncTXRX(IEnumerable<IMessage> messageList)
        {
            SynchronousTXRX(messageList);
        }

        /// <summary>
        /// Runs the unknown-length read path with a 5 ms polling interval.
        /// </summary>
        public void SyncTXRX_DXM(IEnumerable<IMessage> messageList)
        {
            DXMTransmitRecSync(messageList, 5);
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Serial only; a TCP connection type does nothing here. Without persistence the port is
        /// opened for this call, and the using block closes and disposes it at the end. _thePort
        /// still refers to that disposed object afterwards.
        /// </summary>
        private void SynchronousTXRX(IEnumerable<IMessage> messageList)
        {
            if (_connectionType == ConnectionType.Serial && SerialPort.GetPortNames().Contains(_commPort))
            {
                _SendData = SerialTX;
                _ReceiveData = SerialRX;

                if (PersistentComms == false)
                {
                    using (_thePort = new SerialPort())//not persistant so scoping it in a using
                    {
                        SetupSerialPort();

                        if (_thePort.IsOpen == true)
                        {
                            TXRX(messageList);
                            AddToCommsBuffer("Closing " + _commPort);

                        }
                        else
                            AddToCommsBuffer("Failed to open serial port");

                    } //close and dispose of port

                }
                else
                {
                    if (_thePort != null && _thePort.IsOpen)
                    {
                        TXRX(messageList);
                    }
                    else
                        AddToCommsBuffer("Serial port closed");
                }
            }
            else if (_connectionType == ConnectionType.None)//Error for None
            {
                AddToCommsBuffer("Connect to a device first!");
            }
        }

        private void AddToCommsBuffer(string str)
        {
            CommsBuffer.Add(str);
        }

        /// <summary>
        /// Setting Connection first switches persistence off. The serial path then opens the
        /// existing _thePort, or a new one if it is null, with the current settings.
        /// </summary>
        public void SetupConnection(ConnectionType curType)
        {
            Connection = curType;
            if (curType == ConnectionType.Serial)
                SetupSerialPort();
            else if (curType == ConnectionType.TCP)
                SetupTCPConn();
        }

        /// <summary>
        /// Any type other than Serial, including None, is handled as TCP.
        /// </summary>
        public void DisposeConnection()
        {
            if (Connection == ConnectionType.Serial)
                DisposeSerialPort();
            else
                DisposeTcpConn();
        }
        /// <summary>
        /// Does nothing when a client already exists. The TcpClient constructor connects at once
        /// and throws if the connection fails; that exception is not caught here. All socket and
        /// stream timeouts use SERIAL_TIMEOUT, not the Timeout property.
        /// </summary>
        private void SetupTCPConn()
        {
            if (_tcpClient == null)
            {
                _tcpClient = new TcpClient(IPAddress, IPPort);
                _tcpClient.ReceiveTimeout = SERIAL_TIMEOUT;
                _tcpClient.SendTimeout = SERIAL_TIMEOUT;

                _tcpStream = _tcpClient.GetStream();
                _tcpStream.ReadTimeout = SERIAL_TIMEOUT;
                _tcpStream.WriteTimeout = SERIAL_TIMEOUT;
                AddToCommsBuffer(string.Format("Connected to {0} on port {1}", IPAddress, IPPort));

            }
        }
        /// <summary>
        /// Applies the current property values and opens the port. Any exception, such as an
        /// unknown name or a port in use, is only logged and leaves the port closed, so callers
        /// check IsOpen afterwards.
        /// </summary>
        private void SetupSerialPort()
        {
            try
            {
                if (_thePort == null)
                    _thePort = new SerialPort();
                _thePort.PortName = CommPort;
                _thePort.BaudRate = BaudRate;
                _thePort.Parity = Parity;
                _thePort.ReadTimeout = Timeout;
                _thePort.WriteTimeout = Timeout;

                _thePort.Open();
                AddToCommsBuffer("Opened " + CommPort);

            }
            catch (Exception ex)
            {
                AddToCommsBuffer(ex.Message);
            }
        }
        /// <summary>
        /// Leaves _thePort non-null and does not change the PersistentComms flag.
        /// </summary>
        public void DisposeSerialPort() {
            if (_thePort != null)
            {
                _thePort.Close();
                _thePort.Dispose();
                AddToCommsBuffer("Closed " + CommPort);
            }
        }
        /// <summary>
        /// Setting the field to null lets the next SetupTCPConn connect again.
        /// </summary>
        public void DisposeTcpConn() {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
                AddToCommsBuffer("Closed IP: " + IPAddress + ":" + IPPort);
            }
        }
        /// <summary>
        /// Retry engine for SyncTXRX. Each message gets up to Retries attempts. Proceed moves on to
        /// the next message; QFull and the back-off timeout path leave the action as it was and try
        /// again. When the attempts run out, or cancellation breaks the inner loop, without a
        /// Proceed, the remaining messages are not sent. For example, with Retries = 4 and four
        /// reply timeouts under LinearBackOff, the action stays None and the list is abandoned.
        /// </summary>
        private void TXRX(IEnumerable<IMessage> messageList)
        {
            bool quitThisRepeater = false;
            int currentRetry;
            foreach (IMessage TheMessage in messageList)
            {
                // currentRetry is shared by transmit timeouts and reply timeouts, so both kinds
                // raise the later back-off and sleep times.
                currentRetry = 0;
                ConnectionAction actionTaken = ConnectionAction.None;

                for (int i = 0; i < Retries; i++)
                {
                    if (IgnoreCancellation == false)
                    {
                        if (StopTraffic.IsCancellationRequested)
                            break;
                    }

                    _SendData(TheMessage);

                    if (TheMessage.TXStatus == Errors.Success)
                    {
                        AddToCommsBuffer(DateTime.Now.ToString("HH:mm:ss.fff") + " TX: " + TheMessage.TXMessage);
                        if (TheMessage.ExpectsResponse == false)
                        {
                            TheMessage.RXStatus = Errors.None;
                            actionTaken = ConnectionAction.Proceed;
                            break;
                        }
                        if (IgnoreCancellation == false)
                        {
                            if (StopTraffic.IsCancellationRequested)
                                break;
                        }
                        //VALID COMMANDS WILL CONTINUE DOWN HERE!
                        if (_RXProcesingTimer.IsRunning)
                            _RXProcesingTimer.Stop();
                        _RXProcesingTimer.Reset();
                        _ReceiveData(TheMessage);

                        AddToCommsBuffer(DateTime.Now.ToString("HH:mm:ss.fff") + " RX: " + TheMessage.RXMessage);
                        _RXProcesingTimer.Start();

                        if (TheMessage.RXStatus == Errors.None)
                        {
                            actionTaken = ConnectionAction.Proceed;
                        }
                        else if (TheMessage.RXStatus == Errors.QFull)
                        {
                            if (IgnoreCancellation == false)
                            {
                                if (StopTraffic.IsCancellationRequested)
                                    break;
                            }
                            // The device reported a full queue. The message waits 5 s and is
                            // resent on the next iteration; this still uses up one retry.
                            int SleepTime = SERIAL_TIMEOUT;
                            AddToCommsBuffer(string.Format("QFULL - sleep for {0}s", SleepTime / 1000.0));
                            // Waiting on the token's wait handle ends the sleep early if
                            // cancellation is requested. Thread.Sleep is used when cancellation is
                            // ignored or already requested, because the handle would then return
                            // at once.
                            if (!StopTraffic.IsCancellationRequested && !IgnoreCancellation)
                                StopTraffic.WaitHandle.WaitOne(SleepTime);
                            else
                                Thread.Sleep(SleepTime);
                            // Both statuses are cleared so a stale QFull is not read as the result
                            // of the next attempt.
                            TheMessage.RXStatus = Errors.None;
                            TheMessage.TXStatus = Errors.None;
                        }
                        else if (TheMessage.RXStatus == Errors.Timeout)
                        {
                            if (HandleTimeouts == TimeoutPolicy.LinearBackOff)
                            {
                                int SleepTime = SERIAL_TIMEOUT;
                                switch (currentRetry)
                                {
                                    // The first reply timeout waits 1500 ms.
                                    case 0:
                                        SleepTime = 1500;
                                        break;
                                    case 1:
                                        // Random.Next(1) always returns 0, so this case always
                                        // waits 2 × 5000 = 10000 ms.
                                        SleepTime = SleepTime * (_BackOff.Next(1) == 1 ? 1 : 2);
                                        break;
                                    default:
                                        // Next(currentRetry) returns a value from 0 to
                                        // currentRetry − 1. With currentRetry = 3 the wait is 0,
                                        // 5000 or 10000 ms.
                                        SleepTime = SleepTime * _BackOff.Next(currentRetry);
                                        break;
                                }
                                if (IgnoreCancellation == false)
                                {
                                    if (StopTraffic.IsCancellationRequested)
                                        break;
                                }
                                AddToCommsBuffer(string.Format("Timeout, sleeping {0}s", SleepTime / 1000.0));
                                if (!StopTraffic.IsCancellationRequested && !IgnoreCancellation)
                                    StopTraffic.WaitHandle.WaitOne(SleepTime);
                                else
                                    Thread.Sleep(SleepTime);
                                currentRetry++;
                                TheMessage.RXStatus = Errors.None;
                                TheMessage.TXStatus = Errors.None;
                            }
                            else//No error handling, just proceed
                            {
                                // Without back-off a reply timeout is accepted and the list
                                // continues; RXStatus later becomes Success at the Proceed step.
                                TheMessage.RXStatus = Errors.None;
                                TheMessage.TXStatus = Errors.None;
                                AddToCommsBuffer("Timeout");
                                actionTaken = ConnectionAction.Proceed;
                                break;
                            }
                        }
                    }
                    else if (TheMessage.TXStatus == Errors.Timeout)
                    {
                        // Transmit timeout: the unsent bytes are dropped and the wait grows with
                        // each retry. With LineSilence 55, the first timeout makes currentRetry 1
                        // and waits (2 + 1) × 55 = 165 ms.
                        _thePort.DiscardOutBuffer();


                        currentRetry++;
                        if (IgnoreCancellation == false)
                        {
                            if (StopTraffic.IsCancellationRequested)
                                break;
                        }
                        int SleepTime = (2 + currentRetry) * LineSilence;
                        AddToCommsBuffer(string.Format("TX Fail sleeping: {0}s", SleepTime / 1000.0));
                        if (!StopTraffic.IsCancellationRequested && !IgnoreCancellation)
                            StopTraffic.WaitHandle.WaitOne(SleepTime);
                        else
                            Thread.Sleep(SleepTime);
                        actionTaken = ConnectionAction.Repeat;
                    }
                    else
                    {
                        // Any other transmit status, such as TXFail, BadData or None from a closed
                        // port, ends this message and the rest of the list.
                        actionTaken = ConnectionAction.Stop;
                        break;
                    }
                    if (IgnoreCancellation == false)
                    {
                        if (StopTraffic.IsCancellationRequested)
                            break;
                    }

                    if (actionTaken == ConnectionAction.Proceed)
                    {
                        SleepIfNecessary(TheMessage);
                        // Callers see Success on every message that proceeded, even one whose
                        // reply timed out under TimeoutPolicy.None.
                        TheMessage.RXStatus = Errors.Success;
                        break;
                    }
                    else if (actionTaken == ConnectionAction.Repeat)
                    {
                        SleepIfNecessary(TheMessage);
                    }
                    else if (actionTaken == ConnectionAction.Stop)
                    {
                        break;
                    }
                }
                // Reaching here without Proceed means the retries ran out or were stopped, so no
                // later message is sent.
                if (actionTaken == ConnectionAction.Stop || actionTaken == ConnectionAction.Repeat
                    || actionTaken == ConnectionAction.None)
                {
                    quitThisRepeater = true;
                }
                if (quitThisRepeater)
                    break;
                if (IgnoreCancellation == false)
                {
                    if (StopTraffic.IsCancellationRequested)
                        break;
                }
            }//End Foreach
        }
        /// <summary>
        /// Holds the serial line quiet until LineSilence ms have passed since the last reply was
        /// logged. For example, with LineSilence 55 and 40 ms elapsed, the remaining 15 ms is
        /// raised to the 25 ms minimum; at 55 ms or more there is no wait. No wait happens after a
        /// failed send or on TCP.
        /// </summary>
        private void SleepIfNecessary(IMessage currentMessage)
        {
            _RXProcesingTimer.Stop();

            if(Connection == ConnectionType.Serial && currentMessage.TXStatus == Errors.Success &&
                (_RXProcesingTimer.ElapsedMilliseconds < LineSilence))
            {
                int waitTime = LineSilence - (int)_RXProcesingTimer.ElapsedMilliseconds;
                if (waitTime < 25)
                    waitTime = 25;
                if (!StopTraffic.IsCancellationRequested && !IgnoreCancellation)
                    StopTraffic.WaitHandle.WaitOne(waitTime);
                else
                    Thread.Sleep(waitTime);
            }
        }
        /// <summary>
        /// If the port is closed, TXStatus ends as None, which TXRX treats as Stop.
        /// </summary>
        private void SerialTX(IMessage theMessage)
        {
            Errors txStatus = Errors.None;

            //serial port may have timedout
            if (_thePort.IsOpen)
            {
                try
                {
                    //Remove anything in the buffers
                    if (_thePort.BytesToRead > 0)
                        _thePort.DiscardInBuffer();
                    if (_thePort.BytesToWrite > 0)
                        _thePort.DiscardOutBuffer();

                    switch (theMessage.MessageFormat)
                    {
                        case PacketFormat.ASCII:
                            string debugMsg1 = theMessage.TXMessage.TrimEnd('\r');
                            AddToCommsBuffer(string.Format("Entering SerialTX. Sending: {0}", debugMsg1));
                            
                            _thePort.Write(theMessage.TXMessage);
                            break;
                            
                        case PacketFormat.Binary:
                            StringBuilder builder = new StringBuilder();
                            foreach (byte b in theMessage.TXMessageBin)
                            {
                                // Binary payloads are logged as lowercase hex without separators,
                                // so bytes 0x0A, 0xFF are logged as "0aff".
                                builder.AppendFormat("{0:x2}", b);
                            }
                            string debugMsg2 = builder.ToString();
                            AddToCommsBuffer(string.Format("Entering SerialTX. Sending: {0}", debugMsg2));
                            
                            _thePort.Write(theMessage.TXMessageBin.ToArray(), 0, theMessage.TXMessageBin.Count);
                            break;

                        default:
                            break;
                    }

                    // Reached for any format not listed in the switch as well, so such a message
                    // counts as sent although no bytes were written.
                    txStatus = Errors.Success;
                }
                catch (TimeoutException)
                {
                    txStatus = Errors.Timeout;
                    AddToCommsBuffer("TX Timeout");
                }
                catch (InvalidOperationException)
                {
                    txStatus = Errors.TXFail;
                    AddToCommsBuffer("TX Port isn't open");
                }
                catch
                {
                    txStatus = Errors.BadData;
                    AddToCommsBuffer("TX Fail");
                }
            }
            theMessage.TXStatus = txStatus;
        }
        /// <summary>
        /// Polls the port every 2 ms and appends whatever has arrived until the header-declared
        /// frame length is reached, _timeOut ms pass, or cancellation occurs. RXMessageBin is
        /// replaced with an empty list at the start, so it holds only this reply.
        /// </summary>
        private void SerialRX(IMessage theMessage)
        {

            theMessage.RXStatus = Errors.None;
            theMessage.RXMessageBin = new List<byte>();

            //Serial port may have timed out
            if (_thePort.IsOpen && (IgnoreCancellation || !StopTraffic.IsCancellationRequested))
            {
                //Set up timer for receive
                int bytesRead = 0;
                int payloadPos = 0;
                int packetSize = 0;
                bool gotMsg = false;

                
                Stopwatch rxTimeoutClock = Stopwatch.StartNew();
                while ((rxTimeoutClock.ElapsedMilliseconds < _timeOut) && (IgnoreCancellation || !StopTraffic.IsCancellationRequested))
                {
                    //Try to read the serial port
                    //Going to keep reading until we get the full amount
                    //of bytes we expect or we timeout
                    try
                    {
                        bytesRead = _thePort.BytesToRead; //Will temporarily contain BytesToRead for this call
                        if (bytesRead > 0)
                        {
                            byte[] buf = new byte[bytesRead];
                            int NumOfBytesRead = _thePort.Read(buf, 0, bytesRead); //Note read is not guaranteed to read all of the messages it tells you it has.
                            if (NumOfBytesRead != bytesRead)
                            {
                                throw new Exception("Port read failed to read all bytes.");
                            }
                            bytesRead = NumOfBytesRead;

                            payloadPos += bytesRead;
                            bytesRead = 0;
                            theMessage.RXMessageBin.AddRange(buf);

                            // The length field needs byte index 4 in the normal format and index 3
                            // in the legacy format, so parsing waits until that many bytes have
                            // arrived.
                            if ((theMessage.LegacyMessage == false && (payloadPos >= (4 + 1)))
                                || (theMessage.LegacyMessage == true && payloadPos >= (3 + 1)))
                            {
                                if (packetSize == 0)
                                {
                                    // Normal frames store a 16-bit little-endian length at indexes
                                    // 3 and 4, plus 7 bytes of overhead. For example, [3] = 0x10
                                    // and [4] = 0x00 give 16 + 7 = 23 bytes. Legacy frames use
                                    // byte 3 plus 6. The length is computed once per message.
                                    packetSize = (theMessage.LegacyMessage == true ? (theMessage.RXMessageBin[3] + 6) : (theMessage.RXMessageBin[4] << 8 | theMessage.RXMessageBin[3]) + 7);
                                }

                                // Only an exact match completes the frame; if more bytes than
                                // packetSize arrive, the loop runs until it times out.
                                if (payloadPos == packetSize)
                                {
                                    gotMsg = true;
                                    theMessage.RXStatus = Errors.None;
                                    break;
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException, raised for example when the port closes
                        // mid-read, ends polling and falls through to the timeout result below.
                        bytesRead = 0;
                        break;
                    }
                    Thread.Sleep(2);
                }

                if (!gotMsg)
                {
                    // The "Timeout" text is written only to ASCII messages; binary messages keep
                    // whatever partial bytes arrived.
                    RXMessageUpdate(theMessage, "Timeout");
                    theMessage.RXStatus = Errors.Timeout;
                }
            }
            else
            {
                // Cancellation is reported as InvalidOperation, and is checked before the
                // closed-port result so a cancelled call is not logged as a port failure.
                if (IgnoreCancellation == false)
                {
                    if (StopTraffic.IsCancellationRequested)
                    {
                        AddToCommsBuffer("Operation cancelled");
                        RXMessageUpdate(theMessage, "InvalidOperation");
                        theMessage.RXStatus = Errors.InvalidOperation;
                        return;
                    }
                }
                AddToCommsBuffer("Failed to recieve, port is closed.");
                RXMessageUpdate(theMessage, "PortClosed");
                // No port is later than no data as message rx'ed
                theMessage.RXStatus = Errors.FailedToOpenPort;
            }
        }
        /// <summary>
        /// Reads a reply of unknown length by recording BytesToRead each delayTime ms in a
        /// three-slot ring and reading once all three samples are equal and non-zero. For example,
        /// samples of 8, then 8, then 8 give [8,8,8] and 8 bytes are read; [8,8,0] keeps waiting.
        /// Any read failure or timeout still ends the call with a status.
        /// </summary>
        private void SerialDXM_RX(IMessage theMessage, int delayTime)
        {

            theMessage.RXStatus = Errors.None;
            //Serial port may have timed out
            if (_thePort.IsOpen && (IgnoreCancellation || !StopTraffic.IsCancellationRequested))
            {
                //Comms are for unknown number of bytes timeout with delay
                bool gotMsg = false;
                // The ring starts at zeros, so at least three polls are needed before a reply can
                // be accepted.
                bool countsMatch = false;
                int[] byteCounts = new int[3] { 0, 0, 0 };
                int countIndex = 0;
                //Set up timer for receive

                Stopwatch rxTimeoutClock = Stopwatch.StartNew();
                while ((rxTimeoutClock.ElapsedMilliseconds < Timeout) && (IgnoreCancellation || !StopTraffic.IsCancellationRequested) && !gotMsg)
                {
                    //Try to read the port
                    //Going to keep reading until the number of bytes
                    //waiting stops changing or we timeout
                    try
                    {
                        
                        byteCounts[countIndex] = _thePort.BytesToRead;
                        // Advances the write slot cyclically: 0, 1, 2, 0.
                        countIndex = ((++countIndex) % (byteCounts.Length));
                        countsMatch = true;
                        for (int t = 1; t < byteCounts.Length; t++)
                        {
                            if (byteCounts[0] != byteCounts[t])
                                countsMatch = false;
                        }
                        if (countsMatch == true && byteCounts[0] > 0)
                        {
                            byte[] buf = new byte[byteCounts[0]];
                            int bytes = _thePort.Read(buf, 0, byteCounts[0]);
                            if (bytes != byteCounts[0])
                            {
                                theMessage.RXStatus = Errors.BadData;
                                throw new Exception("Port read failed to read all bytes.");
                            }
                            gotMsg = true;
                            theMessage.RXStatus = Errors.Success;
                            // ASCII replies have '#', CR, LF and spaces trimmed from both ends;
                            // binary replies are stored as received.
                            char[] trimChars = { '#', '\n', '\r', ' ' };
                            if (theMessage.MessageFormat == PacketFormat.ASCII)
                                theMessage.RXMessage = Encoding.ASCII.GetString(buf).TrimEnd(trimChars).TrimStart(trimChars);
                            else
                                theMessage.RXMessageBin = new List<byte>(buf);
                            AddToCommsBuffer("Leaving SerialDXM_RX. Received: " + theMessage.RXMessage);
                            // Skips the sleep; gotMsg then ends the loop at the condition check.
                            continue;
                        }
                        
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    Thread.Sleep(delayTime);
                }

                if (!gotMsg)
                {
                    RXMessageUpdate(theMessage, "Timeout");
                    theMessage.RXStatus = Errors.Timeout;
                }
            }
            else
            {
                if (IgnoreCancellation == false)
                {
                    if (StopTraffic.IsCancellationRequested)
                    {
                        AddToCommsBuffer("Operation cancelled");
                        RXMessageUpdate(theMessage, "InvalidOperation");
                        theMessage.RXStatus = Errors.InvalidOperation;
                        return;
                    }
                }
                AddToCommsBuffer("Failed to recieve, port is closed.");
                RXMessageUpdate(theMessage, "PortClosed");
                // No port is later than no data as message rx'ed
                theMessage.RXStatus = Errors.FailedToOpenPort;
            }
        }
        /// <summary>
        /// Always sends TXMessage encoded as ASCII whatever MessageFormat is, so TXMessageBin is
        /// not used on TCP. The log line replaces each CR with 'r' and is stamped with
        /// minute:second:millisecond only.
        /// </summary>
        private void TcpTX(IMessage theMessage)
        {
            Errors txStatus = Errors.None;

            // Needs the client from SetupTCPConn; without a connection the status is TXFail and
            // nothing is written.
            if (_tcpClient.Connected)
            {

                try
                {
                    Byte[] data = Encoding.ASCII.GetBytes(theMessage.TXMessage);
                    _tcpStream.Write(data, 0, data.Length);
                    StringBuilder SendString = new StringBuilder();
                    SendString.Append(string.Format("{0}:{1}:{2} Sent: ", DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond));
                    for (int i = 0; i < data.Length; i++)
                    {
                        SendString.Append(data[i] == '\r' ? 'r' : (char)data[i]);
                    }
                    SendString.Append(":");
                    AddToCommsBuffer(SendString.ToString());

                    txStatus = Errors.Success;
                }
                catch (TimeoutException)
                {
                    txStatus = Errors.Timeout;
                    AddToCommsBuffer("TCPTX Write Timeout");
                }
                catch (InvalidOperationException)
                {
                    txStatus = Errors.TXFail;
                    AddToCommsBuffer("TCPTX Port isn't open");
                }
                catch (Exception)
                {
                    txStatus = Errors.BadData;
                    AddToCommsBuffer("TCPTX Fail");
                }

            }
            else
            {//not connected
                AddToCommsBuffer("TCP TX Not connected yet.");
                txStatus = Errors.TXFail;
            }
            theMessage.TXStatus = txStatus;
        }
        /// <summary>
        /// Makes a single Read of up to ReceiveBufferSize bytes and returns whatever has arrived by
        /// then, so a reply split across packets may be cut short. A Read that returns 0, because
        /// the peer closed the connection, gives an empty reply with status Success.
        /// </summary>
        private void TcpDXM_RX(IMessage theMessage)
        {
            //Currently only used for DXM in TCP connection.
            //Exceptions need to be ignored as we are unsure
            //of the number of bytes we will be returned. If
            //we are Timeout we assume the that the message
            //sent must have been 'SLEP' which means the device
            //would have gone to sleep.
            theMessage.RXStatus = Errors.Success;
            int bytesRead = 0;
            Byte[] data = new Byte[_tcpClient.ReceiveBufferSize];
            try
            {
                bytesRead = _tcpStream.Read(data, 0, _tcpClient.ReceiveBufferSize);
            }
            catch (SocketException ex)
            {
                if (ex.InnerException.ToString().Contains("timeout"))
                {
                    data = Encoding.ASCII.GetBytes("TIME");
                }
                // bytesRead stays 0 on this path, so the reply string is empty whether or not the
                // "TIME" bytes were substituted.
                theMessage.RXStatus = Errors.None;
            }
            catch (IOException)
            {
                // A stream read timeout is surfaced as IOException; the reply becomes the literal
                // "TIME" with RXStatus None, so callers can tell it apart from a real reply.
                string timeoutString = "TIME";
                data = Encoding.ASCII.GetBytes(timeoutString);
                bytesRead = timeoutString.Length;
                theMessage.RXStatus = Errors.None;
            }
            // Substring keeps only the bytes actually read, because the rest of the buffer holds
            // zeros.
            string Received = Encoding.ASCII.GetString(data).Substring(0, bytesRead);

            
            AddToCommsBuffer(string.Format("{0}:{1}:{2} Received: {3}", DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond, Received));
            theMessage.RXMessage = Received;
        }
        /// <summary>
        /// Only ASCII messages get the status text, because binary messages carry their reply in
        /// RXMessageBin.
        /// </summary>
        private void RXMessageUpdate(IMessage Message, string statusString)
        {
                if (Message.MessageFormat == PacketFormat.ASCII)
                    Message.RXMessage = statusString;
        }
        #endregion
    }
}
