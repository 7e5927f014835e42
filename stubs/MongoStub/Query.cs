// A stand-in for a MongoDB server: filters, sorts, updates and aggregation stages over stored documents.
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStub
{
    public partial class MongoStubServer
    {
        static IEnumerable<BsonDocument> Query(Collection coll, BsonDocument filter) =>
            coll == null ? Enumerable.Empty<BsonDocument>() : coll.Docs.Where(d => Matches(d, filter));

        static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                bool matched = element.Name switch
                {
                    "$and" => element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
                    "$or" => element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                    _ when element.Name.StartsWith("$") => throw new CommandError(2, "BadValue", $"unknown top level operator: {element.Name}"),
                    _ => MatchesValue(Lookup(doc, element.Name), element.Value)
                };
                if (!matched)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// value is null when the field is missing; condition is either a value to equal or a
        /// document of operators.
        /// </summary>
        static bool MatchesValue(BsonValue value, BsonValue condition)
        {
            if (!(condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$")))
                return Equal(value, condition);
            foreach (var op in operators)
            {
                bool matched = op.Name switch
                {
                    "$eq" => Equal(value, op.Value),
                    "$ne" => !Equal(value, op.Value),
                    "$in" => op.Value.AsBsonArray.Any(v => Equal(value, v)),
                    "$gt" => Compare(value, op.Value) > 0,
                    "$gte" => Compare(value, op.Value) >= 0,
                    "$lt" => Compare(value, op.Value) < 0,
                    "$lte" => Compare(value, op.Value) <= 0,
                    _ => throw new CommandError(2, "BadValue", $"unknown operator: {op.Name}")
                };
                if (!matched)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A null target also matches a missing field.
        /// </summary>
        static bool Equal(BsonValue value, BsonValue target) =>
            target.IsBsonNull ? value == null || value.IsBsonNull : Compare(value, target) == 0;

        /// <summary>
        /// Null unless both values are of one kind, as the server compares only those; numbers of
        /// any width are one kind.
        /// </summary>
        static int? Compare(BsonValue value, BsonValue target) =>
            value != null && Kind(value) == Kind(target) ? value.CompareTo(target) : null;

        static BsonType Kind(BsonValue value) => value.IsNumeric ? BsonType.Double : value.BsonType;

        /// <summary>
        /// Follows a dotted path; null when any part is missing.
        /// </summary>
        static BsonValue Lookup(BsonDocument doc, string path)
        {
            BsonValue value = doc;
            foreach (var part in path.Split('.'))
            {
                if (!(value is BsonDocument current && current.TryGetValue(part, out value)))
                    return null;
            }
            return value;
        }

        /// <summary>
        /// A stable sort in MongoDB's order of values; a missing field sorts as null.
        /// </summary>
        static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
        {
            if (sort.ElementCount == 0)
                return docs;
            return docs.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) =>
            {
                foreach (var key in sort)
                {
                    int c = (Lookup(a, key.Name) ?? BsonNull.Value).CompareTo(Lookup(b, key.Name) ?? BsonNull.Value);
                    if (c != 0)
                        return key.Value.ToInt32() < 0 ? -c : c;
                }
                return 0;
            }));
        }

        /// <summary>
        /// $set updates, or a whole-document replacement that keeps _id.
        /// </summary>
        static void ApplyUpdate(BsonDocument doc, BsonDocument update)
        {
            if (update.ElementCount > 0 && update.GetElement(0).Name.StartsWith("$"))
            {
                foreach (var op in update)
                {
                    if (op.Name != "$set")
                        throw new CommandError(9, "FailedToParse", $"Unknown modifier: {op.Name}");
                    foreach (var field in op.Value.AsBsonDocument)
                        doc[field.Name] = field.Value;
                }
                return;
            }
            var id = doc["_id"];
            doc.Clear();
            doc.Add("_id", id);
            doc.AddRange(update.Where(e => e.Name != "_id"));
        }

        static IEnumerable<BsonDocument> ApplyStage(IEnumerable<BsonDocument> docs, BsonDocument stage)
        {
            var op = stage.GetElement(0);
            switch (op.Name)
            {
                case "$match":
                    return docs.Where(d => Matches(d, op.Value.AsBsonDocument));
                case "$skip":
                    return docs.Skip(op.Value.ToInt32());
                case "$limit":
                    return docs.Take(op.Value.ToInt32());
                case "$group":
                    return Group(docs.ToList(), op.Value.AsBsonDocument);
                default:
                    throw new CommandError(40324, "Location40324", $"Unrecognized pipeline stage name: '{op.Name}'");
            }
        }

        /// <summary>
        /// $group on a constant _id with $sum of a whole number: one document, or none for no input.
        /// </summary>
        static IEnumerable<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec)
        {
            if (spec["_id"].IsString && spec["_id"].AsString.StartsWith("$"))
                throw new CommandError(9, "FailedToParse", "only a constant group _id is supported");
            if (docs.Count == 0)
                return docs;
            var result = new BsonDocument("_id", spec["_id"]);
            foreach (var field in spec.Where(e => e.Name != "_id"))
            {
                var sum = field.Value.AsBsonDocument["$sum"];
                if (!sum.IsInt32)
                    throw new CommandError(9, "FailedToParse", "only $sum of a whole number is supported");
                result[field.Name] = docs.Count * sum.AsInt32;
            }
            return new[] { result };
        }
    }
}
