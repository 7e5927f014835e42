/*
 * Checks the typed IMongoRepo<Record> against the in-process server, one database per test. The
 * tests cover expiry settings including the GridFS files index, inserts that fill in ids and
 * timestamps, deletes, replacements and column updates. Queries are checked for limit, order,
 * inclusive time windows, half-open column ranges and time-zone conversion, along with counts and
 * the stored time range. Further tests cover GridFS round trips with large data on and off, live
 * delivery of inserts through RunDataReceive until StopDataReceive, and the error flag and event
 * raised when the server goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Threading.Tasks;
using Xunit;
using static DataHub.Tests.Stub;

namespace DataHub.Tests
{
    public class TypedRepoTests
    {
        /// <summary>
        /// A custom zone fixed at UTC + 9 h with no daylight rules, so a stored T0 always reads
        /// back as T0 + 9 h.
        /// </summary>
        static readonly TimeZoneInfo PlusNine = TimeZoneInfo.CreateCustomTimeZone("UTC+9", TimeSpan.FromHours(9), "UTC+9", "UTC+9");

        /// <summary>
        /// Reads the TTL index of fs.files straight from the server through the driver, bypassing
        /// the repository; Single throws unless exactly one index is named "TTL".
        /// </summary>
        static int FilesTtl(string db) =>
            Database(db).GetCollection<BsonDocument>("fs.files").Indexes.List().ToList()
                .Single(i => i["name"] == "TTL")["expireAfterSeconds"].ToInt32();

        [Fact]
        public void SetTTL_ChangesExpiryAndExpiredRecordsDisappear()
        {
            var repo = Connect("typed8");
            repo.Add(Rec("old", 1, 0));
            // Add stamps "new" with the current time, while "old" sits at T0, a day back.
            repo.Add(new Record { Name = "new" });
            // At 3600 s "old" is past expiry and drops out, leaving only "new".
            Assert.True(repo.SetTTL(3600));
            Assert.Equal(3600, repo.GetTTL());
            Assert.Equal("new", Names(repo.GetAll()));
        }

        [Fact]
        public void SetTTL_WithLargeData_ReplacesTheFilesIndex()
        {
            Seeded("typed8b").PushLargeData(new byte[] { 1 });
            // SetTTL on a repository with large data also rebuilds the fs.files index: 7 × 86400 =
            // 604800 s.
            Assert.True(Connect("typed8b").SetTTL(7 * 86400));
            Assert.Equal(7 * 86400, FilesTtl("typed8b"));

            var raw = RawConnect("typed8b");
            // The raw repository rebuilds the same index too: 14 × 86400 = 1209600 s.
            Assert.True(raw.SetTTL(14 * 86400));
            Assert.Equal(14 * 86400, raw.GetTTL());
            Assert.Equal(14 * 86400, FilesTtl("typed8b"));
        }

        [Fact]
        public async Task Add_AssignsIdsAndTimeStamps()
        {
            var repo = Connect("typed9");
            var record = new Record { Name = "a" };
            // Add writes the generated id back into the object and stamps a TimeStamp when none
            // was set.
            string id = repo.Add(record);
            Assert.Equal(id, record._id);
            Assert.NotNull(record.TimeStamp);

            var ids = new List<string> { id };
            ids.AddRange(repo.AddMany(new[] { new Record { Name = "b" }, new Record { Name = "c" } }));
            ids.Add(await repo.AddAsync(new Record { Name = "d" }));
            ids.AddRange(await repo.AddManyAsync(new[] { new Record { Name = "e" } }));
            // The ids from all four insert methods are distinct, and together they equal the
            // stored ids.
            Assert.Equal(5, ids.Distinct().Count());
            Assert.Equal(ids.OrderBy(i => i), repo.GetAll().Select(r => r._id).OrderBy(i => i));
        }

        [Fact]
        public async Task DeleteItem_RemovesTheRecord()
        {
            var repo = Connect("typed10");
            var ids = repo.AddMany(new[] { new Record { Name = "a" }, new Record { Name = "b" }, new Record { Name = "c" } });
            Assert.True(repo.DeleteItem(ids[0]));
            Assert.True(await repo.DeleteItemAsync(ids[1]));
            // Deleting an id that is already gone answers false.
            Assert.False(repo.DeleteItem(ids[0]));
            Assert.Equal("c", Names(repo.GetAll()));
        }

        [Fact]
        public async Task ReplaceItem_StoresTheNewValues()
        {
            var repo = Seeded("typed11");
            var a = repo.GetByCol("Name", "a", tzi: TimeZoneInfo.Utc).Single();
            a.Level = 10;
            Assert.True(repo.ReplaceItem(a));
            var b = repo.GetByCol("Name", "b", tzi: TimeZoneInfo.Utc).Single();
            b.Level = 20;
            Assert.True(await repo.ReplaceItemAsync(b));
            // In ascending time order the levels read 10, 20 and the untouched 3.
            Assert.Equal(new[] { 10, 20, 3 }, repo.GetAll(isDescending: false).Select(r => r.Level));
        }

        [Fact]
        public async Task UpdateField_And_UpdateMany_WriteColumns()
        {
            var repo = Seeded("typed12");
            string idA = repo.GetByCol("Name", "a").Single()._id;
            // Name plus Level in ascending time order, for example "a10".
            string Levels() => string.Join(",", repo.GetAll(isDescending: false).Select(r => r.Name + r.Level));

            Assert.True(repo.UpdateField(idA, "Level", 10));
            // This overload matches on a column value instead of an id and updates the record
            // whose Name is b.
            Assert.True(repo.UpdateField("Name", "b", "Level", 20));
            // Every record with Level 3 gets both columns, so c becomes d with level 30.
            Assert.True(repo.UpdateMany("Level", 3, new List<(string, object)> { ("Name", "d"), ("Level", 30) }));
            Assert.Equal("a10,b20,d30", Levels());

            Assert.True(await repo.UpdateFieldAsync(idA, "Level", 11));
            Assert.True(await repo.UpdateFieldAsync("Name", "b", "Level", 21));
            // Matches on the new name d written by the earlier UpdateMany.
            Assert.True(await repo.UpdateManyAsync("Name", "d", new List<(string, object)> { ("Level", 31) }));
            Assert.Equal("a11,b21,d31", Levels());
        }

        [Fact]
        public async Task UpdateField_ColumnNotInType_ReturnsFalse()
        {
            var repo = Seeded("typed12b");
            string idA = repo.GetByCol("Name", "a").Single()._id;
            // A column that is not a property of Record makes each update answer false.
            Assert.False(repo.UpdateField(idA, "Missing", 1));
            Assert.False(await repo.UpdateFieldAsync("Name", "a", "Missing", 1));
            Assert.False(repo.UpdateMany("Name", "a", new List<(string, object)> { ("Missing", 1) }));
            // No stored document gains the unknown field.
            Assert.DoesNotContain("Missing", Database("typed12b").GetCollection<BsonDocument>("records").Find(new BsonDocument()).First().Names);
        }

        [Fact]
        public async Task Queries_ReturnMatchingRecordsNewestFirst()
        {
            var repo = Seeded("typed13");
            var levelAboveOne = Builders<Record>.Filter.Gt(r => r.Level, 1);
            Assert.Equal("c,b,a", Names(repo.GetAll()));
            Assert.Equal("b", Names(repo.GetByCol("Name", "b")));
            // Level 1 and 2 match but not 3: the lower bound is inclusive and the upper exclusive.
            Assert.Equal("b,a", Names(repo.GetByColRange("Level", 1, 3)));
            Assert.Equal("c,b", Names(repo.GetByFilter(levelAboveOne)));
            Assert.Equal("c,b,a", Names(await repo.GetAllAsync()));
            Assert.Equal("b", Names(await repo.GetByColAsync("Name", "b")));
            Assert.Equal("b,a", Names(await repo.GetByColRangeAsync("Level", 1, 3)));
            Assert.Equal("c,b", Names(await repo.GetByFilterAsync(levelAboveOne)));
        }

        [Fact]
        public void TimeWindow_IsInclusiveAndNeedsBothEnds()
        {
            var repo = Seeded("typed13b");
            // Both window ends are inclusive: T0 to T0 + 1 h returns b and a.
            Assert.Equal("b,a", Names(repo.GetAll(T0, T0.AddHours(1))));
            // With a null end the window is ignored and all three come back.
            Assert.Equal("c,b,a", Names(repo.GetAll(T0.AddHours(1), null)));
            // The column match and the window combine: Level 2 within T0 + 1 h to T0 + 2 h is only
            // b.
            Assert.Equal("b", Names(repo.GetByCol("Level", 2, T0.AddHours(1), T0.AddHours(2))));
        }

        [Fact]
        public async Task Queries_HonourLimitOrderAndTimeZone()
        {
            var repo = Seeded("typed13c");
            var all = Builders<Record>.Filter.Empty;
            // The limit applies after the ascending sort, so the two oldest come back.
            Assert.Equal("a,b", Names(repo.GetAll(limit: 2, isDescending: false)));
            Assert.Equal("a,b", Names(repo.GetByFilter(all, limit: 2, isDescending: false)));
            Assert.Equal("a,b", Names(await repo.GetByFilterAsync(all, limit: 2, isDescending: false)));
            // Levels 1 to 3 fall inside [1, 4); limit 1 in ascending order keeps only a.
            Assert.Equal("a", Names(await repo.GetByColRangeAsync("Level", 1, 4, limit: 1, isDescending: false)));

            // Stored UTC T0 plus the fixed 9 h offset gives T0 + 9 h for each query path.
            Assert.Equal(T0.AddHours(9), repo.GetByCol("Name", "a", tzi: PlusNine).Single().TimeStamp);
            Assert.Equal(T0.AddHours(9), (await repo.GetByColRangeAsync("Level", 1, 2, tzi: PlusNine)).Single().TimeStamp);
            Assert.Equal(T0.AddHours(9), (await repo.GetByFilterAsync(Builders<Record>.Filter.Eq(r => r.Name, "a"), tzi: PlusNine)).Single().TimeStamp);
        }

        [Fact]
        public async Task GetCount_CountsMatchesInTheWindow()
        {
            var repo = Seeded("typed14");
            // A second "a" at T0 + 3 h; the original "a" sits at T0.
            repo.Add(Rec("a", 4, 3));
            // With no window both "a" records count.
            Assert.Equal(2, repo.GetCount<string>(null, null, "Name", "a", null));
            // The window T0 + 1 h to T0 + 3 h holds only the newer "a".
            Assert.Equal(1, await repo.GetCountAsync(T0.AddHours(1), T0.AddHours(3), "Name", "a", null));
        }

        [Fact]
        public void GetTimeRange_ReturnsFirstAndLastTimeStamp()
        {
            // Typed results compare equal to UTC T0 and T0 + 2 h, unlike the local times the raw
            // repository returns.
            Assert.Equal((T0, T0.AddHours(2)), Seeded("typed15").GetTimeRange());
        }

        [Fact]
        public async Task LargeData_RoundTripsThroughGridFs()
        {
            var repo = Connect("typed16");
            var obj = new Dictionary<string, int> { ["k"] = 5 };
            var bytes = new byte[] { 1, 2, 3 };
            Assert.Equal(obj, repo.GetLargeObject<Dictionary<string, int>>(repo.PushLargeObject(obj)));
            Assert.Equal(obj, await repo.GetLargeObjectAsync<Dictionary<string, int>>(await repo.PushLargeObjectAsync(obj)));
            // The optional second argument is a file name for the stored blob.
            Assert.Equal(bytes, repo.GetLargeData(repo.PushLargeData(bytes, "b.bin")));
            Assert.Equal(bytes, await repo.GetLargeDataAsync(await repo.PushLargeDataAsync(bytes)));

            // A real file on disk feeds PushLargeFile and is removed at the end.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            var stream = new MemoryStream();
            Assert.True(repo.GetLargeFile(repo.PushLargeFile(path), stream));
            Assert.Equal(bytes, stream.ToArray());
            stream = new MemoryStream();
            Assert.True(await repo.GetLargeFileAsync(await repo.PushLargeFileAsync(path), stream));
            Assert.Equal(bytes, stream.ToArray());
            File.Delete(path);
        }

        [Fact]
        public void LargeData_Off_AnswersNull()
        {
            // The id comes from a repository with large data on, so the data exists when the off
            // repository is asked for it.
            string id = Connect("typed16b").PushLargeData(new byte[] { 1 });
            var repo = Connect("typed16b", useLargeData: false);
            // With large data off, the push answers null, reads answer null and GetLargeFile
            // answers false, even for an existing id.
            Assert.Null(repo.PushLargeData(new byte[] { 1 }));
            Assert.Null(repo.GetLargeData(id));
            Assert.False(repo.GetLargeFile(id, new MemoryStream()));
            Assert.Null(RawConnect("typed16b", useLargeData: false).GetLargeData(id));
        }

        [Fact]
        public void RunDataReceive_DeliversInsertsUntilStopped()
        {
            var repo = Connect("typed17");
            var received = new List<(Record, BsonDocument)>();
            int Count() { lock (received) return received.Count; }
            // The callback may run on another thread, so every read and write of the list takes
            // the same lock.
            repo.RunDataReceive((record, raw) => { lock (received) received.Add((record, raw)); });
            // Delivery is asynchronous, so one record is added every half second, for at most 20
            // tries, until the first one arrives.
            for (int i = 0; i < 20 && Count() == 0; i++)
            {
                repo.Add(new Record { Name = "live", Level = i });
                Thread.Sleep(500);
            }
            repo.StopDataReceive();

            var (first, firstRaw) = received[0];
            Assert.Equal("live", first.Name);
            // The raw document comes with the typed record, and its _id is stored as a string.
            Assert.Equal(first._id, firstRaw["_id"].AsString);
            Assert.Equal(first.Level, firstRaw["Level"].AsInt32);

            // The wait lets deliveries already in flight land before the count is taken.
            Thread.Sleep(1500);
            int delivered = Count();
            repo.Add(new Record { Name = "after" });
            Thread.Sleep(1500);
            // After StopDataReceive a new insert does not raise the count.
            Assert.Equal(delivered, Count());
        }

        [Fact]
        public void ConnectionLoss_RaisesEventCommError()
        {
            var server = Start("127.0.0.1");
            // A private server, so stopping it cannot disturb the shared one the other tests use.
            var repo = MongoFactory.Connect<Record>("127.0.0.1", (uint)server.Port, "typed18", "records");
            string message = null;
            repo.EventCommError += (sender, msg) => message = msg;
            // No failure has happened yet, so the flag starts clear.
            Assert.False(repo.IsCommError);

            server.Stop();
            // With the server gone the query answers null, sets IsCommError and raises
            // EventCommError with a message.
            Assert.Null(repo.GetAll());
            Assert.True(repo.IsCommError);
            Assert.NotNull(message);
        }
    }
}
