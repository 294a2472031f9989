/*
 * Contract for a synchronous communicator. It holds serial settings, retries, timeouts, a
 * cancellation token and a buffer of traffic strings. The two configure methods differ only in the
 * IP address and port that the first one adds. The two send methods each take a sequence of
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace CommsLib
{
    public interface ISyncComms
    {
        #region Methods
        void ConfigureCommsWEth(Comms.TimeoutPolicy handleTimeouts, int lineSil, string commport, Comms.ConnectionType con, int retries, int baud, int timeout, Parity parity, CancellationToken token, string ipAddr, Int32 ipPort);
        void ConfigureComms(Comms.TimeoutPolicy handleTimeouts, int lineSil, string commport, Comms.ConnectionType con, int retries, int baud, int timeout, Parity parity, CancellationToken token);
        void SyncTXRX(IEnumerable<IMessage> messageList);
        void SyncTXRX_DXM(IEnumerable<IMessage> messageList);
        #endregion

        #region properties
        Comms.TimeoutPolicy HandleTimeouts { get; set; }
        int LineSilence { get; set; }
        string CommPort { get; set; }
        Comms.ConnectionType Connection { get; set; }
        int Retries { get; set; }
        int BaudRate { get; set; }
        int Timeout { get; set; }
        Parity Parity { get; set; }
        AsyncObservableCollection<string> CommsBuffer { get; set; }
        CancellationToken StopTraffic { get; set; }
        #endregion

    }
}
