// Stand-in for the company servers (real-time hub and mobile web service): command line entry.
// Usage: Server.exe --port N --data DIR
using System;
using System.Threading;

namespace ServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 48123;
            string data = "ServerData";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
            }
            var server = new StandInServer(port, data) { Log = Console.Out };
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/ (hub /signalr, service /{1}), data in {2}", port, MobileService.Path, server.DataDirectory);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
