/*
 * Reads --port and --kind pairs, returns 2 when either is missing, and otherwise starts the device
 * and blocks forever.
 */
using System;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// DeviceStandIn --port PATH --kind master|plain|gazmodem|4p|dead: plays that device on the
    /// port until killed, printing one line per frame.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string port = null, kind = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = args[i + 1];
                else if (args[i] == "--kind")
                    kind = args[i + 1];
            }
            if (port == null || kind == null)
            {
                Console.Error.WriteLine("usage: DeviceStandIn --port PATH --kind master|plain|gazmodem|4p|dead");
                return 2;
            }

            var device = new StandInDevice(port, StandInDevice.ParseKind(kind)) { Log = Console.WriteLine };
            device.Start();
            Console.WriteLine($"{device.Unit.Name} on {port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
