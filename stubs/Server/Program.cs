// Stands in for the game's backend server: serves it on http://127.0.0.1:PORT/ until stopped.
// Usage: dotnet run --project stubs/Server -- [port]   (default 5080)
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new BackendServer(args.Length > 0 ? int.Parse(args[0]) : 5080))
            {
                Console.WriteLine("Backend stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
