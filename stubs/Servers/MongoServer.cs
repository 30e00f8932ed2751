// Stand-in for a MongoDB server: speaks MongoDB's wire protocol (OP_QUERY for the first hello, OP_MSG after)
// on loopback, keeps databases and collections in memory and serves the commands and query operators that
// the CVEdgeNotification cache sends through the real MongoDB.Driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace StandIn.Servers
{
    public sealed class MongoServer : LoopbackServer
    {
        const int OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
        readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        int nextRequestId, connectionCount;

        public MongoServer(int port) : base(port, "MongoDB") { }

        protected override void Serve(NetworkStream stream)
        {
            int connectionId = Interlocked.Increment(ref connectionCount);
            var header = new byte[16];
            while (true)
            {
                stream.ReadExactly(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                stream.ReadExactly(body);
                int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                if (opCode == OP_QUERY)
                {
                    int pos = Array.IndexOf(body, (byte)0, 4) + 9; // flags, collection name, skip, return count
                    BsonDocument query = ReadDocument(body, ref pos);
                    BsonDocument reply = Run(query.Contains("$query") ? query["$query"].AsBsonDocument : query, connectionId);
                    var prefix = new byte[20]; // response flags, cursor id, starting from, number returned
                    BitConverter.GetBytes(1).CopyTo(prefix, 16);
                    Send(stream, OP_REPLY, requestId, prefix, reply);
                }
                else if (opCode == OP_MSG)
                {
                    uint flags = BitConverter.ToUInt32(body, 0);
                    int pos = 4, end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                    BsonDocument command = null;
                    var sequences = new List<BsonElement>();
                    while (pos < end)
                    {
                        if (body[pos++] == 0)
                        {
                            command = ReadDocument(body, ref pos);
                            continue;
                        }
                        int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                        int nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                        string identifier = Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4);
                        var documents = new BsonArray();
                        for (pos = nameEnd + 1; pos < sectionEnd;)
                        {
                            documents.Add(ReadDocument(body, ref pos));
                        }
                        sequences.Add(new BsonElement(identifier, documents));
                    }
                    command.AddRange(sequences);
                    BsonDocument reply = Run(command, connectionId);
                    if ((flags & 2) == 0)
                    {
                        Send(stream, OP_MSG, requestId, new byte[5], reply); // flag bits, section kind 0
                    }
                }
                else
                {
                    // Any other opcode, OP_COMPRESSED included, closes the connection without a
                    // reply, where MongoDB decodes compressed messages.
                    return;
                }
            }
        }

        static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            int length = BitConverter.ToInt32(buffer, pos);
            BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(buffer, pos, length));
            pos += length;
            return document;
        }

        void Send(Stream stream, int opCode, int responseTo, byte[] prefix, BsonDocument reply)
        {
            byte[] document = reply.ToBson();
            var message = new MemoryStream();
            foreach (int value in new[] { 16 + prefix.Length + document.Length, Interlocked.Increment(ref nextRequestId), responseTo, opCode })
            {
                message.Write(BitConverter.GetBytes(value));
            }
            message.Write(prefix);
            message.Write(document);
            stream.Write(message.ToArray());
        }

        BsonDocument Run(BsonDocument command, int connectionId)
        {
            // Only the command's own fields are read: lsid, txnNumber, readConcern and
            // writeConcern are ignored, so sessions, transactions and write concerns change
            // nothing here, unlike in MongoDB.
            string name = command.GetElement(0).Name;
            string ns = command.GetValue("$db", "admin").AsString + "." + command[0];
            try
            {
                lock (collections)
                {
                    if (!collections.TryGetValue(ns, out List<BsonDocument> collection))
                    {
                        collection = new List<BsonDocument>();
                    }
                    BsonDocument reply = Execute(name, command, collection, ns, connectionId);
                    if (collection.Count > 0)
                    {
                        collections[ns] = collection;
                    }
                    reply.Add("ok", 1.0);
                    return reply;
                }
            }
            catch (Exception e)
            {
                // Every failure, an unknown command included, is reported as code 2 BadValue,
                // whereas MongoDB gives each kind of failure its own code, such as
                // CommandNotFound.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
            }
        }

        static BsonDocument Execute(string name, BsonDocument command, List<BsonDocument> collection, string ns, int connectionId)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "connectionId", connectionId }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }
                    };
                case "insert":
                    foreach (BsonDocument document in command["documents"].AsBsonArray.Cast<BsonDocument>())
                    {
                        if (!document.Contains("_id"))
                        {
                            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        }
                        // A duplicate _id ends the command with n 0 and index 0 even when earlier
                        // documents of the batch were already added; MongoDB reports the failing
                        // document's index and counts the inserted ones.
                        if (collection.Any(d => Same(d["_id"], document["_id"])))
                        {
                            return new BsonDocument { { "n", 0 }, { "writeErrors", new BsonArray { new BsonDocument { { "index", 0 }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + ns + " dup key: " + document["_id"] } } } } };
                        }
                        collection.Add(document);
                    }
                    return new BsonDocument("n", command["documents"].AsBsonArray.Count);
                case "find":
                    // Only filter and limit are honoured: sort, projection and skip are ignored,
                    // and all matches come back in the first batch with cursor id 0, unlike
                    // MongoDB, which applies them and batches large results.
                    IEnumerable<BsonDocument> found = Query(collection, command.GetValue("filter", new BsonDocument()).AsBsonDocument);
                    int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    return Cursor(ns, limit > 0 ? found.Take(limit) : found);
                case "update":
                    int matched = 0;
                    foreach (BsonDocument update in command["updates"].AsBsonArray.Cast<BsonDocument>())
                    {
                        List<BsonDocument> targets = Query(collection, update["q"].AsBsonDocument).ToList();
                        foreach (BsonDocument target in update.GetValue("multi", false).ToBoolean() ? targets : targets.Take(1))
                        {
                            Apply(target, update["u"].AsBsonDocument);
                            matched++;
                        }
                    }
                    // nModified counts every match, changed or not, and upsert is never read, so
                    // an update that matches nothing inserts nothing; MongoDB counts only changed
                    // documents and honours upsert.
                    return new BsonDocument { { "n", matched }, { "nModified", matched } };
                case "delete":
                    int deleted = 0;
                    foreach (BsonDocument delete in command["deletes"].AsBsonArray.Cast<BsonDocument>())
                    {
                        List<BsonDocument> targets = Query(collection, delete["q"].AsBsonDocument).ToList();
                        foreach (BsonDocument target in delete["limit"].ToInt32() == 1 ? targets.Take(1) : targets)
                        {
                            collection.Remove(target);
                            deleted++;
                        }
                    }
                    return new BsonDocument("n", deleted);
                case "findAndModify":
                    // sort, fields and remove are not read, so the first match in insertion order
                    // is the one updated, and a remove request without an update fails; MongoDB
                    // honours all three.
                    BsonDocument query = command.GetValue("query", new BsonDocument()).AsBsonDocument;
                    BsonDocument original = Query(collection, query).FirstOrDefault();
                    BsonValue value = BsonNull.Value;
                    bool upserted = original == null && command.GetValue("upsert", false).ToBoolean();
                    if (upserted)
                    {
                        // An upsert starts from the query's plain equality fields.
                        original = new BsonDocument("_id", ObjectId.GenerateNewId());
                        original.AddRange(query.Where(e => !e.Name.StartsWith("$") && !e.Value.IsBsonDocument));
                        collection.Add(original);
                    }
                    if (original != null)
                    {
                        value = upserted ? BsonNull.Value : original.DeepClone();
                        Apply(original, command["update"].AsBsonDocument);
                        if (command.GetValue("new", false).ToBoolean())
                        {
                            value = original.DeepClone();
                        }
                    }
                    return new BsonDocument { { "lastErrorObject", new BsonDocument { { "n", original == null ? 0 : 1 }, { "updatedExisting", original != null && !upserted } } }, { "value", value } };
                case "aggregate":
                    IEnumerable<BsonDocument> documents = collection;
                    foreach (BsonDocument stage in command["pipeline"].AsBsonArray.Cast<BsonDocument>())
                    {
                        BsonElement step = stage.GetElement(0);
                        switch (step.Name)
                        {
                            case "$match": documents = Query(documents, step.Value.AsBsonDocument).ToList(); break;
                            case "$group": documents = Group(documents, step.Value.AsBsonDocument); break;
                            default: throw new NotSupportedException("unsupported aggregation stage " + step.Name);
                        }
                    }
                    return Cursor(ns, documents);
            }
            throw new NotSupportedException("no such command: '" + name + "'");
        }

        static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents) =>
            new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(documents.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", ns } });

        static IEnumerable<BsonDocument> Query(IEnumerable<BsonDocument> documents, BsonDocument filter) => documents.Where(d => Matches(d, filter));

        static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(element =>
            element.Name == "$and" ? element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))
            : element.Name == "$or" ? element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument))
            : MatchesCondition(Values(document, element.Name), element.Value));

        // The values that a dotted path reaches: a numeric part indexes an array, another part looks into its documents.
        static List<BsonValue> Values(BsonValue value, string path)
        {
            var found = new List<BsonValue> { value };
            foreach (string part in path.Split('.'))
            {
                var next = new List<BsonValue>();
                foreach (BsonValue current in found)
                {
                    if (current is BsonDocument document && document.TryGetValue(part, out BsonValue field))
                    {
                        next.Add(field);
                    }
                    else if (current is BsonArray array)
                    {
                        if (int.TryParse(part, out int index))
                        {
                            if (index < array.Count) next.Add(array[index]);
                        }
                        else
                        {
                            next.AddRange(array.OfType<BsonDocument>().Where(d => d.Contains(part)).Select(d => d[part]));
                        }
                    }
                }
                found = next;
            }
            return found;
        }

        static bool MatchesCondition(List<BsonValue> values, BsonValue condition)
        {
            if (!(condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$")))
            {
                return EqualsAny(values, condition);
            }
            return operators.All(op =>
            {
                switch (op.Name)
                {
                    case "$eq": return EqualsAny(values, op.Value);
                    case "$ne": return !EqualsAny(values, op.Value);
                    case "$in": return op.Value.AsBsonArray.Any(v => EqualsAny(values, v));
                    case "$nin": return !op.Value.AsBsonArray.Any(v => EqualsAny(values, v));
                    case "$exists": return (values.Count > 0) == op.Value.ToBoolean();
                    case "$lt": return Compare(values, op.Value, c => c < 0);
                    case "$lte": return Compare(values, op.Value, c => c <= 0);
                    case "$gt": return Compare(values, op.Value, c => c > 0);
                    case "$gte": return Compare(values, op.Value, c => c >= 0);
                }
                throw new NotSupportedException("unsupported query operator " + op.Name);
            });
        }

        // Equality as MongoDB has it: null also matches a missing field, and an array matches when it or one of its elements does.
        static bool EqualsAny(List<BsonValue> values, BsonValue target) =>
            target.IsBsonNull && (values.Count == 0 || values.Any(v => v.IsBsonNull))
            || values.Any(v => Same(v, target) || v is BsonArray array && array.Any(e => Same(e, target)));

        static bool Same(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric ? a.CompareTo(b) == 0 : a.Equals(b);

        static bool Compare(List<BsonValue> values, BsonValue target, Func<int, bool> test) =>
            values.SelectMany(v => v is BsonArray array ? array.AsEnumerable() : new[] { v })
                .Any(v => (v.BsonType == target.BsonType || v.IsNumeric && target.IsNumeric) && test(v.CompareTo(target)));

        static void Apply(BsonDocument document, BsonDocument update)
        {
            if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$"))
            {
                BsonValue id = document["_id"];
                document.Clear();
                document.Add("_id", id);
                document.AddRange(update.Where(e => e.Name != "_id"));
                return;
            }
            foreach (BsonElement op in update)
            {
                foreach (BsonElement field in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set":
                            BsonDocument parent = document;
                            string[] parts = field.Name.Split('.');
                            foreach (string part in parts.Take(parts.Length - 1))
                            {
                                if (!parent.Contains(part)) parent[part] = new BsonDocument();
                                // $set only walks through documents; a path part that reaches an
                                // array or a plain value throws, whereas MongoDB can also index
                                // into arrays by position.
                                parent = parent[part].AsBsonDocument;
                            }
                            parent[parts[parts.Length - 1]] = field.Value;
                            break;
                        case "$inc":
                            // $inc stores an Int32 whatever the types, truncating doubles and
                            // wrapping past the Int32 range, and takes a dotted name as one
                            // top-level field; MongoDB keeps the numeric type and follows the
                            // path.
                            document[field.Name] = document.GetValue(field.Name, 0).ToInt32() + field.Value.ToInt32();
                            break;
                        case "$pull":
                            foreach (BsonArray array in Values(document, field.Name).OfType<BsonArray>())
                            {
                                foreach (BsonValue element in array.Where(e => field.Value is BsonDocument condition && e is BsonDocument item && !condition.GetElement(0).Name.StartsWith("$")
                                    ? Matches(item, condition) : MatchesCondition(new List<BsonValue> { e }, field.Value)).ToList())
                                {
                                    array.Remove(element);
                                }
                            }
                            break;
                        default:
                            throw new NotSupportedException("unsupported update operator " + op.Name);
                    }
                }
            }
        }

        static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument spec)
        {
            var groups = new Dictionary<BsonValue, BsonDocument>();
            foreach (BsonDocument document in documents)
            {
                BsonValue key = Evaluate(spec["_id"], document);
                // Keys match by BsonValue equality, so Int32 1 and Double 1.0 make separate
                // groups, where MongoDB puts equal numbers of any type into one group.
                if (!groups.TryGetValue(key, out BsonDocument group))
                {
                    groups[key] = group = new BsonDocument("_id", key);
                }
                foreach (BsonElement field in spec.Where(e => e.Name != "_id"))
                {
                    BsonElement accumulator = field.Value.AsBsonDocument.GetElement(0);
                    BsonValue value = Evaluate(accumulator.Value, document);
                    BsonValue current = group.GetValue(field.Name, null);
                    switch (accumulator.Name)
                    {
                        case "$sum":
                            BsonValue sum = current ?? new BsonInt32(0);
                            if (value.IsNumeric)
                            {
                                sum = sum.IsInt32 && value.IsInt32 && sum.AsInt32 + (long)value.AsInt32 is long total && total == (int)total ? new BsonInt32((int)total)
                                    : sum.IsDouble || value.IsDouble ? new BsonDouble(sum.ToDouble() + value.ToDouble()) : (BsonValue)new BsonInt64(sum.ToInt64() + value.ToInt64());
                            }
                            group[field.Name] = sum;
                            break;
                        case "$min":
                            group[field.Name] = current == null || current.IsBsonNull || !value.IsBsonNull && value.CompareTo(current) < 0 ? value : current;
                            break;
                        case "$push":
                            if (current == null) group[field.Name] = current = new BsonArray();
                            current.AsBsonArray.Add(value);
                            break;
                        default:
                            throw new NotSupportedException("unsupported accumulator " + accumulator.Name);
                    }
                }
            }
            return groups.Values.ToList();
        }

        static BsonValue Evaluate(BsonValue expression, BsonDocument document)
        {
            if (expression is BsonDocument fields)
            {
                // Operator expressions such as {$concat: [...]} are not evaluated but copied as a
                // document with a field named after the operator; MongoDB computes them.
                return new BsonDocument(fields.Select(f => new BsonElement(f.Name, Evaluate(f.Value, document))));
            }
            if (expression.IsString && expression.AsString == "$$ROOT")
            {
                return document.DeepClone();
            }
            if (expression.IsString && expression.AsString.StartsWith("$"))
            {
                return Values(document, expression.AsString.Substring(1)).FirstOrDefault() ?? BsonNull.Value;
            }
            return expression;
        }
    }
}
