using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialNET.Tests
{
    // Ports for the tests: a folder of their own for the COM ports, a new
    // COM number for each virtual port, and waits with generous timeouts.
    internal static class TestPorts
    {
        /// <summary>
        /// Ten seconds for things that should happen. Checks that expect nothing use short waits
        /// instead.
        /// </summary>
        internal const int Wait = 10000;
        /// <summary>
        /// The first virtual port gets 21, and each later one takes the next number, so no two in a
        /// run share one.
        /// </summary>
        private static int s_next_com = 20;

        static TestPorts()
        {
            // This runs before the first use of TestPorts, so SERIALNET_PORTS is set before any
            // port is made.
            UseFolder("serialnet-tests");
        }

        // Points SERIALNET_PORTS at a new folder of this run's.
        internal static void UseFolder(string name)
        {
            // The process id keeps concurrent runs in separate folders.
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("SERIALNET_PORTS", dir);
        }

        // A created virtual port on a new COM number (needs the Pro licence).
        internal static VPort Created(Action<VPort> setup = null)
        {
            // Creating a virtual port needs the Pro licence.
            License.SetPro();
            VPort v = new VPort();
            v.ComPort = Interlocked.Increment(ref s_next_com);
            // The setup runs before Created, because some settings, such as Parent, are refused
            // afterwards.
            if (setup != null)
                setup(v);
            v.Created = true;
            return v;
        }

        // Runs a job on a created virtual port and removes it after.
        internal static void WithVPort(Action<VPort> job, Action<VPort> setup = null)
        {
            VPort v = Created(setup);
            try
            {
                job(v);
            }
            finally
            {
                // Disposing frees the COM number even when the job throws.
                v.Dispose();
            }
        }

        // An enabled Port on the virtual port's COM number.
        internal static Port Open(VPort v, Action<Port> setup = null)
        {
            Port p = new Port();
            p.ComPort = v.ComPort;
            if (setup != null)
                setup(p);
            p.Enabled = true;
            return p;
        }

        internal static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            // The timeout turns a missing event into a failure with a message instead of a hang.
            Assert.True(events.TryTake(out item, Wait), "no event within " + Wait + " ms");
            return item;
        }

        // Runs a job in a new AppDomain, where no licence has been given.
        internal static void Unlicensed(CrossAppDomainDelegate job)
        {
            // The same setup information lets the new domain load the test assemblies.
            AppDomain d = AppDomain.CreateDomain("unlicensed", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.DoCallBack(job);
            }
            finally
            {
                AppDomain.Unload(d);
            }
        }
    }
}
