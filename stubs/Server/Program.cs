// Stand-in for the game's account and store service: it serves the launcher's routes on
// http://127.0.0.1:PORT/ until it is stopped.
using System;
using System.Threading;

namespace LandMass.Server;

internal static class Program
{
    private const int DefaultPort = 5713;

    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
        new StoreService().Start(port);
        Console.WriteLine("Stand-in service on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }
}
