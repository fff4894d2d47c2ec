// Starts the SQL Server and payment gateway stand-ins on 127.0.0.1 until the process is stopped.
using System;
using System.Threading;

namespace QuickWebConnector.Stubs {
    static class Program {
        public static int Main(string[] args) {
            if (args.Length != 4) {
                Console.Error.WriteLine("usage: Servers.exe SQL_PORT GATEWAY_PORT GATEWAY_USERNAME GATEWAY_PASSWORD");
                return 2;
            }
            new SqlServerStandIn(int.Parse(args[0]));
            new GatewayStandIn(int.Parse(args[1]), args[2], args[3]);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + "; gateway stand-in on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
