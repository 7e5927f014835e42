// Stores a few readings through DataHub, reads them back and prints the collection report.
// Usage: dotnet run --project example -- [address] [port]   (defaults 127.0.0.1 27017)
using System;
using System.Text;
using DataHub;

namespace Example
{
    /// <summary>
    /// Its property names double as the column-name strings passed to GetByCol and GetByColRange
    /// below, so renaming a property means changing those strings as well.
    /// </summary>
    public class Reading : IMongoItemEntity
    {
        public string _id { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string Sensor { get; set; }
        public double Value { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            // uint.Parse throws on a non-numeric or negative port argument, so a bad port ends the
            // program before any connection is tried.
            uint port = args.Length > 1 ? uint.Parse(args[1]) : 27017;
            // Registered ahead of Connect, so a message logged while connecting already reaches
            // the console.
            MongoFactory.RegisterLogCB(msg => Console.WriteLine($"log: {msg}"));

            var repo = MongoFactory.Connect<Reading>(address, port, "example", "readings", true);
            if (repo == null)
            {
                Console.WriteLine($"No MongoDB server answered at {address}:{port}.");
                return;
            }

            // The readings get no _id or TimeStamp here. GetByCol below prints the sensor A ones,
            // 20.5 and 22.5; by the half-open range in its label, GetByColRange prints 21.0 and
            // 22.5 but not 20.5.
            repo.AddMany(new[]
            {
                new Reading { Sensor = "A", Value = 20.5 },
                new Reading { Sensor = "B", Value = 21.0 },
                new Reading { Sensor = "A", Value = 22.5 },
            });
            foreach (var r in repo.GetByCol("Sensor", "A"))
                Console.WriteLine($"Sensor A: {r.Value} at {r.TimeStamp}");
            foreach (var r in repo.GetByColRange("Value", 21.0, 23.0))
                Console.WriteLine($"Value in [21, 23): {r.Sensor} {r.Value}");

            string fileId = repo.PushLargeData(Encoding.UTF8.GetBytes("a large payload"), "payload.bin");
            Console.WriteLine($"Large data {fileId}: {Encoding.UTF8.GetString(repo.GetLargeData(fileId))}");

            foreach (var info in MongoFactory.GetCollectionsInfo(address, port, "example"))
                Console.WriteLine($"{info.Name}: {info.DocumentCount} documents, {info.StorageSizeInMB:F6} MB, last {info.LastTimeStamp}");
        }
    }
}
