// STAND-IN, not product code: starts StubServer (see its file) until it is killed.
// Usage: nsec-stub <data folder> [master port] [http port]
using System;
using System.Threading;
using NSEC.Core;

namespace NSEC.Stub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            StubServer server = new StubServer(args.Length > 0 ? args[0] : "stub-data");
            server.Start(args.Length > 1 ? int.Parse(args[1]) : AppProfile.MasterPort,
                         args.Length > 2 ? int.Parse(args[2]) : 19080);
            Console.WriteLine($"stub: data {server.DataDir}, NSTP {server.MasterPort}, HTTP {server.HttpPort}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
