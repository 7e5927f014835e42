// A stand-in for a MongoDB server, for running DataHub where no real server can be had.
// Usage: dotnet run --project stubs/MongoStub -- [host] [port]   (defaults 127.0.0.1 27017)
using System;
using System.Threading;

namespace MongoStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 27017;
            var server = new MongoStubServer(host, port);
            server.Start();
            Console.WriteLine($"MongoStub listening on {host}:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
