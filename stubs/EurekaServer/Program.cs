// Runs the Eureka registry stand-in on its own: mono EurekaServer.exe [port] (default 8761).
using System;
using System.Threading;

namespace EurekaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new EurekaRegistryServer(args.Length > 0 ? int.Parse(args[0]) : 8761))
            {
                Console.WriteLine("Eureka stand-in listening at " + server.Address + " (Enter stops it; with no console it runs until killed)");
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
