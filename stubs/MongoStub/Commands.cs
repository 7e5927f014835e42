// A stand-in for a MongoDB server: the commands it answers, over in-memory databases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MongoDB.Bson;

namespace MongoStub
{
    public partial class MongoStubServer
    {
        class Collection
        {
            public List<BsonDocument> Docs = new List<BsonDocument>();
            public List<BsonDocument> Indexes = new List<BsonDocument>
            {
                new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } }
            };
        }

        class ChangeStream
        {
            public string Db, Coll;
            public List<BsonDocument> Stages;
            public List<BsonDocument> Events = new List<BsonDocument>();
        }

        class CommandError : Exception
        {
            public int Code;
            public string CodeName;
            public CommandError(int code, string codeName, string message) : base(message)
            {
                Code = code;
                CodeName = codeName;
            }
        }

        readonly object _lock = new object();
        readonly Dictionary<string, Dictionary<string, Collection>> _dbs = new Dictionary<string, Dictionary<string, Collection>>();
        readonly Dictionary<long, ChangeStream> _streams = new Dictionary<long, ChangeStream>();
        long _cursorSeq, _eventSeq;

        /// <summary>
        /// Runs one command and answers its reply as BSON, serialized under the lock so that no
        /// other command changes a stored document while it is written out.
        /// </summary>
        byte[] Execute(BsonDocument command, string db)
        {
            lock (_lock)
            {
                try
                {
                    // Expired documents are swept at the start of every command in this stub; a
                    // real server's TTL monitor runs in the background about once a minute, so
                    // there an expired document can stay visible for a while.
                    ExpireDocuments();
                    return Run(command, db).ToBson();
                }
                catch (CommandError e)
                {
                    return Error(e.Code, e.CodeName, e.Message).ToBson();
                }
                catch (Exception e) when (e is KeyNotFoundException || e is InvalidCastException)
                {
                    return Error(9, "FailedToParse", e.Message).ToBson();
                }
            }
        }

        BsonDocument Run(BsonDocument command, string db)
        {
            string name = command.GetElement(0).Name;
            string collName = command[0].IsString ? command[0].AsString : null;
            string ns = $"{db}.{collName}";
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "ok", 1.0 }
                    };
                case "ping":
                case "endSessions":
                    return Ok();
                case "buildInfo":
                    // The version is fixed at 6.0.0 in this stub, whereas a real server reports
                    // its own build.
                    return new BsonDocument { { "version", "6.0.0" }, { "ok", 1.0 } };
                case "serverStatus":
                    return new BsonDocument
                    {
                        { "network", new BsonDocument
                            {
                                { "bytesIn", Interlocked.Read(ref _bytesIn) },
                                { "bytesOut", Interlocked.Read(ref _bytesOut) },
                                { "numRequests", Interlocked.Read(ref _numRequests) }
                            } },
                        { "ok", 1.0 }
                    };
                case "insert":
                {
                    var coll = GetCollection(db, collName, true);
                    var documents = command["documents"].AsBsonArray;
                    foreach (BsonDocument doc in documents)
                    {
                        if (!doc.Contains("_id"))
                            doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        // No unique check on _id: a second insert with the same _id is stored as
                        // well, where a real server fails it with a duplicate key error.
                        coll.Docs.Add(doc);
                        Notify(db, collName, doc);
                    }
                    return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
                }
                case "find":
                {
                    var found = Sort(Query(GetCollection(db, collName), command.GetValue("filter", new BsonDocument()).AsBsonDocument),
                        command.GetValue("sort", new BsonDocument()).AsBsonDocument).Skip(command.GetValue("skip", 0).ToInt32());
                    long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
                    // Every match goes into the first batch with cursor id 0, so batchSize is
                    // ignored; a real server by default returns at most 101 documents in the first
                    // batch and keeps a cursor open for the rest.
                    return CursorReply(ns, "firstBatch", limit > 0 ? found.Take((int)limit) : found);
                }
                case "update":
                {
                    int n = 0, modified = 0;
                    foreach (BsonDocument update in command["updates"].AsBsonArray)
                    {
                        var matched = Query(GetCollection(db, collName), update["q"].AsBsonDocument);
                        // upsert is ignored: an update that matches nothing changes nothing and
                        // inserts no document, unlike a real server.
                        foreach (var doc in update.GetValue("multi", false).ToBoolean() ? matched.ToList() : matched.Take(1).ToList())
                        {
                            var before = doc.DeepClone();
                            ApplyUpdate(doc, update["u"].AsBsonDocument);
                            n++;
                            if (!doc.Equals(before))
                                modified++;
                        }
                    }
                    return new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1.0 } };
                }
                case "delete":
                {
                    var coll = GetCollection(db, collName);
                    int n = 0;
                    foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                    {
                        var matched = Query(coll, delete["q"].AsBsonDocument);
                        var gone = new HashSet<BsonDocument>(delete["limit"].ToInt32() == 1 ? matched.Take(1) : matched, ReferenceEqualityComparer.Instance);
                        coll?.Docs.RemoveAll(gone.Contains);
                        n += gone.Count;
                    }
                    return new BsonDocument { { "n", n }, { "ok", 1.0 } };
                }
                case "aggregate":
                {
                    var pipeline = command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument).ToList();
                    if (pipeline.Count > 0 && pipeline[0].Contains("$changeStream"))
                    {
                        // Change streams in this stub only ever see inserts, as only the insert
                        // command calls Notify; a real server also reports updates, replacements
                        // and deletes.
                        _streams[++_cursorSeq] = new ChangeStream { Db = db, Coll = collName, Stages = pipeline.Skip(1).ToList() };
                        return CursorReply(ns, "firstBatch", new BsonDocument[0], _cursorSeq, ResumeToken(_eventSeq));
                    }
                    var docs = Query(GetCollection(db, collName), new BsonDocument());
                    foreach (var stage in pipeline)
                        docs = ApplyStage(docs, stage);
                    return CursorReply(ns, "firstBatch", docs);
                }
                case "getMore":
                {
                    long id = command["getMore"].ToInt64();
                    if (!_streams.TryGetValue(id, out var stream))
                        throw new CommandError(43, "CursorNotFound", $"cursor id {id} not found");
                    var deadline = DateTime.UtcNow.AddMilliseconds(command.GetValue("maxTimeMS", 1000).ToDouble());
                    TimeSpan wait;
                    while (stream.Events.Count == 0 && _streams.ContainsKey(id) && (wait = deadline - DateTime.UtcNow) > TimeSpan.Zero)
                        Monitor.Wait(_lock, wait);
                    var batch = stream.Events.ToList();
                    stream.Events.Clear();
                    var token = batch.Count > 0 ? batch[^1]["_id"].AsBsonDocument : ResumeToken(_eventSeq);
                    return CursorReply($"{db}.{command["collection"]}", "nextBatch", batch, id, token);
                }
                case "killCursors":
                    foreach (var id in command["cursors"].AsBsonArray)
                        _streams.Remove(id.ToInt64());
                    Monitor.PulseAll(_lock);
                    return new BsonDocument { { "cursorsKilled", command["cursors"] }, { "ok", 1.0 } };
                case "listIndexes":
                    return CursorReply(ns, "firstBatch", ExistingCollection(db, collName).Indexes);
                case "createIndexes":
                {
                    var coll = GetCollection(db, collName, true);
                    int before = coll.Indexes.Count;
                    foreach (BsonDocument spec in command["indexes"].AsBsonArray)
                    {
                        var index = new BsonDocument("v", 2).AddRange(spec);
                        var existing = coll.Indexes.Find(i => i["name"] == spec["name"]);
                        if (existing == null)
                            coll.Indexes.Add(index);
                        else if (!existing.Equals(index))
                            throw new CommandError(85, "IndexOptionsConflict", $"An existing index has the same name as the requested index but different options: {spec["name"]}");
                    }
                    return new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", coll.Indexes.Count }, { "ok", 1.0 } };
                }
                case "dropIndexes":
                {
                    var coll = ExistingCollection(db, collName);
                    int before = coll.Indexes.Count;
                    var indexName = command["index"];
                    // Indexes are dropped only by name: "*" or a key pattern gives IndexNotFound
                    // in this stub, while a real server drops every index but _id_ for "*" and the
                    // matching index for a key pattern.
                    if (indexName == "_id_" || coll.Indexes.RemoveAll(i => i["name"] == indexName) == 0)
                        throw new CommandError(27, "IndexNotFound", $"index not found with name [{indexName}]");
                    return new BsonDocument { { "nIndexesWas", before }, { "ok", 1.0 } };
                }
                case "listCollections":
                {
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var infos = _dbs.GetValueOrDefault(db, new Dictionary<string, Collection>()).Keys.Select(c => new BsonDocument
                    {
                        { "name", c }, { "type", "collection" }, { "options", new BsonDocument() },
                        { "info", new BsonDocument("readOnly", false) }
                    });
                    return CursorReply($"{db}.$cmd.listCollections", "firstBatch", infos.Where(i => Matches(i, filter)));
                }
                case "collStats":
                {
                    var coll = GetCollection(db, collName) ?? new Collection();
                    // storageSize is set to the summed BSON size of the documents; a real server
                    // reports the space its storage engine allocates, which can differ from size.
                    long size = coll.Docs.Sum(d => (long)d.ToBson().Length);
                    return new BsonDocument
                    {
                        { "ns", ns }, { "count", coll.Docs.Count }, { "size", size }, { "storageSize", size },
                        { "freeStorageSize", 0 }, { "nindexes", coll.Indexes.Count }, { "ok", 1.0 }
                    };
                }
                default:
                    throw new CommandError(59, "CommandNotFound", $"no such command: '{name}'");
            }
        }

        Collection GetCollection(string db, string name, bool create = false)
        {
            if (!_dbs.TryGetValue(db, out var colls))
            {
                if (!create)
                    return null;
                _dbs[db] = colls = new Dictionary<string, Collection>();
            }
            if (!colls.TryGetValue(name, out var coll) && create)
                colls[name] = coll = new Collection();
            return coll;
        }

        Collection ExistingCollection(string db, string name) =>
            GetCollection(db, name) ?? throw new CommandError(26, "NamespaceNotFound", $"ns does not exist: {db}.{name}");

        /// <summary>
        /// The TTL monitor: removes documents whose indexed date plus expireAfterSeconds has passed.
        /// </summary>
        void ExpireDocuments()
        {
            long now = BsonUtils.ToMillisecondsSinceEpoch(DateTime.UtcNow);
            foreach (var coll in _dbs.Values.SelectMany(d => d.Values))
            {
                foreach (var index in coll.Indexes.Where(i => i.Contains("expireAfterSeconds") && i["key"].AsBsonDocument.ElementCount == 1))
                {
                    string field = index["key"].AsBsonDocument.GetElement(0).Name;
                    double expireMs = index["expireAfterSeconds"].ToDouble() * 1000;
                    coll.Docs.RemoveAll(d => Lookup(d, field) is BsonDateTime date && date.MillisecondsSinceEpoch + expireMs < now);
                }
            }
        }

        /// <summary>
        /// Queues an insert event, fields in the order the server sends them, on every change stream
        /// of the collection whose later stages let it through.
        /// </summary>
        void Notify(string db, string coll, BsonDocument doc)
        {
            var streams = _streams.Values.Where(s => s.Db == db && s.Coll == coll).ToList();
            if (streams.Count == 0)
                return;
            long seq = ++_eventSeq;
            var change = new BsonDocument
            {
                { "_id", ResumeToken(seq) },
                { "operationType", "insert" },
                { "clusterTime", new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (int)seq) },
                { "wallTime", DateTime.UtcNow },
                { "fullDocument", doc.DeepClone() },
                { "ns", new BsonDocument { { "db", db }, { "coll", coll } } },
                { "documentKey", new BsonDocument("_id", doc["_id"]) }
            };
            foreach (var stream in streams)
            {
                IEnumerable<BsonDocument> passed = new[] { change };
                foreach (var stage in stream.Stages)
                    passed = ApplyStage(passed, stage);
                if (passed.Any())
                    stream.Events.Add(change);
            }
            Monitor.PulseAll(_lock);
        }

        static BsonDocument ResumeToken(long seq) => new BsonDocument("_data", seq.ToString("X16"));

        static BsonDocument CursorReply(string ns, string batchName, IEnumerable<BsonDocument> docs, long id = 0, BsonDocument resumeToken = null)
        {
            var cursor = new BsonDocument { { batchName, new BsonArray(docs) }, { "id", id }, { "ns", ns } };
            if (resumeToken != null)
                cursor.Add("postBatchResumeToken", resumeToken);
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        static BsonDocument Ok() => new BsonDocument("ok", 1.0);

        static BsonDocument Error(int code, string codeName, string message) =>
            new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
    }
}
