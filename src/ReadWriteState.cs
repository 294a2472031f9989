/*
 * Bundles a serial port, a message and a ManualResetEvent with a 1000-byte read buffer, so they
 * can travel together as one state object. The outgoing frame is copied from the message once, at
 * construction.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace CommsLib
{
    public class ReadWriteState
    {
        private SerialPort thePort;
        private IMessage theMessage;
        private Byte[] writeArray;
        /// <summary>
        ///  allocate 1000 bytes
        /// </summary>
        private Byte[] readArray;
        private ManualResetEvent manEvent;

        public ReadWriteState(SerialPort port, IMessage msg, ManualResetEvent evt)
        {
            thePort = port;
            theMessage = msg;
            manEvent = evt;
            // The frame is captured now, so later changes to the message do not alter it; a null
            // message throws here.
            writeArray = theMessage.TXMessageBin.ToArray();
            readArray = new byte[1000];
        }

        public Byte[] ReadArray
        {
            get
            {
                return readArray;
            }
        }

        public SerialPort Port
        {
            get
            {
                return thePort;
            }
        }

        public IMessage Message
        {
            get
            {
                return theMessage;
            }
        }

        public ManualResetEvent ManualEvent
        {
            get
            {
                return manEvent;
            }
        }
    }
}
