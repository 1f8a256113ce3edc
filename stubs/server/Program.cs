// STAND-IN, not product code: starts StubServer (see its file) until it is killed.
// Usage: nsec-stub <data folder> [master port] [http port] [relay port] [agent port]
// Defaults: AppProfile.MasterPort, 19080, AppProfile.TransitPort, 19100 (give the computers the
// agent port as system_port/user_port in the organisation reply).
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
                         args.Length > 2 ? int.Parse(args[2]) : 19080,
                         args.Length > 3 ? int.Parse(args[3]) : AppProfile.TransitPort,
                         args.Length > 4 ? int.Parse(args[4]) : 19100);
            Console.WriteLine($"stub: data {server.DataDir}, NSTP {server.MasterPort}, HTTP {server.HttpPort}, relay {server.RelayPort}, agent {server.AgentPort}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
