using System;

namespace SerialNET.Example
{
    // Lists the COM ports, creates a virtual port on a free COM number, opens
    // a Port on it and sends a line each way. The licence key is the first
    // argument.
    static class Program
    {
        static int Main(string[] args)
        {
            byte[] ports = Port.List;
            Console.WriteLine("COM ports: " + string.Join(", ", ports));
            VPort v = null;
            Port p = null;
            try
            {
                if (args.Length > 0)
                    new License().LicenseKey = args[0];
                int com = 1;
                while (Array.IndexOf(ports, (byte)com) >= 0)
                    com++;
                v = new VPort();
                v.ComPort = com;
                v.Created = true;
                p = new Port();
                p.ComPort = com;
                p.Enabled = true;
                p.Write("hello from Port\n");
                Console.WriteLine("VPort got: " + v.DataFromPort(null, "\n", 5000));
                v.DataToPort("hello from VPort\n");
                Console.WriteLine("Port got: " + p.Read(null, "\n", 5000));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                if (p != null)
                    p.Dispose();
                if (v != null)
                    v.Dispose();
            }
        }
    }
}
