/*
 * Typed repository over one MongoDB collection of T, whose string _id and nullable TimeStamp drive
 * ids, sorting, time filters and TTL expiry. Construction registers a BSON class map for T that
 * ignores unknown elements. Init then pings the server and, for a non-local repository, checks
 * that the newest stored document has exactly T's property names; only after that does it bind the
 * typed collection and increment MongoFactory's per-database use count. Writes stamp a fresh
 * ObjectId string and, when missing, the current UTC time, and the Get methods filter time ranges
 * in UTC and convert returned TimeStamps into a chosen zone. Connection exceptions go through
 * CommErrorOccur, other failures are only logged, and both end as null, false or -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using Newtonsoft.Json;

namespace DataHub
{
    /// <summary>
    /// IDisposable here only cancels the change-stream watch; the T constraint supplies the _id and
    /// TimeStamp members the code reads and writes.
    /// </summary>
    internal class MongoRepo<T> : IMongoRepo<T>, IDisposable where T : IMongoItemEntity
    {
        public string DBStr => _dbStr;

        public ConnInfo ConnInfo { get; }
        /// <summary>
        /// Typed handle, assigned only when Init passes both the ping and the schema check; every
        /// read, write and TTL call goes through it.
        /// </summary>
        IMongoCollection<T> _collection;
        string _connStr;
        string _dbStr;

        /// <summary>
        /// Set by Dispose so that repeated calls cancel only once.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Gates every GridFS push and read, which return null or false when it is off, and adds
        /// the fs.files TTL index in SetTTL.
        /// </summary>
        bool _useGridFs;
        /// <summary>
        /// Index name used on both the record collection and fs.files; lookups and drops go by this
        /// name.
        /// </summary>
        string _ttlName = "TTL";
        string _collectionName;
        /// <summary>
        /// True skips the schema comparison in Init.
        /// </summary>
        bool _isLocal;
        /// <summary>
        /// Marks a running watch: RunDataReceive refuses to start a second one while it is set, and
        /// the watch task clears it when it ends.
        /// </summary>
        bool _start = false;
        /// <summary>
        /// Created anew by each RunDataReceive; StopDataReceive and Dispose cancel it.
        /// </summary>
        CancellationTokenSource _cts;

        #region Property
        /// <summary>
        /// Set by CommErrorOccur and never cleared in this class, so once a connection failure is
        /// seen, IsCommError stays true for the life of the instance.
        /// </summary>
        bool _isCommError;
        public bool IsCommError => _isCommError;
        internal bool IsDbRun { get; set; }
        /// <summary>
        /// Raised with the exception message, after the flag is set, on whichever thread hit the
        /// connection failure.
        /// </summary>
        public event EventHandler<string> EventCommError;
        /// <summary>
        /// BsonClassMap.RegisterClassMap throws if T is already mapped, and this check lets several
        /// repositories of the same T be built. AutoMap maps T's public members, and ignoring extra
        /// elements lets documents carrying fields that T lacks still load.
        /// </summary>
        MongoRepo()
        {
            // 註冊類別映射（如果尚未註冊）
            if (!BsonClassMap.IsClassMapRegistered(typeof(T)))
            {
                BsonClassMap.RegisterClassMap<T>(classMap =>
                {
                    classMap.AutoMap();
                    classMap.SetIgnoreExtraElements(true);
                });
            }
        }
        /// <summary>
        /// Chains to the parameterless constructor so the class map exists before any collection is
        /// bound; no connection is made until Init.
        /// </summary>
        internal MongoRepo(string connStr, string dbStr, string collectionName, bool useLargeData, bool isLocal) : this()
        {
            _useGridFs = useLargeData;
            _connStr = connStr;
            _dbStr = dbStr;
            _collectionName = collectionName;
            _isLocal = isLocal;
            ConnInfo = new ConnInfo()
            {
                ConnStr = connStr,
                DbName = dbStr,
                Collection = collectionName
            };
        }

        /// <summary>
        /// Same reachability probe as the untyped repository: a new client, five-second timeouts
        /// and a ping on admin. Any exception, including one from a malformed connection string,
        /// becomes false.
        /// </summary>
        public static bool IsMongoDBRunning(string connectionString)
        {
            try
            {
                // 设置連線超時和選擇伺服器超時
                MongoClientSettings settings = MongoClientSettings.FromUrl(new MongoUrl(connectionString));
                settings.ConnectTimeout = TimeSpan.FromMilliseconds(5000);
                settings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(5000);

                // 使用 MongoClient 進行連線
                MongoClient client = new MongoClient(settings);

                // 獲取數據庫
                IMongoDatabase database = client.GetDatabase("admin");  // 使用 "admin" 或其他存在的數據庫

                // 嘗試執行簡單的數據庫命令，例如 ping
                BsonDocument pingCommand = new BsonDocument("ping", 1);
                // The ping is the first real contact with the server, because the client connects
                // lazily.
                database.RunCommand<BsonDocument>(pingCommand);

                Console.WriteLine("MongoDB is running.");
                return true;
            }
            catch (Exception ex)
            {
                // 捕獲異常並輸出錯誤訊息
                Console.WriteLine($"MongoDB is not running. Error: {ex.Message}");
                return false;
            }
        }
        #endregion

        #region Tools

        /// <summary>
        /// Starts one background watch for inserts into this collection and hands each new document
        /// to callback. A call made while a watch is running returns at once and its callback is
        /// dropped. Change streams need a replica set or a sharded cluster; on a standalone server
        /// Watch throws, the error is logged and the flag is cleared. Init must have succeeded
        /// first, since the watch uses _collection.
        /// </summary>
        public void RunDataReceive(Action<T, BsonDocument> callback)
        {
            if (_start)
                return;

            _start = true;
            _cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                // Only insert events pass the match, and those always carry FullDocument, so the
                // callback receives the inserted entity.
                var pipeline = new EmptyPipelineDefinition<ChangeStreamDocument<T>>().Match(change => change.OperationType == ChangeStreamOperationType.Insert);
                try
                {
                    using (var cursor = _collection.Watch(pipeline))
                    {
                        // ToEnumerable blocks while waiting for the next event; cancelling the
                        // token ends it with an exception that lands in the catch below and is
                        // logged like any other error.
                        foreach (var change in cursor.ToEnumerable(_cts.Token))
                        {
                            // Runs on the watch task, not the caller's thread, and an exception
                            // from callback ends the whole watch. The second argument is the
                            // element at position 4 of the raw event cast to a document, or null
                            // when that element is not one.
                            callback?.Invoke(change.FullDocument, change.BackingDocument.AsBsonDocument[4] as BsonDocument);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.Message);
                    Logger.Log(ex.StackTrace);
                }
                finally
                {
                    // Cleared on every exit, so after StopDataReceive or an error, RunDataReceive
                    // can start a new watch.
                    _start = false;
                }
            });
        }
        /// <summary>
        /// Shared handler for MongoConnectionException in every data method: it logs, latches the
        /// flag and then notifies subscribers.
        /// </summary>
        private void CommErrorOccur(string msg)
        {
            Logger.Log(msg);
            _isCommError = true;
            EventCommError?.Invoke(this, msg);
        }

        /// <summary>
        /// Cancels the current watch token and returns at once; _start stays set until the watch
        /// task has actually stopped. If no watch was ever started, _cts is null and nothing
        /// happens.
        /// </summary>
        public void StopDataReceive()
        {
            _cts?.Cancel();
        }
        internal bool Init()
        {
            // A failed ping leaves _collection null and the use count unchanged.
            IsDbRun = IsMongoDBRunning(_connStr);
            if (!IsDbRun)
                return IsDbRun;

            // For a non-local repository, the newest stored document must have exactly the element
            // names of T's public properties. For example, T with _id, TimeStamp and Value against
            // a stored document with those three plus Extra passes the name loop but fails the
            // count, 3 against 4. A stored document lacking Value fails at once and logs that
            // name. An empty collection skips the check.
            if (!_isLocal)
            {
                //批次讀取資料庫紀錄，檢查Items是否正確(數量、名稱是否一致) => 最後一筆
                var bsonCollection = MongoFactory._database[_dbStr].GetCollection<BsonDocument>(_collectionName);
                // Reads through an untyped handle, without the class map, so the raw stored
                // element names are what get compared.
                var latestDocument = bsonCollection.Find(new BsonDocument()).Sort(Builders<BsonDocument>.Sort.Descending("_id")).FirstOrDefault();

                // 获取传入物件的所有属性名称
                int itemCount = 0;
                if (latestDocument != null)
                {
                    // Names are compared exactly, case included, against the document's element
                    // names.
                    PropertyInfo[] properties = typeof(T).GetProperties();
                    // 比较传入物件的属性与资料库最后一笔资料的属性和名称
                    foreach (var property in properties)
                    {
                        if (!latestDocument.Contains(property.Name))
                        {
                            Logger.Log($"An existing collection exists and the contents of the items do not match.({property.Name})");
                            return false;
                        }
                        itemCount++;
                    }

                    // Each matched property added one, so a larger ElementCount reveals stored
                    // elements that T does not declare.
                    if (itemCount != latestDocument.ElementCount)
                    {
                        Logger.Log($"An existing collection exists and the number of contents does not match.");
                        return false;
                    }
                }
            }

            // Reached only after both checks pass, so a rejected schema leaves _collection null
            // and is not counted in the factory's use map.
            _collection = MongoFactory._database[_dbStr].GetCollection<T>(_collectionName);
            // The first repository on a database stores 0 and the increment makes it 1; each later
            // successful Init adds one.
            if (!MongoFactory._collectionUse.ContainsKey(_dbStr))
                MongoFactory._collectionUse[_dbStr] = 0;
            MongoFactory._collectionUse[_dbStr]++;
            return true;
        }
        #endregion

        #region TTL
        /// <summary>
        /// Returns the expiry in seconds of the index named TTL, or -1 when that index is absent,
        /// has no expiry, or listing fails.
        /// </summary>
        public int GetTTL()
        {
            try
            {
                var existingIndexes = _collection.Indexes.List().ToList();
                var existingTtlIndex = existingIndexes.Find(i => i["name"] == _ttlName);

                // 有TTL索引
                if (existingTtlIndex != null && existingTtlIndex.Contains("expireAfterSeconds"))
                {
                    return existingTtlIndex["expireAfterSeconds"].ToInt32();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            // 無TTL索引
            return -1;
        }
        /// <summary>
        /// 設定TTL
        /// </summary>
        /// <param name="sec"> 過期時間(秒))</param>
        /// <returns></returns>
        public bool SetTTL(int sec)
        {
            try
            {
                // An equal expiry returns true without touching either collection. Unlike the
                // untyped repository, no record needs to exist first, because the key comes from
                // T's TimeStamp member.
                int ttl = GetTTL();
                if (ttl == sec)
                    return true;
                // Dropping first is required because the server rejects an index with an existing
                // name and different options.
                if (ttl != -1)
                    _collection.Indexes.DropOne(_ttlName);

                // 建立TTL索引
                // For IMongoItemEntity;
                var keys = Builders<T>.IndexKeys.Ascending(doc => doc.TimeStamp);
                // Records expire once TimeStamp plus sec has passed, on the server's periodic
                // cleanup rather than at that exact instant. For sec 86400, a record stamped 06:00
                // UTC goes after 06:00 UTC the next day. Documents whose TimeStamp is not a date
                // stay.
                var options = new CreateIndexOptions
                {
                    Name = _ttlName,
                    ExpireAfter = TimeSpan.FromSeconds(sec)
                };

                var indexModel = new CreateIndexModel<T>(keys, options);
                _collection.Indexes.CreateOne(indexModel);


                // With GridFS enabled, the same expiry is applied to "fs.files" by uploadDate.
                // Only the files documents are covered; the chunks collection receives no index
                // here. An existing index there is replaced as the record index is.
                var filesCollection = MongoFactory._database[_dbStr].GetCollection<BsonDocument>("fs.files");
                if (_useGridFs)
                {
                    if (filesCollection.Indexes.List().ToList().Exists(i => i["name"] == _ttlName))
                        filesCollection.Indexes.DropOne(_ttlName);
                    // For GridFS "fs.files"
                    var gridFsIndexKeys = Builders<BsonDocument>.IndexKeys.Ascending("uploadDate");
                    var gridFsIndexModel = new CreateIndexModel<BsonDocument>(gridFsIndexKeys, options);
                    filesCollection.Indexes.CreateOne(gridFsIndexModel);
                }
                // Reached only when the record index and, with GridFS on, the fs.files index were
                // both created; any failure on the way gives false.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            return false;
        }
        #endregion

        #region Time
        /// <summary>
        /// A new ObjectId rendered as its 24-character hex string; the entity keeps _id as this
        /// string, so deletes and replaces match it as text.
        /// </summary>
        private string GenId()
        {
            return ObjectId.GenerateNewId().ToString();
        }
        /// <summary>
        /// 抓取時間區間
        /// </summary>
        /// <returns></returns>
        public (DateTime, DateTime) GetTimeRange()
        {
            // Two single-document queries, oldest and newest by TimeStamp; an empty collection
            // gives default(DateTime) for both. The values come back as the driver reads them, in
            // UTC, without the time-zone conversion that the Get methods apply.
            var firstDocument = _collection.Find(new BsonDocument()).Sort(Builders<T>.Sort.Ascending(doc => doc.TimeStamp)).Limit(1).FirstOrDefault();
            var lastDocument = _collection.Find(new BsonDocument()).Sort(Builders<T>.Sort.Descending(doc => doc.TimeStamp)).Limit(1).FirstOrDefault();

            var earliestTimestamp = (firstDocument != null) ? firstDocument.TimeStamp.Value : default;
            var latestTimestamp = (lastDocument != null) ? lastDocument.TimeStamp.Value : default;

            return (earliestTimestamp, latestTimestamp);
        }
        #endregion

        #region Add
        /// <summary>
        /// 插入entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Add(T entity)
        {
            try
            {
                // Any _id already on the entity is overwritten, so each Add inserts a new document
                // even for an object added before. The entity keeps the new id even if the insert
                // then fails.
                entity._id = GenId();
                // A null or MinValue TimeStamp is filled with the current UTC time, which the TTL
                // index and the time filters then use; a value set by the caller is kept.
                if (entity.TimeStamp == null || entity.TimeStamp == DateTime.MinValue)
                    entity.TimeStamp = DateTime.UtcNow;
                // Connection failures go through CommErrorOccur; every failure returns null
                // instead of an id.
                _collection.InsertOne(entity);
                return entity._id;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 非同步插入entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<string> AddAsync(T entity)
        {
            try
            {
                // Same stamping and error rules as Add, awaited.
                entity._id = GenId();
                if (entity.TimeStamp == null || entity.TimeStamp == DateTime.MinValue)
                    entity.TimeStamp = DateTime.UtcNow;
                await _collection.InsertOneAsync(entity);
                return entity._id;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 批次插入
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public IList<string> AddMany(IEnumerable<T> entities)
        {
            try
            {
                // The sequence is enumerated three times: to stamp, to insert and to collect ids.
                // It must therefore yield the same instances each time, as a list or array does; a
                // lazily built sequence would hand fresh, unstamped objects to the insert.
                foreach (var entity in entities)
                {
                    entity._id = GenId();
                    if (entity.TimeStamp == null || entity.TimeStamp == DateTime.MinValue)
                        entity.TimeStamp = DateTime.UtcNow;
                }
                // InsertMany is ordered by default, so on a failure the entities before the
                // failing one stay stored while the method returns null.
                _collection.InsertMany(entities);
                return entities.Select(doc => doc._id).ToList();
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 非同步批次插入
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public async Task<IList<string>> AddManyAsync(IEnumerable<T> entities)
        {
            try
            {
                foreach (var entity in entities)
                {
                    entity._id = GenId();
                    if (entity.TimeStamp == null || entity.TimeStamp == DateTime.MinValue)
                        entity.TimeStamp = DateTime.UtcNow;
                }
                // Awaited form of AddMany; the same reuse and partial-insert rules apply.
                await _collection.InsertManyAsync(entities);
                return entities.Select(doc => doc._id).ToList();
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        #endregion

        #region Update
        /// <summary>
        /// 刪除指定ID實體
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteItem(string id)
        {
            try
            {
                // Matches _id as a string, as Add writes it. A document whose _id is an ObjectId,
                // such as one added through the untyped repository, is not found, and the result
                // is false.
                var filter = Builders<T>.Filter.Eq("_id", id);
                var result = _collection.DeleteOne(filter);
                return result.DeletedCount > 0;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 非同步刪除指定ID實體
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<bool> DeleteItemAsync(string id)
        {
            try
            {
                // Async form of DeleteItem with the same string match.
                var filter = Builders<T>.Filter.Eq("_id", id);
                var result = await _collection.DeleteOneAsync(filter);
                return result.DeletedCount > 0;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 更新指定key值
        /// </summary>
        /// <param name="colId"></param>
        /// <param name="colVal"></param>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool UpdateField<TT>(string colId, object colVal, string col, TT val)
        {
            try
            {
                // Filters on any field equal to colVal; UpdateOne changes only the first matching
                // document.
                var filter = Builders<T>.Filter.Eq(colId, colVal);

                // MongoDB 反射逐一更新
                PropertyInfo property = typeof(T).GetProperty(col);
                // col must name a public property of T exactly, case included; otherwise the
                // method returns false without contacting the server. The element written is named
                // col, so it lines up with the stored field only where the property name equals
                // the element name.
                if (property != null)
                {
                    var update = Builders<T>.Update.Set(col, val);
                    var result = _collection.UpdateOne(filter, update);
                    // False when the write was not acknowledged, when nothing matched, or when the
                    // stored value already equalled val.
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 更新指定key值
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool UpdateField<TT>(string id, string col, TT val)
        {
            try
            {
                // Same as the overload above, with the filter fixed to the string _id.
                var filter = Builders<T>.Filter.Eq("_id", id);

                // MongoDB 反射逐一更新
                PropertyInfo property = typeof(T).GetProperty(col);
                if (property != null)
                {
                    var update = Builders<T>.Update.Set(col, val);
                    var result = _collection.UpdateOne(filter, update);
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 非同步更新指定key值
        /// </summary>
        /// <param name="colId"></param>
        /// <param name="colVal"></param>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public async Task<bool> UpdateFieldAsync<TT>(string colId, object colVal, string col, TT val)
        {
            try
            {
                // Async form of the colId overload, with the same property check and result rule.
                var filter = Builders<T>.Filter.Eq(colId, colVal);

                // MongoDB 反射逐一更新
                PropertyInfo property = typeof(T).GetProperty(col);
                if (property != null)
                {
                    var update = Builders<T>.Update.Set(col, val);
                    var result = await _collection.UpdateOneAsync(filter, update);
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 非同步更新指定key值
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public async Task<bool> UpdateFieldAsync<TT>(string id, string col, TT val)
        {
            try
            {
                // Async form of the _id overload.
                var filter = Builders<T>.Filter.Eq("_id", id);

                // MongoDB 反射逐一更新
                PropertyInfo property = typeof(T).GetProperty(col);
                if (property != null)
                {
                    var update = Builders<T>.Update.Set(col, val);
                    var result = await _collection.UpdateOneAsync(filter, update);
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 多行更新
        /// </summary>
        /// <param name="colId"></param>
        /// <param name="colVal"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public bool UpdateMany(string colId, object colVal, List<(string, object)> values)
        {
            try
            {
                // Unlike UpdateField, this updates every document where colId equals colVal.
                var filter = Builders<T>.Filter.Eq(colId, colVal);

                var updates = new List<UpdateDefinition<T>>();
                // Pairs whose name is not a public property of T are dropped silently; for
                // example, [("Value", 5), ("Nope", 1)] sets only Value. A null list throws here
                // and is logged as false.
                foreach (var (col, val) in values)
                {
                    PropertyInfo property = typeof(T).GetProperty(col);
                    if (property != null)
                    {
                        updates.Add(Builders<T>.Update.Set(col, val));
                    }
                }

                // With no usable pair, the method returns false without sending anything;
                // otherwise all Set operations go out as one combined update.
                if (updates.Count > 0)
                {
                    var update = Builders<T>.Update.Combine(updates);
                    var result = _collection.UpdateMany(filter, update);
                    // True when at least one document changed.
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 非同步多行更新
        /// </summary>
        /// <param name="colId"></param>
        /// <param name="colVal"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public async Task<bool> UpdateManyAsync(string colId, object colVal, List<(string, object)> values)
        {
            try
            {
                // Async form of UpdateMany, with the same dropping of unknown names.
                var filter = Builders<T>.Filter.Eq(colId, colVal);

                var updates = new List<UpdateDefinition<T>>();
                foreach (var (col, val) in values)
                {
                    PropertyInfo property = typeof(T).GetProperty(col);
                    if (property != null)
                    {
                        updates.Add(Builders<T>.Update.Set(col, val));
                    }
                }

                if (updates.Count > 0)
                {
                    var update = Builders<T>.Update.Combine(updates);
                    var result = await _collection.UpdateManyAsync(filter, update);
                    return result.IsAcknowledged && result.ModifiedCount > 0;
                }
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 替換Entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool ReplaceItem(T entity)
        {
            try
            {
                // Keyed by the entity's string _id. The whole stored document is replaced,
                // including TimeStamp as the entity currently holds it.
                var filter = Builders<T>.Filter.Eq("_id", entity._id);
                var replaceResult = _collection.ReplaceOne(filter, entity);
                // An identical replacement reports no modification and returns false.
                return replaceResult.IsAcknowledged && replaceResult.ModifiedCount > 0;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        /// <summary>
        /// 非同步替換Entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<bool> ReplaceItemAsync(T entity)
        {
            try
            {
                // Async form of ReplaceItem with the same key and result rule.
                var filter = Builders<T>.Filter.Eq("_id", entity._id);
                var replaceResult = await _collection.ReplaceOneAsync(filter, entity);
                return replaceResult.IsAcknowledged && replaceResult.ModifiedCount > 0;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        #endregion

        #region Get

        /// <summary>
        /// 以時間區間抓取所有資料
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public IEnumerable<T> GetAll(DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                // A null tzi means the machine's local zone; returned TimeStamp values are
                // converted into it.
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                // TimeRange gives null unless both bounds are set, and PostProc turns a null
                // filter into an empty one. GetAll() with no arguments therefore reads the whole
                // collection, newest first.
                var filter = TimeRange(start, end);
                return PostProc(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 非同步以時間區間抓取所有資料
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public async Task<IEnumerable<T>> GetAllAsync(DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                var filter = TimeRange(start, end);
                return await PostProcAsync(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 抓取col = ==val的資料
        /// </summary>
        /// <param name="col">判斷欄位名稱</param>
        /// <param name="val">admin</param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public IEnumerable<T> GetByCol(string col, object val, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                // Equality on col, narrowed to the time range only when both bounds are given.
                var filter = Builders<T>.Filter.Eq(col, val);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return PostProc(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 抓取col = ==val的資料數量
        /// </summary>
        /// <param name="col">判斷欄位名稱</param>
        /// <param name="val">admin</param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public async Task<long> GetCountAsync<TT>(DateTime? start, DateTime? end, string col, TT val, TimeZoneInfo tzi)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                // Counts matches with the same col and time filter as GetByCol, without sorting or
                // a limit.
                var filter = Builders<T>.Filter.Eq(col, val);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return await _collection.CountDocumentsAsync(filter);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            // -1 marks a failure, distinct from a real count of 0.
            return -1;
        }
        /// <summary>
        /// 抓取col = ==val的資料數量
        /// </summary>
        /// <param name="col">判斷欄位名稱</param>
        /// <param name="val">admin</param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public long GetCount<TT>(DateTime? start, DateTime? end, string col, TT val, TimeZoneInfo tzi)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var filter = Builders<T>.Filter.Eq(col, val);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                // Synchronous twin of GetCountAsync, with the same -1 on failure.
                return _collection.CountDocuments(filter);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return -1;
        }
        /// <summary>
        /// 非同步抓取col = ==val的資料
        /// </summary>
        /// <param name="col">判斷欄位名稱</param>
        /// <param name="val">admin</param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public async Task<IEnumerable<T>> GetByColAsync(string col, object val, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                var filter = Builders<T>.Filter.Eq(col, val);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return await PostProcAsync(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// 抓取col範圍內的資料，col範圍為>=gteVal, <ltVal
        /// </summary>
        /// <param name="col">判斷欄位</param>
        /// <param name="gteVal">col >= gteVal</param>
        /// <param name="ltVal">col < ltVal</param>
        /// <param name="start">時間區間start</param> 
        /// <param name="end">時間區間end</param>
        /// <returns></returns>
        public IEnumerable<T> GetByColRange(string col, object gteVal, object ltVal, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                // Half-open on col: gteVal is included and ltVal excluded, so 10 and 20 keep 10
                // through values just under 20. The time range, by contrast, includes both ends.
                var filter = Builders<T>.Filter.Gte(col, gteVal) & Builders<T>.Filter.Lt(col, ltVal);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return PostProc(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// 非同步抓取col範圍內的資料，col範圍為>=gteVal, <ltVal
        /// </summary>
        /// <param name="col">判斷欄位</param>
        /// <param name="gteVal">col >= gteVal</param>
        /// <param name="ltVal">col < ltVal</param>
        /// <param name="start">時間區間start</param> 
        /// <param name="end">時間區間end</param>
        /// <returns></returns>
        public async Task<IEnumerable<T>> GetByColRangeAsync(string col, object gteVal, object ltVal, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                var sortDef = GetSort(isDescending);
                // Async form of GetByColRange with the same bounds.
                var filter = Builders<T>.Filter.Gte(col, gteVal) & Builders<T>.Filter.Lt(col, ltVal);
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return await PostProcAsync(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 以查詢語法搜索
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="sortDef"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public IEnumerable<T> GetByFilter(FilterDefinition<T> filter, SortDefinition<T> sortDef = null, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                // With no sort given, isDescending picks the order as in the other queries.
                if (sortDef == null)
                    sortDef = GetSort(isDescending);
                // A null filter with no time range is widened by PostProc to the whole collection;
                // this synchronous form has no null check of its own.
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return PostProc(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }

        public async Task<IEnumerable<T>> GetByFilterAsync(FilterDefinition<T> filter, SortDefinition<T> sortDef = null, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null)
        {
            try
            {
                tzi = (tzi == null) ? TimeZoneInfo.Local : tzi;

                if (sortDef == null)
                    sortDef = GetSort(isDescending);
                // Here a null filter is refused before any query, and null is returned.
                if (filter == null)
                {
                    Logger.Log("Filter is null");
                    return null;
                }
                var timeRange = TimeRange(start, end);
                if (timeRange != null)
                    filter &= timeRange;
                return await PostProcAsync(sortDef, filter, limit, tzi);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        #endregion

        #region LargeData

        /// <summary>
        /// 傳送物件Binary資料
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string PushLargeObject(object obj, string filename = "")
        {
            // Serializes obj to UTF-8 JSON and uploads the bytes, so GetLargeObject can read it
            // back as any type with a matching JSON shape. A null obj yields null bytes, the
            // upload rejects them, and the result is null.
            return PushLargeData(ObjectToByteArray(obj), filename);
        }

        /// <summary>
        /// 傳送物件Binary資料
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public async Task<string> PushLargeObjectAsync(object obj, string filename = "")
        {
            // Async form of PushLargeObject.
            return await PushLargeDataAsync(ObjectToByteArray(obj), filename);
        }

        /// <summary>
        /// 傳送binary資料
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string PushLargeData(byte[] source, string filename = "")
        {
            if (!_useGridFs)
                return null;
            try
            {
                // Uses the default GridFS bucket of the shared database; filename need not be
                // unique. The returned text is the new file's ObjectId in hex, the form
                // GetLargeData expects.
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                var id = bucket.UploadFromBytes(filename, source);
                return id.ToString();
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 非同步傳送binary資料
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public async Task<string> PushLargeDataAsync(byte[] source, string filename = "")
        {
            if (!_useGridFs)
                return null;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                var id = await bucket.UploadFromBytesAsync(filename, source);
                return id.ToString();
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 傳送檔案
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public string PushLargeFile(string filepath)
        {
            // No catch here: a missing file throws from FileMode.Open, and upload or connection
            // errors reach the caller without CommErrorOccur.
            if (!_useGridFs)
                return null;
            var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
            ObjectId id;
            // Only the name part of the path is stored, so two files with the same name from
            // different folders get separate ids but equal filenames.
            string filename = Path.GetFileName(filepath);
            // The using block closes the file before the id is returned, also when the upload
            // throws.
            using (var fs = new FileStream(filepath, FileMode.Open))
            {
                id = bucket.UploadFromStream(filename, fs);
            }
            return id.ToString();
        }
        /// <summary>
        /// 非同步傳送檔案
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public async Task<string> PushLargeFileAsync(string filepath)
        {
            if (!_useGridFs)
                return null;
            // Async form of PushLargeFile, with the same uncaught errors.
            var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
            ObjectId id;
            string filename = Path.GetFileName(filepath);
            using (var fs = new FileStream(filepath, FileMode.Open))
            {
                id = await bucket.UploadFromStreamAsync(filename, fs);
            }
            return id.ToString();
        }

        /// <summary>
        /// 抓取Object
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TT GetLargeObject<TT>(string id)
        {
            // A null download comes back as default(TT); it results from GridFS being off, a bad
            // id or a missing file.
            var byteArr = GetLargeData(id);
            if (byteArr == null)
                return default;
            return ByteArrayToObject<TT>(byteArr);
        }
        /// <summary>
        /// 非同步抓取Object
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<TT> GetLargeObjectAsync<TT>(string id)
        {
            var byteArr = await GetLargeDataAsync(id);
            return byteArr == null ? default : ByteArrayToObject<TT>(byteArr);
        }
        /// <summary>
        /// 抓取binary資料
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public byte[] GetLargeData(string id)
        {
            if (!_useGridFs)
                return null;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                // new ObjectId throws for text that is not 24 hex digits; that error and a missing
                // file are logged and give null.
                return bucket.DownloadAsBytes(new ObjectId(id));
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 非同步抓取binary資料
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<byte[]> GetLargeDataAsync(string id)
        {
            if (!_useGridFs)
                return null;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                // Async form of GetLargeData with the same failure results.
                return await bucket.DownloadAsBytesAsync(new ObjectId(id));
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        /// <summary>
        /// 抓取檔案
        /// </summary>
        /// <param name="id"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public bool GetLargeFile(string id, Stream stream)
        {
            if (!_useGridFs)
                return false;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                // The caller owns the stream: it is written from its current position and left
                // open, and true means the download returned without an exception.
                bucket.DownloadToStream(new ObjectId(id), stream);
                return true;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }

        /// <summary>
        /// 非同步抓取檔案
        /// </summary>
        /// <param name="id"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public async Task<bool> GetLargeFileAsync(string id, Stream stream)
        {
            if (!_useGridFs)
                return false;
            try
            {
                var bucket = new GridFSBucket(MongoFactory._database[_dbStr]);
                // Async form of GetLargeFile with the same stream rules.
                await bucket.DownloadToStreamAsync(new ObjectId(id), stream);
                return true;
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Sets the flag and cancels a running RunDataReceive watch. No client is released, and the
        /// factory's use count is not decremented.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call cancels the watch; later calls do nothing.
            if (!_disposed)
            {
                _cts?.Cancel();
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #region Method
        private byte[] ObjectToByteArray(object obj)
        {
            if (obj == null)
                return null;
            try
            {
                // Uses default Newtonsoft settings, so only what they serialize, public properties
                // and fields, survives the round trip.
                string json = JsonConvert.SerializeObject(obj);
                return Encoding.UTF8.GetBytes(json);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return null;
        }
        private TT ByteArrayToObject<TT>(byte[] byteArray)
        {
            if (byteArray == null)
                return default;
            try
            {
                // Decodes with the same UTF-8 and default Newtonsoft settings as
                // ObjectToByteArray; malformed JSON is logged and gives default(TT).
                string json = Encoding.UTF8.GetString(byteArray);
                return JsonConvert.DeserializeObject<TT>(json);
            }
            catch (MongoConnectionException e)
            {
                CommErrorOccur(e.Message);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return default;
        }
        /// <summary>
        /// Sorts by T's TimeStamp member; every query here uses this sort unless GetByFilter is
        /// given its own.
        /// </summary>
        private SortDefinition<T> GetSort(bool isDescending)
        {
            if (isDescending)
                return Builders<T>.Sort.Descending(doc => doc.TimeStamp);
            else
                return Builders<T>.Sort.Ascending(doc => doc.TimeStamp);
        }
        /// <summary>
        /// Rewrites each TimeStamp in place from UTC into tzi. Because documents is a materialized
        /// list, the changes stay on the returned objects. For example, 01:00 UTC in a zone at
        /// UTC+8 becomes 09:00. The result's Kind is Local for the local zone, Utc for UTC and
        /// Unspecified otherwise.
        /// </summary>
        private bool ConvertTimeZone(ref IEnumerable<T> documents, TimeZoneInfo tzi)
        {
            foreach (var document in documents)
            {
                document.TimeStamp = TimeZoneInfo.ConvertTimeFromUtc((DateTime)document.TimeStamp, tzi);
            }
            return true;
        }
        private IEnumerable<T> PostProc(SortDefinition<T> sort, FilterDefinition<T> filter, int? limit, TimeZoneInfo tzi)
        {
            filter = filter ?? new BsonDocument();
            var findFluent = _collection.Find(filter).Sort(sort);
            // A null limit means no limit; with the default descending sort, a limit of 10 keeps
            // the ten newest matches.
            findFluent.Options.Limit = limit;
            // The whole result is loaded into memory before the time-zone conversion.
            IEnumerable<T> documents = findFluent.ToList();

            // 将时区转换回原来的时区
            ConvertTimeZone(ref documents, tzi);

            return documents;
        }
        private async Task<IEnumerable<T>> PostProcAsync(SortDefinition<T> sort, FilterDefinition<T> filter, int? limit, TimeZoneInfo tzi)
        {
            // Same as PostProc, awaited; tzi falls back to the local zone here as well.
            filter = filter ?? new BsonDocument();
            var findFluent = _collection.Find(filter).Sort(sort);
            findFluent.Options.Limit = limit;
            IEnumerable<T> documents = await findFluent.ToListAsync();

            // 将时区转换回原来的时区
            ConvertTimeZone(ref documents, tzi ?? TimeZoneInfo.Local);

            return documents;
        }
        private FilterDefinition<T> TimeRange(DateTime? start, DateTime? end)
        {
            // Both bounds are required: a missing or default start or end gives no time filter at
            // all, not a one-sided one.
            if (start == null || end == null || start.Value == default(DateTime) || end.Value == default(DateTime))
                return null;

            // Local and Unspecified times are converted to UTC as local times, to match the stored
            // UTC dates; for example, 08:00 on a machine at UTC+8 becomes 00:00 UTC.
            if (start.Value.Kind != DateTimeKind.Utc)
                start = start.Value.ToUniversalTime();
            if (end.Value.Kind != DateTimeKind.Utc)
                end = end.Value.ToUniversalTime();
            // Both ends are inclusive, on the element named TimeStamp.
            return Builders<T>.Filter.Gte("TimeStamp", start) & Builders<T>.Filter.Lte("TimeStamp", end);
        }
        #endregion
    }
}
