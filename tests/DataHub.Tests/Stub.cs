using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStub;
using Xunit;

// MongoFactory keeps static caches and one log callback, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataHub.Tests
{
    public class Record : IMongoItemEntity
    {
        public string _id { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
    }

    /// <summary>
    /// The MongoDB stand-in, started in-process on a free port; each test uses its own database.
    /// </summary>
    public static class Stub
    {
        public static readonly MongoStubServer Server = Start("127.0.0.1");
        public static uint Port => (uint)Server.Port;

        /// <summary>
        /// Midnight UTC yesterday: whole seconds, so stored times compare exactly, and well inside
        /// the 30-day TTL that Connect sets.
        /// </summary>
        public static readonly DateTime T0 = DateTime.UtcNow.Date.AddDays(-1);

        public static MongoStubServer Start(string host)
        {
            var server = new MongoStubServer(host, 0);
            server.Start();
            return server;
        }

        public static IMongoRepo<Record> Connect(string db, bool useLargeData = true) =>
            MongoFactory.Connect<Record>("127.0.0.1", Port, db, "records", useLargeData);

        public static IMongoRepo RawConnect(string db, string collection = "records", bool useLargeData = true) =>
            MongoFactory.Connect("127.0.0.1", Port, db, collection, useLargeData);

        public static Record Rec(string name, int level, int hour) =>
            new Record { Name = name, Level = level, TimeStamp = T0.AddHours(hour) };

        /// <summary>
        /// a, b, c with levels 1, 2, 3 at T0, T0 + 1 h and T0 + 2 h.
        /// </summary>
        public static IMongoRepo<Record> Seeded(string db, bool useLargeData = true)
        {
            var repo = Connect(db, useLargeData);
            repo.AddMany(new[] { Rec("a", 1, 0), Rec("b", 2, 1), Rec("c", 3, 2) });
            return repo;
        }

        public static string Names(IEnumerable<Record> records) => string.Join(",", records.Select(r => r.Name));

        public static string Names(IEnumerable<BsonDocument> docs) => string.Join(",", docs.Select(d => d["Name"].AsString));

        public static IMongoDatabase Database(string db) => new MongoClient($"mongodb://127.0.0.1:{Port}").GetDatabase(db);
    }
}
