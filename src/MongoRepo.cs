/*
 * Wraps one MongoDB collection of untyped BsonDocument records, whose database and collection
 * names are fixed at construction. Init pings the server with a fresh client. Only after the ping
 * succeeds does it take the collection handle from MongoFactory's shared database map and
 * increment that factory's per-database use count, so every other member depends on a prior
 * successful Init. Queries sort by the TimeStamp element, newest first unless asked otherwise, and
 * a TTL index named TTL expires records by that element. Most failures are logged through Logger
 * and returned as false, -1 or null, while the inserts and GetTimeRange let exceptions reach the
 * caller.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DataHub
{
    /// <summary>
    /// MongoDB Repo
    /// </summary>
    internal class MongoRepo : IMongoRepo
    {
        #region PROPERTY

        /// <summary>
        /// Assigned only by a successful Init; until then every query, write and TTL call reaches a
        /// null handle.
        /// </summary>
        private IMongoCollection<BsonDocument> _collection; // local collection

        private string _connStr; // connection string
        private string _dbStr;  // database string
        /// <summary>
        /// Built once in the constructor from the same three strings, so it matches _connStr,
        /// _dbStr and _collectionName.
        /// </summary>
        public ConnInfo ConnInfo { get; }
        public string DBStr => _dbStr;
        /// <summary>
        /// Set by Init to the result of the ping; false also means _collection was never assigned.
        /// </summary>
        internal bool IsDbRun { get; set; }

        /// <summary>
        /// Index name shared by the record collection and fs.files; GetTTL and SetTTL find and drop
        /// the index by this name, not by its key.
        /// </summary>
        private string _ttlName = "TTL";
        private bool _disposed = false;
        /// <summary>
        /// When false, the GridFS reads return null or false without contacting the server, and
        /// SetTTL leaves fs.files alone.
        /// </summary>
        private bool _useGridFs;

        private string _collectionName;
        private bool _isLocal;

        /// <summary>
        /// Chained by the internal constructor and does no work of its own.
        /// </summary>
        private MongoRepo()
        {
        }

        #endregion PROPERTY

        #region CONSTRUCTOR

        /// <summary>
        /// Only stores the settings and makes no connection, so callers must run Init before any
        /// other member.
        /// </summary>
        internal MongoRepo(string connStr, string dbStr, string collectionName, bool useLargeData, bool isLocal) : this()
        {
            _useGridFs = useLargeData;
            _connStr = connStr;
            _dbStr = dbStr;
            _collectionName = collectionName;
            _isLocal = isLocal;
            ConnInfo = new ConnInfo { ConnStr = connStr, DbName = dbStr, Collection = collectionName };
        }

        /// <summary>
        /// Builds a throwaway client on each call and reports reachability through a ping on the
        /// admin database. A malformed connection string throws in MongoUrl and, like an
        /// unreachable server, is caught and yields false after the reason is printed to the
        /// console.
        /// </summary>
        public static bool IsMongoDBRunning(string connectionString)
        {
            try
            {
                // MongoClient 생성
                var settings = MongoClientSettings.FromUrl(new MongoUrl(connectionString));
                settings.ConnectTimeout = TimeSpan.FromMilliseconds(5000); // 5초 타임아웃 설정
                settings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(5000); // 5초 타임아웃 설정

                var client = new MongoClient(settings);
                // admin 데이터베이스 가져오기
                var database = client.GetDatabase("admin");
                // 연결 확인을 위한 간단한 Ping 명령
                var pingCommand = new BsonDocument { { "ping", 1 } };
                // The client connects lazily, so this command is the step that actually selects a
                // server; with nothing reachable it throws a timeout after about five seconds.
                database.RunCommand<BsonDocument>(pingCommand);

                Console.WriteLine("MongoDB is running.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"MongoDB is not running. Error: {ex.Message}");
                return false;
            }
        }

        internal bool Init()
        {
            // A failed ping returns before the shared map is read, so an unreachable server leaves
            // _collection null and the use count unchanged.
            IsDbRun = IsMongoDBRunning(_connStr);
            if (IsDbRun == false)
                return false;

            // The database handle comes from MongoFactory's map keyed by database name, not from
            // the client built for the ping.
            _collection = MongoFactory._database[_dbStr].GetCollection<BsonDocument>(_collectionName);

            // Counts one use per successful Init on this database; the first Init stores 0 and the
            // increment below makes it 1.
            if (!MongoFactory._collectionUse.ContainsKey(_dbStr))
                MongoFactory._collectionUse[_dbStr] = 0;

            MongoFactory._collectionUse[_dbStr]++;
            return true;
        }

        #endregion CONSTRUCTOR

        #region MAIN

        /// <summary>
        /// CHECK TTL
        /// </summary>
        /// <returns></returns>
        public int GetTTL()
        {
            try
            {
                // Lists every index of the collection and picks the one named TTL; its
                // expireAfterSeconds is the expiry in seconds, for example 3600 for one hour.
                var idx = _collection.Indexes.List().ToList().Find(i => i["name"] == _ttlName);
                if (idx != null && idx.Contains("expireAfterSeconds"))
                    return idx["expireAfterSeconds"].ToInt32();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            // -1 covers three cases: no TTL index, an index by that name without an expiry, or a
            // failure while listing.
            return -1;

        }

        public bool SetTTL(int sec)
        {
            try
            {
                // An equal expiry returns true at once, with nothing dropped or rebuilt and GridFS
                // untouched; for example, sec 3600 against an existing 3600.
                var ttl = GetTTL();
                if (ttl == sec)
                    return true;
                // TimeStamp 필드가 존재하는지 확인
                var firstDocument = _collection.Find(new BsonDocument()).FirstOrDefault();
                // Only the first document is inspected; an empty collection always fails here, so
                // a TTL cannot be set until at least one document exists. The check comes before
                // the old index is dropped, so a failing check leaves that index in place.
                if (firstDocument == null || !firstDocument.Contains("TimeStamp"))
                {
                    throw new Exception("TimeStamp 필드가 존재하지 않습니다.");
                }
                // The server rejects creating an index under an existing name with different
                // options, so the old TTL index has to be removed before the new one is built.
                if (ttl != -1)
                {
                    _collection.Indexes.DropOne(_ttlName);
                }

                // TTL 인덱스 생성
                var indexKeys = Builders<BsonDocument>.IndexKeys.Ascending("TimeStamp");
                // The server deletes a record once its TimeStamp date plus sec has passed; records
                // whose TimeStamp is not a BSON date are never expired by this index.
                var indexOptions = new CreateIndexOptions { Name = _ttlName, ExpireAfter = TimeSpan.FromSeconds(sec) };
                var indexModel = new CreateIndexModel<BsonDocument>(indexKeys, indexOptions);

                _collection.Indexes.CreateOne(indexModel);

                // GridFS file metadata is expired by uploadDate with the same options, so a TTL
                // index named like _ttlName is created there too, replacing an existing one.
                if(_useGridFs)
                {
                    var filesCollection = MongoFactory._database[_dbStr].GetCollection<BsonDocument>("fs.files");
                    if (filesCollection.Indexes.List().ToList().Exists(i => i["name"] == _ttlName))
                        filesCollection.Indexes.DropOne(_ttlName);
                    var gridFsIndexModel = new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("uploadDate"), indexOptions);
                    filesCollection.Indexes.CreateOne(gridFsIndexModel);
                }

                return true;

            }
            catch (Exception e)
            {
                // Any failure, including the TimeStamp check above, is logged here and reported as
                // false.
                Logger.Log(e.Message);
            }
            return false;
        }

        #endregion MAIN


        private string GenId() => ObjectId.GenerateNewId().ToString();

        /// <summary>
        /// Runs two single-document queries on TimeStamp, one per direction. The stored UTC dates
        /// are converted to the machine's local time. No exception is caught, so a connection
        /// failure reaches the caller.
        /// </summary>
        public (DateTime First, DateTime Last) GetTimeRange()
        {
            // 최초 데이터 (가장 오래된 데이터)
            var firstRecord = _collection.Find(new BsonDocument()).Sort(Builders<BsonDocument>.Sort.Ascending("TimeStamp")).Limit(1).FirstOrDefault();

            // 최근 데이터 (가장 최신 데이터)
            var lastRecord = _collection.Find(new BsonDocument()).Sort(Builders<BsonDocument>.Sort.Descending("TimeStamp")).Limit(1).FirstOrDefault();

            return (firstRecord == null ? default(DateTime) : firstRecord["TimeStamp"].ToLocalTime(),   // 존재하지 않으면 기본값 반환
                lastRecord == null ? default(DateTime) : lastRecord["TimeStamp"].ToLocalTime());  // 존재하지 않으면 기본값 반환
        }

        #region CRUD

        #region Insert

        /// <summary>
        /// INSERT DATA
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Add(BsonDocument entity)
        {
            // The driver adds a generated ObjectId _id to the document when it has none, and the
            // next line reads that value back. Nothing is caught here, so a duplicate _id or a
            // lost connection reaches the caller.
            _collection.InsertOne(entity);
            // ToString gives the ObjectId's hex string when the driver generated the _id, and a
            // string _id as it is.
            return entity["_id"].ToString();
        }

        public async Task<string> AddAsync(BsonDocument entity)
        {
            // Same as Add; the _id is read only after the awaited insert has filled it in.
            await _collection.InsertOneAsync(entity);
            return entity["_id"].ToString();
        }

        /// <summary>
        /// The sequence is enumerated twice, once by the insert and once by the Select, so it must
        /// yield the same document instances both times, as a list or array does. A lazily built
        /// sequence would hand fresh documents without _id to the Select.
        /// </summary>
        public IList<string> AddMany(IEnumerable<BsonDocument> entities)
        {
            // The insert is ordered by default: on a failure, the documents before the failing one
            // stay inserted, and the exception reaches the caller without any ids.
            _collection.InsertMany(entities);
            return entities.Select(e => e["_id"].ToString()).ToList();
        }

        public async Task<IList<string>> AddManyAsync(IEnumerable<BsonDocument> entities)
        {
            await _collection.InsertManyAsync(entities);
            return entities.Select(e => e["_id"].ToString()).ToList();
        }
        #endregion Insert

        #region Delete

        public bool DeleteItem(string id)
        {
            try
            {
                // Only ObjectId keys match. ObjectId.Parse throws for anything that is not 24 hex
                // digits, which is logged and gives false, and a string _id with the same text is
                // not found.
                var filter = Builders<BsonDocument>.Filter.Eq("_id", ObjectId.Parse(id));
                // Also false when no document has that id.
                return _collection.DeleteOne(filter).DeletedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        public async Task<bool> DeleteItemAsync(string id)
        {
            try
            {
                var filter = Builders<BsonDocument>.Filter.Eq("_id", ObjectId.Parse(id));
                return (await _collection.DeleteOneAsync(filter)).DeletedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        #endregion Delete

        #region Update

        /// <summary>
        /// Sets one element, which may be a dotted path, on the document with that ObjectId.
        /// BsonValue.Create throws for types it cannot map, and that is logged and returned as
        /// false.
        /// </summary>
        public bool UpdateField<T>(string id, string col, T val)
        {
            try
            {
                var update = Builders<BsonDocument>.Update.Set(col, BsonValue.Create(val));
                // ModifiedCount is 0 when the stored value already equals val, so writing an
                // unchanged value returns false, the same as a missing document.
                return _collection.UpdateOne(Builders<BsonDocument>.Filter.Eq("_id", ObjectId.Parse(id)), update).ModifiedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Async form of UpdateField with the same matching and result rules.
        /// </summary>
        public async Task<bool> UpdateFieldAsync<T>(string id, string col, T val)
        {
            try
            {
                var update = Builders<BsonDocument>.Update.Set(col, BsonValue.Create(val));
                return (await _collection.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("_id", ObjectId.Parse(id)), update)).ModifiedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Swaps the whole stored document for entity, keyed by entity's own _id; an entity without
        /// _id throws on the lookup and gives false.
        /// </summary>
        public bool ReplaceItem(BsonDocument entity)
        {
            try
            {
                var filter = Builders<BsonDocument>.Filter.Eq("_id", entity["_id"]);
                // An identical replacement counts as no modification and returns false.
                return _collection.ReplaceOne(filter, entity).ModifiedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Async form of ReplaceItem with the same rules.
        /// </summary>
        public async Task<bool> ReplaceItemAsync(BsonDocument entity)
        {
            try
            {
                var filter = Builders<BsonDocument>.Filter.Eq("_id", entity["_id"]);
                return (await _collection.ReplaceOneAsync(filter, entity)).ModifiedCount > 0;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        #endregion Update

        #region Get
        /// <summary>
        /// A null limit sends no limit. With isDescending the newest TimeStamp comes first, so a
        /// limit of 10 yields the ten latest records.
        /// </summary>
        public IEnumerable<BsonDocument> GetAll(int? limit = null, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                return _collection.Find(new BsonDocument()).Sort(sortDef).Limit(limit).ToList();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            // null signals a failure, while a query with no hits gives an empty list, so callers
            // must tell the two apart.
            return null;
        }

        /// <summary>
        /// Async form of GetAll.
        /// </summary>
        public async Task<IEnumerable<BsonDocument>> GetAllAsync(int? limit = null, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                return await _collection.Find(new BsonDocument()).Sort(sortDef).Limit(limit).ToListAsync();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Matches documents whose col equals val after BsonValue.Create, so val must be a type the
        /// driver can map; no limit is applied.
        /// </summary>
        public IEnumerable<BsonDocument> GetByCol(string col, object val, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                var filter = Builders<BsonDocument>.Filter.Eq(col, BsonValue.Create(val));
                return _collection.Find(filter).Sort(sortDef).ToList();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        public async Task<IEnumerable<BsonDocument>> GetByColAsync(string col, object val, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                var filter = Builders<BsonDocument>.Filter.Eq(col, BsonValue.Create(val));
                return await _collection.Find(filter).Sort(sortDef).ToListAsync();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// The range is half-open: gteVal is included and ltVal is not, so 10 and 20 return values
        /// from 10 up to, but not including, 20.
        /// </summary>
        public IEnumerable<BsonDocument> GetByColRange(string col, object gteVal, object ltVal, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                var filterBuilder = Builders<BsonDocument>.Filter;
                var filter = filterBuilder.Gte(col, BsonValue.Create(gteVal))
                    & filterBuilder.Lt(col, BsonValue.Create(ltVal));
                return _collection.Find(filter).Sort(sortDef).ToList();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        public async Task<IEnumerable<BsonDocument>> GetByColRangeAsync(string col, object gteVal, object ltVal, bool isDescending = true)
        {
            try
            {
                var sortDef = GetSort(isDescending);
                var filterBuilder = Builders<BsonDocument>.Filter;
                var filter = filterBuilder.Gte(col, BsonValue.Create(gteVal))
                    & filterBuilder.Lt(col, BsonValue.Create(ltVal));
                return await _collection.Find(filter).Sort(sortDef).ToListAsync();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Takes a ready-made filter; a null sortDef falls back to newest TimeStamp first.
        /// </summary>
        public IEnumerable<BsonDocument> GetByFilter(FilterDefinition<BsonDocument> filter, SortDefinition<BsonDocument> sortDef = null)
        {
            try
            {
                sortDef = sortDef ?? GetSort(true);
                return _collection.Find(filter).Sort(sortDef).ToList();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        public async Task<IEnumerable<BsonDocument>> GetByFilterAsync(FilterDefinition<BsonDocument> filter, SortDefinition<BsonDocument> sortDef = null)
        {
            try
            {
                sortDef = sortDef ?? GetSort(true);
                return await _collection.Find(filter).Sort(sortDef).ToListAsync();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        #endregion Get

        #region BigData

        public string PushLargeObject(object source, string filename = "")
        {
            return "FileID";
        }

        public async Task<string> PushLargeObjectAsync(object source, string filename = "")
        {
            return await Task.FromResult("FileID");
        }

        public string PushLargeData(byte[] source, string filename = "")
        {
            return "FileID";
        }

        public async Task<string> PushLargeDataAsync(byte[] source, string filename = "")
        {
            return await Task.FromResult("FileID");
        }

        public string PushLargeFile(string filename)
        {
            return "FileID";
        }

        public async Task<string> PushLargeFileAsync(string filename)
        {
            return await Task.FromResult("FileID");
        }

        public T GetLargeObject<T>(string id)
        {
            // Passes the GridFS download straight to JSON decoding; a null download comes back as
            // default(T).
            return ByteArrayToObject<T>(GetLargeData(id));
        }

        public async Task<T> GetLargeObjectAsync<T>(string id)
        {
            return ByteArrayToObject<T>(await GetLargeDataAsync(id));
        }

        public byte[] GetLargeData(string id)
        {
            // With GridFS off, the method returns null before any bucket is built.
            if (!_useGridFs)
                return null;
            try
            {
                // Uses the default bucket of the shared database. An id that is not a valid
                // ObjectId throws in the constructor below and, like a missing file, is logged and
                // gives null.
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                return bucket.DownloadAsBytes(new ObjectId(id));
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        public async Task<byte[]> GetLargeDataAsync(string id)
        {
            if (!_useGridFs)
                return null;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                return await bucket.DownloadAsBytesAsync(new ObjectId(id));
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Writes the file into the caller's stream from its current position. The stream is
        /// neither rewound nor disposed here, and true means the download returned without an
        /// exception.
        /// </summary>
        public bool GetLargeFile(string id, Stream stream)
        {
            if (!_useGridFs)
                return false;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                bucket.DownloadToStream(new ObjectId(id), stream);
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        public async Task<bool> GetLargeFileAsync(string id, Stream stream)
        {
            if (!_useGridFs)
                return false;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                await bucket.DownloadToStreamAsync(new ObjectId(id), stream);
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        #endregion BigData

        #region Util

        /// <summary>
        /// Objects are stored as UTF-8 JSON, as the typed repository pushes them.
        /// </summary>
        private T ByteArrayToObject<T>(byte[] byteArray)
        {
            // A null input skips decoding; invalid JSON, or JSON whose shape does not fit T, is
            // logged and gives default(T).
            if (byteArray == null)
                return default;
            try
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(byteArray));
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return default;
        }

        /// <summary>
        /// Every read in this class orders by the TimeStamp element; in ascending order, documents
        /// without it sort before the others.
        /// </summary>
        private SortDefinition<BsonDocument> GetSort(bool isDescending)
        {
            if (isDescending)
                return Builders<BsonDocument>.Sort.Descending("TimeStamp");
            else
                return Builders<BsonDocument>.Sort.Ascending("TimeStamp");
        }
        #endregion Util
        #endregion CRUD

        #region Dispose

        public void Dispose()
        {

        }
        #endregion Dispose
    }

    /// <summary>
    /// Plain settable holder of per-collection figures that neither repository here reads or fills;
    /// LastTimeStamp is nullable, so a collection without records can leave it empty.
    /// </summary>
    public class CollectionInfo
    {
        public string Name { get; set; }
        public long DocumentCount { get; set; }
        public double StorageSizeInMB { get; set; }
        public DateTime? LastTimeStamp { get; set; }  // 저장 시간 범위 (최신 데이터 기준)
    }
}
