/*
 * Tests VPort from the virtual side: sending and receiving data, PortStatus, the Opened,
 * DataFromPort and Closed events, and the bracketed numbers that error messages start with.
 */
using System;
using System.Collections.Concurrent;
using Xunit;

namespace SerialNET.Tests
{
    public class VPortTests
    {
        [Fact]
        public void DataToPortAndBothFormsOfDataFromPort()
        {
            TestPorts.WithVPort(v =>
            {
                using (Port p = TestPorts.Open(v))
                {
                    Assert.Equal(4, v.DataToPort("a\u0100b\n"));
                    Assert.Equal("a\u0100b\n", p.Read(null, "\n", TestPorts.Wait));
                    p.Write("noise<msg>rest");
                    Assert.Equal("<msg>", v.DataFromPort("<", ">", TestPorts.Wait));
                    // After "<msg>" the buffer holds "rest", so a size of 2 takes "re".
                    Assert.Equal("re", v.DataFromPort(2, TestPorts.Wait));
                    // Size 0 takes whatever is left; with nothing left it times out and returns
                    // null.
                    Assert.Equal("st", v.DataFromPort(0, 300));
                    Assert.Null(v.DataFromPort(0, 300));
                    v.StartTrigger = "[";
                    v.EndTrigger = "]";
                    p.Write("x[stored]y[open");
                    // Null arguments fall back to the StartTrigger and EndTrigger properties, and
                    // the "x" before "[" is dropped.
                    Assert.Equal("[stored]", v.DataFromPort(null, null, TestPorts.Wait));
                    // With no end trigger received, the open frame "[open" is returned at the
                    // timeout rather than discarded.
                    Assert.Equal("[open", v.DataFromPort(null, null, 300));
                }
            });
        }

        [Fact]
        public void PortStatusFollowsTheOtherSide()
        {
            TestPorts.WithVPort(v =>
            {
                // With no Port open, PortStatus(true, 200) gives false after its wait.
                Assert.False(v.PortStatus(true, 200));
                using (Port p = TestPorts.Open(v))
                {
                    Assert.True(v.PortStatus(true, TestPorts.Wait));
                    p.Enabled = false;
                    Assert.False(v.PortStatus(false, TestPorts.Wait));
                }
            });
        }

        [Fact]
        public void OpenedDataAndClosedEvents()
        {
            BlockingCollection<string> events = new BlockingCollection<string>();
            TestPorts.WithVPort(v =>
            {
                // Two rounds check that the events fire again after the port is reopened.
                for (int i = 0; i < 2; i++)
                {
                    using (Port p = TestPorts.Open(v))
                    {
                        Assert.Equal("opened", TestPorts.Next(events));
                        p.Write("hi");
                        Assert.Equal("data hi", TestPorts.Next(events));
                    }
                    Assert.Equal("closed", TestPorts.Next(events));
                }
                // With event handlers attached, DataFromPort throws.
                Assert.Equal("Events and DataFromPort() cannot be used at the same time",
                    Assert.Throws<Exception>(() => v.DataFromPort(1, 1)).Message);
            }, w =>
            {
                // Handlers are attached in setup, before Created, so every open and close is seen.
                w.OnOpened += () => events.Add("opened");
                w.OnDataFromPort += s => events.Add("data " + s);
                w.OnClosed += () => events.Add("closed");
            });
        }

        [Fact]
        public void NativeErrorsReachTheCaller()
        {
            TestPorts.WithVPort(v =>
            {
                // Each failure here starts its message with its own bracketed number; the tests
                // only check that prefix.
                Exception e = Assert.Throws<Exception>(() => v.ComPort = 1);
                Assert.StartsWith("[2] ", e.Message);
                VPort twin = new VPort();
                try
                {
                    twin.ComPort = v.ComPort;
                    // A second VPort on an already created COM number fails and stays not created,
                    // and DataToPort on it fails as well.
                    Assert.StartsWith("[1] ", Assert.Throws<Exception>(() => twin.Created = true).Message);
                    Assert.False(twin.Created);
                    Assert.StartsWith("[3] ", Assert.Throws<Exception>(() => twin.DataToPort("x")).Message);
                }
                finally
                {
                    twin.Dispose();
                }
                // Neither the rejected ComPort change nor the twin's failures affect the original
                // virtual port.
                Assert.True(v.Created);
            });
        }
    }
}
