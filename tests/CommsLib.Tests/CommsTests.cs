/*
 * Tests of Comms that need no device. They check how its setters floor and snap the serial
 * settings, and on which SynchronizationContext its CommsBuffer raises change events when a line
 * is added from a worker thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CommsLib;
using Xunit;

namespace CommsLib.Tests
{
    public class CommsTests
    {
        [Fact]
        public void Setters_SnapBaudRate_AndBoundRetriesAndTimeout()
        {
            var comms = new Comms();
            // Zero retries, zero baud rate and zero timeout come back as 1, 19200 and 1.
            comms.ConfigureComms(Comms.TimeoutPolicy.None, 10, "COM9", Comms.ConnectionType.Serial, 0, 0, 0, Parity.Even, CancellationToken.None);
            Assert.Equal(19200, comms.BaudRate);
            Assert.Equal(1, comms.Retries);
            Assert.Equal(1, comms.Timeout);

            // Each key is set and read back. A rate snaps up to the smallest of 1200, 2400, 9600,
            // 19200, 38400, 57600 and 115200 at or above it, so 1201 gives 2400 and 2401 gives
            // 9600. A negative rate gives 19200, and anything above 115200 is held at 115200.
            var snapped = new Dictionary<int, int>
            {
                [-5] = 19200, [1] = 1200, [1201] = 2400, [2401] = 9600, [9600] = 9600,
                [9601] = 19200, [19201] = 38400, [38401] = 57600, [57601] = 115200, [1000000] = 115200
            };
            foreach (var pair in snapped)
            {
                comms.BaudRate = pair.Key;
                Assert.Equal(pair.Value, comms.BaudRate);
            }

            comms.Retries = 3;
            Assert.Equal(3, comms.Retries);
            comms.Timeout = 900001;
            Assert.Equal(900000, comms.Timeout);
            comms.Timeout = 250;
            Assert.Equal(250, comms.Timeout);
        }

        /// <summary>
        /// Runs a sent callback inline, with this context made Current while it runs, so a handler
        /// can see it came through Send.
        /// </summary>
        private sealed class UiContext : SynchronizationContext
        {
            public override void Send(SendOrPostCallback d, object state)
            {
                SynchronizationContext previous = Current;
                SetSynchronizationContext(this);
                try { d(state); }
                finally { SetSynchronizationContext(previous); }
            }
        }

        [Fact]
        public async Task CommsBuffer_RaisesChangesOnTheContextThatCreatedIt()
        {
            var ui = new UiContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ui);
            // The Comms is made while ui is current, so its CommsBuffer captures ui; the previous
            // context is put back at once.
            var comms = new Comms();
            SynchronizationContext.SetSynchronizationContext(previous);

            var lines = new List<string>();
            var contexts = new List<SynchronizationContext>();
            comms.CommsBuffer.CollectionChanged += (s, e) => { lines.Add((string)e.NewItems[0]); contexts.Add(SynchronizationContext.Current); };
            ((INotifyPropertyChanged)comms.CommsBuffer).PropertyChanged += (s, e) => contexts.Add(SynchronizationContext.Current);

            comms.Connection = Comms.ConnectionType.None;
            // On a pool thread ui is not current, so each notification has to go through ui.Send.
            // With no connection the call only logs one line.
            await Task.Run(() => comms.DXMTransmitRecSync(new List<IMessage>(), 2));

            Assert.Equal(new[] { "Not connected to a device yet." }, lines);
            Assert.Equal(3, contexts.Count); // the item, Count and the indexer
            Assert.All(contexts, context => Assert.Same(ui, context));
        }
    }
}
