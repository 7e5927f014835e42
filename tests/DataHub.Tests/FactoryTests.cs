/*
 * Checks the static MongoFactory entry points against the in-process server that Stub starts.
 * Covered are typed and untyped connections, registering a database, per-collection statistics,
 * traffic counters, cleanup of orphan GridFS chunks and the log callback. Each test works in its
 * own database name, so counts and seeded data from one test never reach another. Tests that
 * inspect log messages register a fresh list just before the calls whose messages they check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DataHub.Tests
{
    /// <summary>
    /// Second entity type with a Label field in place of Name and Level, used to connect to a
    /// collection that holds Record documents.
    /// </summary>
    public class Other : IMongoItemEntity
    {
        public string _id { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string Label { get; set; }
    }

    public class FactoryTests
    {
        [Fact]
        public void ConnectTyped_ReturnsRepositoryWithThirtyDayTtl()
        {
            var repo = Stub.Connect("factory1");
            Assert.NotNull(repo);
            // 30 days × 86400 s = 2592000, the expiry in seconds a fresh typed connection reports.
            Assert.Equal(2592000, repo.GetTTL());
        }

        [Fact]
        public void ConnectTyped_NoServer_ReturnsNull()
        {
            // Port 0 lets the OS pick a free port, and stopping the listener at once leaves
            // nothing listening there, so Connect must fail and answer null instead of throwing.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            uint port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Null(MongoFactory.Connect<Record>("127.0.0.1", port, "factory2", "records"));
        }

        [Fact]
        public void ConnectTyped_ChecksNewestRecordAgainstTypeOnlyOffLoopbackNames()
        {
            using var remote = Stub.Start("127.0.0.2");
            uint port = (uint)remote.Port;
            MongoFactory.Connect<Record>("127.0.0.2", port, "factory3", "records").Add(Stub.Rec("a", 1, 0));
            var logs = new List<string>();
            // Registered after the first Add so only messages from the two checked connects land
            // in the list.
            MongoFactory.RegisterLogCB(logs.Add);

            Assert.NotNull(MongoFactory.Connect<Record>("127.0.0.2", port, "factory3", "records"));
            // The stored Record document does not fit Other, so the connect answers null and logs
            // a message containing "do not match".
            Assert.Null(MongoFactory.Connect<Other>("127.0.0.2", port, "factory3", "records"));
            Assert.Contains(logs, m => m.Contains("do not match"));

            Stub.Seeded("factory3");
            Assert.NotNull(MongoFactory.Connect<Other>("127.0.0.1", Stub.Port, "factory3", "records"));
        }

        [Fact]
        public void ConnectRaw_ReturnsRepositoryOverTheCollection()
        {
            Stub.Seeded("factory4");
            IMongoRepo raw = MongoFactory.Connect("127.0.0.1", Stub.Port, "factory4", "records");
            // Newest first: c, b, a were seeded at T0 + 2 h, + 1 h and + 0 h.
            Assert.Equal("c,b,a", Stub.Names(raw.GetAll()));
        }

        [Fact]
        public void ConnectDatabase_RegistersTheDatabase()
        {
            Assert.True(MongoFactory.Connect("127.0.0.1", Stub.Port, "factory5"));
            Assert.Empty(MongoFactory.GetCollectionsInfo("127.0.0.1", Stub.Port, "factory5"));
        }

        [Fact]
        public void GetCollectionsInfo_ReportsEachCollection()
        {
            var repo = Stub.Seeded("factory6");
            // One GridFS push adds fs.files and fs.chunks beside records, giving the three names
            // checked below.
            repo.PushLargeData(new byte[] { 1, 2, 3 });

            var infos = MongoFactory.GetCollectionsInfo("127.0.0.1", Stub.Port, "factory6");
            Assert.Equal(new[] { "fs.chunks", "fs.files", "records" }, infos.Select(i => i.Name).OrderBy(n => n));
            // Chunk documents carry no TimeStamp, so there is no last time to report.
            Assert.Null(infos.Single(i => i.Name == "fs.chunks").LastTimeStamp);

            var records = MongoFactory.GetCollectionInfo("127.0.0.1", Stub.Port, "factory6", "records");
            Assert.Equal(3, records.DocumentCount);
            Assert.True(records.StorageSizeInMB > 0);
            // LastTimeStamp comes back in local time; converted to UTC it equals c, the newest
            // seeded record at T0 + 2 h.
            Assert.Equal(Stub.T0.AddHours(2), records.LastTimeStamp.Value.ToUniversalTime());
        }

        [Fact]
        public void GetTotalTraffic_CountsBytesBothWays()
        {
            var repo = Stub.Connect("factory7");
            string id = repo.PushLargeData(new byte[100000]);
            var before = MongoFactory.GetTotalTraffic("127.0.0.1", Stub.Port, "factory7");
            repo.GetLargeData(id);
            var after = MongoFactory.GetTotalTraffic("127.0.0.1", Stub.Port, "factory7");
            // InBytes already includes the 100000-byte push into the server; reading it back adds
            // only a small request inward but more than 100000 bytes outward.
            Assert.True(before.InBytes > 100000);
            Assert.InRange(after.InBytes - before.InBytes, 1, 100000);
            Assert.True(after.OutBytes - before.OutBytes > 100000);
        }

        [Fact]
        public async Task CleanupOrphanChunks_DeletesChunksOfRemovedFiles()
        {
            var repo = Stub.Connect("factory8");
            string gone = repo.PushLargeData(new byte[] { 1 });
            string kept = repo.PushLargeData(new byte[] { 2 });
            // Deleting only the files document leaves its chunk behind as an orphan.
            Assert.True(Stub.RawConnect("factory8", "fs.files").DeleteItem(gone));

            Assert.Equal(1, await MongoFactory.CleanupOrphanChunks(repo.ConnInfo.DbName));
            // The key from DBNameString still reaches the database and answers 0, not the -1 an
            // unknown key gives below, so the lone orphan is already gone.
            Assert.Equal(0, await MongoFactory.CleanupOrphanChunks(MongoFactory.DBNameString("127.0.0.1", Stub.Port, "factory8")));
            // The chunk of the file that still exists survives both cleanups.
            Assert.Equal(new byte[] { 2 }, repo.GetLargeData(kept));
        }

        [Fact]
        public async Task RegisterLogCB_ReceivesLoggedFailures()
        {
            var logs = new List<string>();
            MongoFactory.RegisterLogCB(logs.Add);
            // An unknown key answers -1 and leaves exactly one log message naming that key.
            Assert.Equal(-1, await MongoFactory.CleanupOrphanChunks("no such key"));
            Assert.Contains("no such key", Assert.Single(logs));
        }
    }
}
