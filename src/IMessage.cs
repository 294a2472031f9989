/*
 * Shared contract for protocol messages: binary and text forms of the outgoing and received
 * frames, send and receive status, and a batch Send.
 */
using System;
using System.Collections.Generic;

namespace CommsLib
{
    public interface IMessage
    {
        string TXMessage { get; }
        List<Byte> TXMessageBin { get; set; }
        bool ExpectsResponse { get; set; }
        string RXMessage { get; set; }
        List<Byte> RXMessageBin { get; set; }
        bool Send(List<IMessage> msgs);
        Comms.Errors TXStatus { get; set; }
        Comms.Errors RXStatus { get; set; }
        Comms.PacketFormat MessageFormat { get; set; }
        bool LegacyMessage { get; }
    }
}
