/*
 * Checks the untyped IMongoRepo, which hands back BsonDocuments, over collections written through
 * the typed Record repository. Each test first creates or seeds data through a typed connection,
 * then opens a raw repository on the same database and collection to read TTLs, run the query
 * overloads, delete by ObjectId, read the time range and fetch GridFS data. Expected results use
 * the seeded a, b, c with levels 1, 2, 3 at T0, T0 + 1 h and T0 + 2 h.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Threading.Tasks;
using Xunit;
using static DataHub.Tests.Stub;

namespace DataHub.Tests
{
    public class RawRepoTests
    {
        [Fact]
        public void SetTTL_ChangesExpiryAndExpiredDocumentsDisappear()
        {
            var typed = Connect("raw19", useLargeData: false);
            // "old" is stamped at T0, a day back; "new" gets its TimeStamp during Add, so it is
            // current.
            typed.Add(Rec("old", 1, 0));
            typed.Add(new Record { Name = "new" });
            var raw = RawConnect("raw19", useLargeData: false);
            Assert.Equal(2592000, raw.GetTTL());
            // Cutting the expiry to 3600 s leaves "old" about a day past it, so only "new"
            // remains.
            Assert.True(raw.SetTTL(3600));
            Assert.Equal(3600, raw.GetTTL());
            Assert.Equal("new", Names(raw.GetAll()));
        }

        [Fact]
        public async Task Queries_ReturnMatchingDocuments()
        {
            Seeded("raw20");
            var raw = RawConnect("raw20");
            var levelAboveOne = Builders<BsonDocument>.Filter.Gt("Level", 1);
            var byLevel = Builders<BsonDocument>.Sort.Ascending("Level");
            Assert.Equal("c,b,a", Names(raw.GetAll()));
            // Limit 2 with ascending order yields the two oldest, a then b.
            Assert.Equal("a,b", Names(raw.GetAll(2, false)));
            Assert.Equal("b", Names(raw.GetByCol("Name", "b")));
            // The lower bound is inclusive and the upper exclusive: levels 1 and 2 match, level 3
            // does not, newest first.
            Assert.Equal("b,a", Names(raw.GetByColRange("Level", 1, 3)));
            Assert.Equal("c,b", Names(raw.GetByFilter(levelAboveOne)));
            // A given sort replaces the default newest-first order, so ascending Level gives b
            // before c.
            Assert.Equal("b,c", Names(raw.GetByFilter(levelAboveOne, byLevel)));
            Assert.Equal("a,b", Names(await raw.GetAllAsync(2, false)));
            Assert.Equal("b", Names(await raw.GetByColAsync("Name", "b")));
            Assert.Equal("a,b", Names(await raw.GetByColRangeAsync("Level", 1, 3, false)));
            Assert.Equal("b,c", Names(await raw.GetByFilterAsync(levelAboveOne, byLevel)));
        }

        [Fact]
        public async Task DeleteItem_RemovesByObjectId()
        {
            var typed = Connect("raw21");
            string first = typed.PushLargeData(new byte[] { 1 });
            string second = typed.PushLargeData(new byte[] { 2 });
            // fs.files documents have ObjectId keys, which DeleteItem parses from the id strings
            // the push returned.
            var files = RawConnect("raw21", "fs.files");
            Assert.True(files.DeleteItem(first));
            Assert.True(await files.DeleteItemAsync(second));
            // A second delete of the same id finds nothing and answers false.
            Assert.False(files.DeleteItem(first));
            Assert.Empty(files.GetAll());
        }

        [Fact]
        public async Task DeleteItem_MalformedId_LogsAndAnswersFalse()
        {
            Seeded("raw21b");
            var raw = RawConnect("raw21b");
            var logs = new List<string>();
            MongoFactory.RegisterLogCB(logs.Add);
            // An id that does not parse as an ObjectId makes both variants log the id once and
            // answer false.
            Assert.False(raw.DeleteItem("not-an-id"));
            Assert.False(await raw.DeleteItemAsync("not-an-id"));
            Assert.Equal(2, logs.Count(m => m.Contains("not-an-id")));
            // All three seeded documents survive the failed deletes.
            Assert.Equal(3, raw.GetAll().Count());
        }

        [Fact]
        public void GetTimeRange_ReturnsFirstAndLastTimeStamp()
        {
            Seeded("raw22");
            // The raw repository gives both ends in local time, while the typed repository in
            // TypedRepoTests compares them against UTC.
            Assert.Equal((T0.ToLocalTime(), T0.AddHours(2).ToLocalTime()), RawConnect("raw22").GetTimeRange());
        }

        [Fact]
        public async Task LargeData_ReadsWhatTheTypedRepositoryPushed()
        {
            var typed = Connect("raw23");
            var obj = new Dictionary<string, int> { ["k"] = 5 };
            var bytes = new byte[] { 1, 2, 3 };
            string objectId = typed.PushLargeObject(obj);
            string dataId = typed.PushLargeData(bytes);
            var raw = RawConnect("raw23");

            // Data pushed by the typed repository is readable through every raw getter, sync and
            // async.
            Assert.Equal(obj, raw.GetLargeObject<Dictionary<string, int>>(objectId));
            Assert.Equal(obj, await raw.GetLargeObjectAsync<Dictionary<string, int>>(objectId));
            Assert.Equal(bytes, raw.GetLargeData(dataId));
            Assert.Equal(bytes, await raw.GetLargeDataAsync(dataId));
            var stream = new MemoryStream();
            // GetLargeFile copies the stored bytes into the caller's stream and answers true.
            Assert.True(raw.GetLargeFile(dataId, stream));
            Assert.Equal(bytes, stream.ToArray());
            stream = new MemoryStream();
            Assert.True(await raw.GetLargeFileAsync(dataId, stream));
            Assert.Equal(bytes, stream.ToArray());
        }
    }
}
