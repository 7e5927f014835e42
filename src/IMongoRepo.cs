using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace DataHub
{
    /// <summary>
    /// GetTTL returns seconds, or -1 when no expiry index exists or it cannot be read.
    /// </summary>
    public interface IMongoRepo : IDisposable
    {
        /// <summary>
        /// 접속 정보
        /// </summary>
        ConnInfo ConnInfo { get; }

        /// <summary>
        /// DB 스트링
        /// </summary>
        string DBStr { get; }

        // 만료일
        /// <summary>
        /// 만료일 가져오기
        /// </summary>
        /// <returns>초</returns>
        int GetTTL();

        /// <summary>
        /// 만료일 설정
        /// </summary>
        /// <param name="sec">초</param>
        /// <returns></returns>
        bool SetTTL(int sec);

        /// <summary>
        /// 첫 데이터와 마지막 데이터 가져오기
        /// </summary>
        /// <returns></returns>
        (DateTime First, DateTime Last) GetTimeRange();

        // CRUD
        /// <summary>
        /// 지우기
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool DeleteItem(string id);

        /// <summary>
        /// 지우기(비동기)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<bool> DeleteItemAsync(string id);

        /// <summary>
        /// 가져오기
        /// </summary>
        /// <param name="limit">개수 제한</param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        IEnumerable<BsonDocument> GetAll(int? limit = null, bool isDescending = true);

        /// <summary>
        /// 가져오기(비동기)
        /// </summary>
        /// <param name="limit">개수 제한</param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        Task<IEnumerable<BsonDocument>> GetAllAsync(int? limit = null, bool isDescending = true);

        /// <summary>
        /// 일치하는 조건으로 가져오기
        /// </summary>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        IEnumerable<BsonDocument> GetByCol(string col, object val, bool isDescending = true);

        /// <summary>
        /// 일치하는 조건으로 가져오기(비동기)
        /// </summary>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        Task<IEnumerable<BsonDocument>> GetByColAsync(string col, object val, bool isDescending = true);

        /// <summary>
        /// 일치하는 조건으로 범위 가져오기 (이상)(미만)
        /// </summary>
        /// <param name="col"></param>
        /// <param name="gteVal">이상</param>
        /// <param name="ltVal">미만</param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        IEnumerable<BsonDocument> GetByColRange(string col, object gteVal, object ltVal, bool isDescending = true);

        /// <summary>
        /// 일치하는 조건으로 범위 가져오기 (이상)(미만)(비동기)
        /// </summary>
        /// <param name="col"></param>
        /// <param name="gteVal">이상</param>
        /// <param name="ltVal">미만</param>
        /// <param name="isDescending">정렬순서 (true:최신, false:과거)</param>
        /// <returns></returns>
        Task<IEnumerable<BsonDocument>> GetByColRangeAsync(string col, object gteVal, object ltVal, bool isDescending = true);

        /// <summary>
        /// 필터로 데이터 가져오기
        /// </summary>
        /// <param name="filter">필터 정의</param>
        /// <returns></returns>
        IEnumerable<BsonDocument> GetByFilter(FilterDefinition<BsonDocument> filter, SortDefinition<BsonDocument> sortDef = null);

        /// <summary>
        /// 필터로 데이터 가져오기(비동기)
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="sortDef">정렬(기본 시간 역순)</param>
        /// <returns></returns>
        Task<IEnumerable<BsonDocument>> GetByFilterAsync(FilterDefinition<BsonDocument> filter, SortDefinition<BsonDocument> sortDef = null);

        //Bigdata
        /// <summary>
        /// 큰 오브젝트 데이터 가져오기
        /// </summary>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        T GetLargeObject<T>(string id);

        /// <summary>
        /// 큰 오브젝트 데이터 가져오기(비동기)
        /// </summary>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        Task<T> GetLargeObjectAsync<T>(string id);

        /// <summary>
        /// 큰 바이너리 데이터 가져오기
        /// </summary>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        byte[] GetLargeData(string id);

        /// <summary>
        /// 큰 바이너리 데이터 가져오기(비동기)
        /// </summary>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        Task<byte[]> GetLargeDataAsync(string id);

        /// <summary>
        /// 큰 파일 가져오기
        /// </summary>
        /// <param name="stream">파일 데이터를 쓸 stream</param>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        bool GetLargeFile(string id, Stream stream);

        /// <summary>
        /// 큰 파일 가져오기(비동기)
        /// </summary>
        /// <param name="stream">파일 데이터를 쓸 stream</param>
        /// <param name="id">데이터 가져오는 Path에 해당하는 FileId</param>
        /// <returns></returns>
        Task<bool> GetLargeFileAsync(string id, Stream stream);
    }


    /// <summary>
    /// 몽고DB 아이템 형식
    /// </summary>
    public interface IMongoItemEntity
    {
        /// <summary>
        /// AUTO GENERATE KEY
        /// </summary>
        [Browsable(false)]
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        string _id { get; set; }

        /// <summary>
        /// DATA ADDED TIME(UPDATED BY Database)
        /// </summary>
        DateTime? TimeStamp { get; set; }
    }
}
