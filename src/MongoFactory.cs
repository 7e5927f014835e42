using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DataHub
{
    /// <summary>
    /// Passes messages to a single callback; while no callback is registered, Log does nothing and
    /// the message is dropped.
    /// </summary>
    internal static class Logger
    {
        internal static Action<string> LogCb;
        internal static void Log(string msg)
        {
           LogCb?.Invoke(msg);
        }
    }

    /// <summary>
    /// Plain holder with no behavior; default! only silences nullable warnings, so each property
    /// stays null until it is assigned.
    /// </summary>
    public class ConnInfo
    {
        public string ConnStr { get; set; } = default!;        // 完整的 MongoDB 連線字串
        public string DbName { get; set; } = default!;         // 資料庫名稱
        public string Collection { get; set; } = default!;     // 集合名稱    
    }

    public static class MongoFactory
    {
        /// <summary>
        /// Keyed by the string from ConnectionString, so one client is shared by every database and
        /// repository on the same host and port.
        /// </summary>
        internal static Dictionary<string, IMongoClient> _client = new Dictionary<string, IMongoClient>();
        /// <summary>
        /// Keyed by connStr + "::" + dbName, the same form DBNameString builds, which is how the
        /// statistics methods find a handle.
        /// </summary>
        internal static Dictionary<string, IMongoDatabase> _database = new Dictionary<string, IMongoDatabase>();
        /// <summary>
        /// Rises only when a new database key is added, not on every Connect call. Example: two
        /// Connect calls for db A and one for db B on the same host leave the count at 2.
        /// </summary>
        internal static Dictionary<string, int> _dbUse = new Dictionary<string, int>();
        internal static Dictionary<string, int> _collectionUse = new Dictionary<string, int>();

        /// <summary>
        /// Replaces any earlier callback rather than adding to it; passing null turns logging off
        /// again.
        /// </summary>
        public static void RegisterLogCB(Action<string> logCallback) => Logger.LogCb = logCallback;
        /// <summary>
        /// 使用泛型類別，強制規定類別who mush be a Item of the MongoRepo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="dbName"></param>
        /// <param name="collectionName"></param>
        /// <returns></returns>
        public static IMongoRepo<T>? Connect<T>(string address, uint port, string dbName, string collectionName, bool useLargeData = false)
            where T : IMongoItemEntity
        {
            // Returns a repository only when its Init succeeds; an Init that returns false, or any
            // exception, yields null, with the exception message sent to the log callback. A
            // client or database handle cached before the failure stays in the dictionaries.
            try
            {
                string connStr = ConnectionString(address, port);
                // A key that is present but holds null counts as missing and gets a fresh client.
                if (!_client.TryGetValue(connStr, out var cli) || cli == null)
                {
                    MongoClientSettings settings = MongoClientSettings.FromConnectionString(connStr);
                    // The five-second timeouts apply only when this overload creates the client; a
                    // client already cached by another overload for the same host and port keeps
                    // the settings it was built with.
                    settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                    settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                    _client[connStr] = new MongoClient(settings);
                }
                var dbStr = connStr + "::" + dbName;
                if (!_database.ContainsKey(dbStr))
                {
                    _database[dbStr] = _client[connStr].GetDatabase(dbName);

                    if (!_dbUse.ContainsKey(connStr))
                    {
                        _dbUse[connStr] = 0;
                    }
                    _dbUse[connStr]++;
                }

                bool isLocalhost = IsLocalhost(address);
                var repo = new MongoRepo<T>(connStr, dbStr, collectionName, useLargeData, isLocalhost);

                if (repo.Init())
                {
                    // Only a GetTTL result of -1 is replaced with 2592000 seconds; any other value
                    // read back is left as it is.
                    if (repo.GetTTL() == -1)
                        repo.SetTTL(2592000);   //30 days = 2592000秒
                    return repo;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same steps as the generic overload, but the client is built straight from the connection
        /// string with the driver's default timeouts, and the repository is the non-generic
        /// MongoRepo.
        /// </summary>
        public static IMongoRepo? Connect(string address, uint port, string dbName, string collectionName, bool useLargeData = false)
        {
            try
            {
                string connStr = ConnectionString(address, port);
                if (!_client.TryGetValue(connStr, out var cli) || cli == null)
                {
                    _client[connStr] = new MongoClient(connStr);
                }
                var dbStr = connStr + "::" + dbName;
                if (!_database.ContainsKey(dbStr))
                {
                    _database[dbStr] = _client[connStr].GetDatabase(dbName);

                    if (!_dbUse.ContainsKey(connStr))
                    {
                        _dbUse[connStr] = 0;
                    }
                    _dbUse[connStr]++;
                }

                bool isLocalhost = IsLocalhost(address);
                var repo = new MongoRepo(connStr, dbStr, collectionName, useLargeData, isLocalhost);

                if (repo.Init())
                {
                    if (repo.GetTTL() == -1)
                        repo.SetTTL(2592000);   //30 days = 2592000秒
                    return repo;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            return null;
        }
        /// <summary>
        /// 只建立 Database 到 Client
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static bool Connect(string address, uint port, string dbName)
        {
            // Opens or reuses the client and database handle without making a repository. The
            // returned true only means the key is now in _database; the driver connects lazily, so
            // it does not show that the server can be reached.
            try
            {
                string connStr = ConnectionString(address, port);
                if (!_client.TryGetValue(connStr, out var cli) || cli == null)
                {
                    _client[connStr] = new MongoClient(connStr);
                }
                var dbStr = connStr + "::" + dbName;
                if (!_database.ContainsKey(dbStr))
                {
                    _database[dbStr] = _client[connStr].GetDatabase(dbName);

                    if (!_dbUse.ContainsKey(connStr))
                    {
                        _dbUse[connStr] = 0;
                    }
                    _dbUse[connStr]++;
                }

                return _database.ContainsKey(dbStr);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// No credentials or options are included, so every cached client connects without
        /// authentication. An IPv6 address such as ::1 is put in brackets, as the format needs.
        /// </summary>
        public static string ConnectionString(string address, uint port)
        {
            if (address.Contains(':') && !address.StartsWith("["))
                address = $"[{address}]";
            return $"mongodb://{address}:{port}";
        }

        /// <summary>
        /// Yields the same key the Connect methods store in _database, so callers can find a cached
        /// handle without reopening it.
        /// </summary>
        public static string DBNameString(string address, uint port, string dbName)
        {
            return MongoFactory.ConnectionString(address, port) + "::" + dbName;
        }

        public static string DBNameString(string connStr, string dbName)
        {
            return connStr + "::" + dbName;
        }

        /// <summary>
        /// Exact string matches only, so other loopback forms or other letter case of the host name
        /// count as remote.
        /// </summary>
        private static bool IsLocalhost(string ipAddress)
        {
            // Check for IPv4 localhost
            return ipAddress == "127.0.0.1" ||
                   // Check for IPv6 localhost
                   ipAddress == "::1" ||
                   // Check for hostname localhost
                   ipAddress == "localhost";
        }

        /// <summary>
        /// The argument is looked up directly in _database, so it must be the full connStr::dbName
        /// key from DBNameString; a bare database name throws KeyNotFoundException, which is logged
        /// and returned as -1.
        /// </summary>
        public static async Task<int> CleanupOrphanChunks(string dbName)
        {
            try
            {
                // Every chunk document is loaded into memory at once, then one existence query per
                // chunk runs against fs.files.
                int numOfDel = 0;
                IMongoDatabase db = _database[dbName];
                // Reference the fs.files and fs.chunks collections
                var filesCollection = db.GetCollection<BsonDocument>("fs.files");
                var chunksCollection = db.GetCollection<BsonDocument>("fs.chunks");

                // Get all chunks
                var chunks = await chunksCollection.Find(new BsonDocument()).ToListAsync();

                // Iterate over each chunk to check if its corresponding file exists
                foreach (var chunk in chunks)
                {
                    // AsObjectId throws when files_id is not an ObjectId; the call then returns
                    // -1, though chunks deleted before that point stay deleted.
                    var fileId = chunk["files_id"].AsObjectId;
                    var fileExists = await filesCollection.Find(Builders<BsonDocument>.Filter.Eq("_id", fileId)).AnyAsync();

                    // If the file doesn't exist, delete the chunk
                    if (!fileExists)
                    {
                        await chunksCollection.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", chunk["_id"]));
                        // Written to the console, not passed to the log callback.
                        Console.WriteLine($"Deleted orphan chunk with ID: {chunk["_id"]}");
                        numOfDel++;
                    }
                }
                return numOfDel;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            return -1;
        }

        public static IList<CollectionInfo> GetCollectionsInfo(string address, uint port, string dbName)
        {
            List<CollectionInfo> collInfoList = new List<CollectionInfo>();
    
            var dbStr = MongoFactory.DBNameString(address, port, dbName);
            // The one-second token is passed only to ListCollections; the ToList that follows
            // reads the cursor without it. Exceptions here are not caught and reach the caller.
            var cts = new CancellationTokenSource(1000); // 1000毫秒
            using (var cursor = _database[dbStr].ListCollections(cancellationToken: cts.Token))
            {
                var collections = cursor.ToList();

                foreach (var collection in collections)
                {
                    // collStats fails on a view, which holds no data of its own, so views are left
                    // out.
                    if (collection.GetValue("type", "collection") == "view")
                        continue;
                    var collectionName = collection["name"].AsString;
                    // Each collection costs a document count, a collStats command and a sorted
                    // query, all run one after another.
                    var collInfo = GetCollectionInfo(address, port, dbName, collectionName);
                    collInfoList.Add(collInfo);
                }
            }

            return collInfoList;
        }

        public static CollectionInfo GetCollectionInfo(string address, uint port, string dbName, string collectionName)
        {
            var dbStr = MongoFactory.DBNameString(address, port, dbName);
            var collection = _database[dbStr].GetCollection<BsonDocument>(collectionName);
            // An empty filter counts every document in the collection.
            var documentCount = collection.CountDocuments(new BsonDocument());
            var command = new BsonDocument { { "collStats", collectionName } };
            var collstats = _database[dbStr].RunCommand<BsonDocument>(command);
            var bsonSize = collstats["size"].ToInt64();
            var storageSize = collstats["storageSize"].ToInt64();
            // Read but not stored; a server that sends no freeStorageSize reads as 0.
            var freeStorageSize = collstats.GetValue("freeStorageSize", 0).ToInt64();
            var lastDocBsonDoc = GetLast(dbStr, collectionName);
            // Example: a storageSize of 5242880 bytes gives StorageSizeInMB 5.0.
            CollectionInfo info = new CollectionInfo
            {
                Name = collectionName,
                DocumentCount = documentCount,
                StorageSizeInMB = storageSize / 1024.0 / 1024.0
            };
            // GetLast returns null for an empty collection or on error, and can return a document
            // without TimeStamp, so LastTimeStamp stays unset in those cases; ToNullableLocalTime
            // turns the BSON date into local time.
            if (lastDocBsonDoc != null && lastDocBsonDoc.Contains("TimeStamp"))
            {
                info.LastTimeStamp = lastDocBsonDoc["TimeStamp"].ToNullableLocalTime();
            }

            return info;
        }
        /// <summary>
        /// Return In/OutBytes
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static (double InBytes, double OutBytes) GetTotalTraffic(string address, uint port, string dbName)
        {
            // serverStatus reports counters for the whole server since it started, not for this
            // database; dbName only picks which cached handle sends the command. The Int64 values
            // widen to double in the tuple.
            var dbStr = MongoFactory.DBNameString(address, port, dbName);
            var db = _database[dbStr];
            var command = new BsonDocument { { "serverStatus", 1 } };
            var serverStatus = db.RunCommand<BsonDocument>(command);

            // 提取網絡統計數據資料案
            var networkStats = serverStatus["network"].AsBsonDocument;
            var inBytes = networkStats["bytesIn"].ToInt64();
            var outBytes = networkStats["bytesOut"].ToInt64();
            return (inBytes, outBytes);
        }

        private static BsonDocument? GetLast(string dbStr, string collectionName)
        {
            try
            {
                var collection = _database[dbStr].GetCollection<BsonDocument>(collectionName);
                // Documents lacking TimeStamp sort below those that have it in descending order,
                // so the first result carries the latest TimeStamp whenever any document has one.
                var sort = Builders<BsonDocument>.Sort.Descending("TimeStamp");
                return collection.Find(new BsonDocument())
                                 .Sort(sort)
                                 .Limit(1)
                                 .FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Any error, including a missing _database key, is logged and becomes null.
                Logger.Log(ex.Message);
            }
            return null;
        }
    }
}
