/*
 * Exercises Port against a virtual port from TestPorts: opening and reconfiguring, open errors,
 * writing, reading by size and triggers, OnRead, purging, modem lines, forced close and the port
 * list. Each test wraps its work in WithVPort and using blocks so both ends are released even when
 * an assertion fails. The VPort side feeds data in with DataToPort and checks output with
 * DataFromPort and PortStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SerialNET.Tests
{
    public class PortTests
    {
        [Fact]
        public void OpenConfigureAndClose()
        {
            TestPorts.WithVPort(v =>
            {
                // The setup runs before Enabled, so the port opens with even parity, 7 data bits
                // and DTR handshake; the settings that follow are changed on the already open
                // port.
                using (Port p = TestPorts.Open(v, q => { q.Parity = Parity.Even; q.ByteSize = 7; q.Handshake = Handshake.DTR; }))
                {
                    Assert.True(v.PortStatus(true, TestPorts.Wait));
                    p.Handshake = Handshake.RTS | Handshake.XonXoff;
                    p.Parity = Parity.Mark;
                    p.ByteSize = 6;
                    p.BaudRate = 115200;
                    p.StopBits = StopBits.Two;
                    p.Enabled = false;
                    Assert.False(p.Enabled);
                    Assert.False(v.PortStatus(false, TestPorts.Wait));
                }
            });
        }

        [Fact]
        public void OpenErrors()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                using (Port q = new Port())
                {
                    // TestPorts has not handed out the next COM number yet, so no port exists
                    // there.
                    q.ComPort = v.ComPort + 1;
                    Assert.Equal("Port does not exist", Assert.Throws<Exception>(() => q.Enabled = true).Message);
                    q.ComPort = v.ComPort;
                    Assert.Equal("Port in use", Assert.Throws<Exception>(() => q.Enabled = true).Message);
                    // Closing p frees the port, so the next failure comes from the 9-bit byte size
                    // alone, and Enabled stays false after it.
                    p.Enabled = false;
                    q.ByteSize = 9;
                    Assert.Equal("87: Bad port configuration", Assert.Throws<Exception>(() => q.Enabled = true).Message);
                    Assert.False(q.Enabled);
                    q.ByteSize = 8;
                    q.Enabled = true;
                    Assert.Equal("Com port is enabled!", Assert.Throws<Exception>(() => q.ComPort = 1).Message);
                }
            });
        }

        [Fact]
        public void WriteReturnsCountOrRaisesOnWritten()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    Assert.Equal(6, p.Write("hello\u0100"));
                    Assert.Equal("hello\u0100", v.DataFromPort(6, TestPorts.Wait));
                    BlockingCollection<int> written = new BlockingCollection<int>();
                    p.OnWritten += n => written.Add(n);
                    // With an OnWritten handler attached, Write returns 0 at once and the count of
                    // 3 arrives later through the event.
                    Assert.Equal(0, p.Write("abc"));
                    Assert.Equal(3, TestPorts.Next(written));
                    Assert.Equal("abc", v.DataFromPort(3, TestPorts.Wait));
                    p.Enabled = false;
                    Assert.Equal("Com port not enabled!", Assert.Throws<Exception>(() => p.Write("x")).Message);
                    // The second Write on the closed port runs on a pool thread and must throw
                    // within TestPorts.Wait, so a hang fails the test instead of blocking it.
                    Assert.True(Task.Run(() => Assert.Throws<Exception>(() => p.Write("x"))).Wait(TestPorts.Wait));
                }
            });
        }

        [Fact]
        public void ReadBySizeTriggersAndTimeout()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    v.DataToPort("abcdef");
                    Assert.Equal("abcd", p.Read(4, TestPorts.Wait));
                    v.DataToPort("xx<a>yy");
                    // With no start trigger the read begins at the leftover "ef" and ends after
                    // the first ">", giving "efxx<a>" and leaving "yy".
                    Assert.Equal("efxx<a>", p.Read(null, ">", TestPorts.Wait));
                    v.DataToPort("q<b>");
                    // "yy" and "q" before "<" are dropped, and both triggers stay in the result.
                    Assert.Equal("<b>", p.Read("<", ">", TestPorts.Wait));
                    // Nothing is buffered, so a 4-byte read times out after 300 ms and returns
                    // null.
                    Assert.Null(p.Read(4, 300));
                    Assert.Equal("BufferSize must be a value between 0 and 1024",
                        Assert.Throws<Exception>(() => p.Read(1025, 1)).Message);
                }
            });
        }

        [Fact]
        public void OnReadWithTriggersThenNullOnTimeout()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = new Port())
                {
                    BlockingCollection<string> reads = new BlockingCollection<string>();
                    p.ComPort = v.ComPort;
                    // Triggers and Timeout are set before enabling; when the timeout passes with
                    // no message, OnRead gets null, stored here as "(null)".
                    p.StartTrigger = "<";
                    p.EndTrigger = ">";
                    p.Timeout = 400;
                    p.OnRead += s => reads.Add(s ?? "(null)");
                    p.Enabled = true;
                    v.DataToPort("zz<one>");
                    string r;
                    // Timeouts can fire before the data arrives, so leading nulls are skipped
                    // until the message shows up.
                    while ((r = TestPorts.Next(reads)) == "(null)")
                        ;
                    Assert.Equal("<one>", r);
                    Assert.Equal("(null)", TestPorts.Next(reads));
                    Assert.Equal("OnRead and Read cannot be used at the same time!",
                        Assert.Throws<Exception>(() => p.Read(1, 1)).Message);
                }
            });
        }

        [Fact]
        public void PurgeDropsReceivedData()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    v.DataToPort("junk");
                    // Data arrives asynchronously, so the test waits until all 4 bytes are
                    // buffered before purging.
                    Assert.True(SpinWait.SpinUntil(() => p.BufferSize == 4, TestPorts.Wait));
                    p.Purge();
                    Assert.Equal(0, p.BufferSize);
                    v.DataToPort("ok");
                    Assert.Equal("ok", p.Read(2, TestPorts.Wait));
                }
            });
        }

        [Fact]
        public void ModemLinesFollowRtsAndDtr()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    BlockingCollection<string> lines = new BlockingCollection<string>();
                    p.OnCTS += s => lines.Add("CTS " + s);
                    p.OnDSR += s => lines.Add("DSR " + s);
                    p.OnRI += s => lines.Add("RI " + s);
                    p.OnDCD += s => lines.Add("DCD " + s);
                    // Here CTS follows the Port's RTS and DSR, RI and DCD follow its DTR, as the
                    // assertions after each change show.
                    Assert.False(p.CTS);
                    Assert.True(p.DSR && p.RI && p.DCD);
                    p.RTS = true;
                    Assert.Equal("CTS True", TestPorts.Next(lines));
                    Assert.True(p.CTS);
                    // Clearing DTR raises one event per line, in the order DSR, RI, DCD.
                    p.DTR = false;
                    Assert.Equal("DSR False", TestPorts.Next(lines));
                    Assert.Equal("RI False", TestPorts.Next(lines));
                    Assert.Equal("DCD False", TestPorts.Next(lines));
                    Assert.False(p.DSR || p.RI || p.DCD);
                    p.Break = true;
                    p.Break = false;
                    p.Handshake = Handshake.RTS;
                    Assert.Equal("Cannot set RTS when RTS handshake enabled", Assert.Throws<Exception>(() => p.RTS = false).Message);
                    p.Enabled = false;
                    Assert.Equal("Com port not enabled!", Assert.Throws<Exception>(() => p.Break = true).Message);
                }
            });
        }

        [Fact]
        public void OnForceCloseWhenTheVirtualPortGoes()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    BlockingCollection<int> closed = new BlockingCollection<int>();
                    p.OnForceClose += code => closed.Add(code);
                    // Removing the virtual port under the open Port raises OnForceClose with a
                    // nonzero code and leaves the Port disabled.
                    v.Created = false;
                    Assert.NotEqual(0, TestPorts.Next(closed));
                    Assert.False(p.Enabled);
                }
            });
        }

        [Fact]
        public void ListGivesTheComPorts()
        {
            // The old SERIALNET_PORTS value is restored in finally, because UseFolder moves this
            // test to an empty folder holding only its own two ports.
            string folder = Environment.GetEnvironmentVariable("SERIALNET_PORTS");
            TestPorts.UseFolder("serialnet-list");
            try
            {
                // Setup overrides the counter's COM numbers with 12 and 3, and List comes back in
                // ascending order whatever the creation order.
                VPort a = TestPorts.Created(v => v.ComPort = 12), b = TestPorts.Created(v => v.ComPort = 3);
                try
                {
                    Assert.Equal(new byte[] { 3, 12 }, Port.List);
                }
                finally
                {
                    a.Dispose();
                    b.Dispose();
                }
                Assert.Empty(Port.List);
                RegKey closed = new RegKey((uint)RootKeys.LocalMachine);
                closed.Dispose();
                string[] names = null;
                // GetValueNames on a disposed RegKey runs on a pool thread and is awaited with a
                // timeout, so a hang fails the test instead of blocking it.
                ThreadPool.QueueUserWorkItem(_ => names = closed.GetValueNames());
                Assert.True(SpinWait.SpinUntil(() => names != null, TestPorts.Wait));
                Assert.Empty(names);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SERIALNET_PORTS", folder);
            }
        }
    }
}
