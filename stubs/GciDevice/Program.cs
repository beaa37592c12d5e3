// Stand-in for a Lanrovel drive controller as a program: GciDevice <parameter file> [port] [--esdcp]
using System;
using System.Linq;
using System.Threading;

namespace GciDevice
{
    public static class Program
    {
        /// <summary> serves GCI on 127.0.0.1:port (9410 by default; 0 any free port), with --esdcp also ESDCP on every address, until killed </summary>
        public static void Main(string[] args)
        {
            var device = new GciDevice(args[0]);
            var port = args.Length > 1 && args[1] != "--esdcp" ? int.Parse(args[1]) : GciTcpServer.DefaultPort;
            var server = new GciTcpServer(device, port);
            var esdcp = args.Contains("--esdcp") ? new EsdcpResponder(device) : null;
            Console.WriteLine($"GCI device on port {server.Port}{(esdcp != null ? ", ESDCP on port 3677" : "")}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
