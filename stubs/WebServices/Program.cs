// Command line entry of the web servers stand-in: serves a root folder on 127.0.0.1 until killed.
using System;
using System.Threading;

namespace WebServices
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono WebServices.exe <root folder> [port]");
                return 2;
            }
            var server = new Server();
            server.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 8787);
            Console.WriteLine($"[web] serving {args[0]} on http://127.0.0.1:{server.Port}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
