/*
 * Checks that when Parent is set to a form, Port and VPort events run on that form's thread, and
 * that Parent is locked once the port is open or created. WithForm runs a form with its own
 * message loop on a separate thread, waits until the loop is pumping, hands the job the form and
 * its thread id, then closes the form and joins the thread. Each handler appends " on form thread"
 * only when it runs on that id.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SerialNET.Tests
{
    // Needs a display (the README runs the tests under xvfb-run).
    public class ParentTests
    {
        // Runs a job with a form that runs on a thread of its own; the job
        // gets the form and the id of that thread.
        private static void WithForm(Action<Form, int> job)
        {
            Form form = null;
            int ui = 0;
            // loaded is set from a BeginInvoke queued in Load, so it signals only once the message
            // loop is running and can serve Invoke calls from the job.
            ManualResetEvent loaded = new ManualResetEvent(false);
            Thread t = new Thread(() =>
            {
                ui = Thread.CurrentThread.ManagedThreadId;
                form = new Form();
                form.Load += (s, e) => form.BeginInvoke(new MethodInvoker(() => loaded.Set())); // once the form is made
                Application.Run(form);
            });
            t.Start();
            Assert.True(loaded.WaitOne(TestPorts.Wait));
            try
            {
                job(form, ui);
            }
            finally
            {
                // Close must run on the form's own thread, hence Invoke; closing the form ends
                // Application.Run so Join can return.
                form.Invoke(new MethodInvoker(form.Close));
                t.Join(TestPorts.Wait);
            }
        }

        [Fact]
        public void PortEventsArriveOnTheFormThread()
        {
            WithForm((form, ui) => TestPorts.WithVPort(v =>
            {
                BlockingCollection<string> reads = new BlockingCollection<string>();
                using (Port p = new Port())
                {
                    p.ComPort = v.ComPort;
                    // Parent is set before Enabled because setting it on an enabled port throws,
                    // as the assertion after Enabled checks.
                    p.Parent = form;
                    p.OnRead += s => reads.Add(s + (Thread.CurrentThread.ManagedThreadId == ui ? " on form thread" : ""));
                    p.Enabled = true;
                    Assert.Equal("Cannot set Parent when port is enabled", Assert.Throws<Exception>(() => p.Parent = null).Message);
                    v.DataToPort("ab");
                    Assert.Equal("ab on form thread", TestPorts.Next(reads));
                }
            }));
        }

        [Fact]
        public void VPortEventsArriveOnTheFormThread()
        {
            WithForm((form, ui) =>
            {
                BlockingCollection<string> events = new BlockingCollection<string>();
                Func<string, string> where = e => e + (Thread.CurrentThread.ManagedThreadId == ui ? " on form thread" : "");
                TestPorts.WithVPort(v =>
                {
                    Assert.Equal("Parent cannot be set when virtual port is created!", Assert.Throws<Exception>(() => v.Parent = null).Message);
                    using (Port p = TestPorts.Open(v))
                    {
                        Assert.Equal("opened on form thread", TestPorts.Next(events));
                        p.Write("hi");
                        Assert.Equal("hi on form thread", TestPorts.Next(events));
                    }
                    Assert.Equal("closed on form thread", TestPorts.Next(events));
                }, w =>
                {
                    // Setup runs inside Created before the virtual port exists, the only time
                    // Parent may be set; afterwards it throws, as the job's first assertion
                    // checks.
                    w.Parent = form;
                    w.OnOpened += () => events.Add(where("opened"));
                    w.OnDataFromPort += s => events.Add(where(s));
                    w.OnClosed += () => events.Add(where("closed"));
                });
            });
        }
    }
}
