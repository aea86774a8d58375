// Starts the data-portal stand-in (PortalServer): `Server.exe [port] [data.json]`, port 8765 and the
// data.json beside the program unless given. It runs until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace RalraLio.Stubs.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            PortalServer server = new PortalServer(dataPath, port);
            server.Start();
            Console.WriteLine("data portal stand-in on {0}api/", server.RootURL);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
