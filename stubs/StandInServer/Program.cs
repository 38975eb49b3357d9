// Starts the stand-in report server and QR tracking system (the real ones can't be had here).
using System;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono StandInServer.exe <url prefix> <user> <password>");
                Environment.Exit(2);
            }
            new Server(args[0], args[1], args[2]).Start();
            Console.WriteLine("Report server at {0}ReportServer/, tracking system at {0}tracking/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
