/*
 * Declares the contract for a MongoDB-backed repository over entities of type T, built on driver
 * types such as FilterDefinition, SortDefinition and BsonDocument. It covers single and batch
 * inserts, delete, replace, field updates, queries, counts and large binary storage, with every
 * one of these also offered as a Task-returning async method. Queries share optional start and end
 * times, a limit, a sort direction defaulting to descending, and a TimeZoneInfo. Because it
 * extends IDisposable, callers should dispose an instance once they finish with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MongoDB.Driver;
using MongoDB.Bson;
using System.IO;

namespace DataHub
{
    ///<summary >
    /// The repository pattern interface for getting
    /// CRUD access to an instance of T.
    /// </summary>
    public interface IMongoRepo<T> : IDisposable
    {
        /// <summary>
        /// Raised with a string argument; IsCommError below exposes a flag alongside it.
        /// </summary>
        event EventHandler<string> EventCommError;

        bool IsCommError { get; }
        ConnInfo ConnInfo { get; }
        string DBStr { get; }

        /// <summary>
        /// GetTTL returns an int, and SetTTL takes seconds and reports success as a bool.
        /// </summary>
        int GetTTL();
        bool SetTTL(int sec);

        // Synchronous API
        string Add(T entity);
        IList<string> AddMany(IEnumerable<T> entities);
        bool DeleteItem(string id);
        bool ReplaceItem(T entity);
        /// <summary>
        /// This overload picks documents by a column and value pair, while the next one picks them
        /// by a string id.
        /// </summary>
        bool UpdateField<TT>(string colId, object colVal, string col, TT val);
        bool UpdateField<TT>(string id, string col, TT val);
        /// <summary>
        /// Each tuple in values pairs a column name with the value to write.
        /// </summary>
        bool UpdateMany(string colId, object colVal, List<(string, object)> values);

        /// <summary>
        /// All filter arguments are optional, so calling it with no arguments relies on the
        /// defaults only.
        /// </summary>
        IEnumerable<T> GetAll(DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        IEnumerable<T> GetByCol(string col, object val, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        IEnumerable<T> GetByColRange(string col, object gteVal, object ltVal, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        /// <summary>
        /// Accepts raw driver filter and sort definitions; sortDef defaults to null.
        /// </summary>
        IEnumerable<T> GetByFilter(FilterDefinition<T> filter, SortDefinition<T> sortDef = null, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        /// <summary>
        /// Unlike the query methods, every argument here must be passed explicitly.
        /// </summary>
        long GetCount<TT>(DateTime? start, DateTime? end, string col, TT val, TimeZoneInfo tzi);

        /// <summary>
        /// Each Push method returns a string, and filename defaults to empty.
        /// </summary>
        string PushLargeObject(Object source, string filename = "");
        string PushLargeData(Byte[] source, string filename = "");
        string PushLargeFile(string filename);
        TT GetLargeObject<TT>(string id);
        byte[] GetLargeData(string id);
        /// <summary>
        /// Writes into a stream the caller supplies and returns a bool instead of data.
        /// </summary>
        bool GetLargeFile(string id, Stream stream);

        // Async API mirror
        Task<string> AddAsync(T entity);
        Task<IList<string>> AddManyAsync(IEnumerable<T> entities);
        Task<bool> DeleteItemAsync(string id);
        Task<bool> ReplaceItemAsync(T entity);
        Task<bool> UpdateFieldAsync<TT>(string colId, object colVal, string col, TT val);
        Task<bool> UpdateFieldAsync<TT>(string id, string col, TT val);
        Task<bool> UpdateManyAsync(string colId, object colVal, List<(string, object)> values);

        Task<IEnumerable<T>> GetAllAsync(DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        Task<IEnumerable<T>> GetByColAsync(string col, object val, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        Task<IEnumerable<T>> GetByColRangeAsync(string col, object gteVal, object ltVal, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        Task<IEnumerable<T>> GetByFilterAsync(FilterDefinition<T> filter, SortDefinition<T> sortDef = null, DateTime? start = null, DateTime? end = null, int? limit = null, bool isDescending = true, TimeZoneInfo tzi = null);
        Task<long> GetCountAsync<TT>(DateTime? start, DateTime? end, string col, TT val, TimeZoneInfo tzi);

        Task<string> PushLargeObjectAsync(Object source, string filename = "");
        Task<string> PushLargeDataAsync(Byte[] source, string filename = "");
        Task<string> PushLargeFileAsync(string filename);
        Task<TT> GetLargeObjectAsync<TT>(string id);
        Task<byte[]> GetLargeDataAsync(string id);
        Task<bool> GetLargeFileAsync(string id, Stream stream);

        (DateTime, DateTime) GetTimeRange();
        /// <summary>
        /// The callback receives both the typed entity and its BsonDocument; StopDataReceive is the
        /// matching call.
        /// </summary>
        void RunDataReceive(Action<T, BsonDocument> callback);
        void StopDataReceive();
    }
}
