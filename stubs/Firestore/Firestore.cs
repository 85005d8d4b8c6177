// Stand-in for the Google Cloud Firestore client (Google.Cloud.Firestore) and server, which cannot be had here.
// Documents are kept in memory, loaded from and saved to (after every write) the JSON file named by env var FIRESTORE_DATA
// (unset or missing = empty store): one object, keys are document paths, values the documents' fields; timestamps are ISO-8601 strings ending in Z.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore;

public sealed class FirestoreDb
{
    internal static readonly object Gate = new();
    static readonly Regex Iso = new(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?Z$");
    internal readonly Dictionary<string, Dictionary<string, object>> Docs = new();
    readonly string file = Environment.GetEnvironmentVariable("FIRESTORE_DATA");

    /// <summary>
    /// projectId is ignored here, unlike the Firestore client, which uses it to choose the project
    /// and detects it from the environment when it is null.
    /// </summary>
    public static FirestoreDb Create(string projectId = null)
    {
        var db = new FirestoreDb();
        var text = File.Exists(db.file) ? File.ReadAllText(db.file) : "";
        if (text.Trim() == "") return db;
        var root = JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
        foreach (var p in root.Properties()) db.Docs[p.Name] = (Dictionary<string, object>)FromJson(p.Value);
        return db;
    }

    /// <summary>
    /// Paths are only trimmed here. The client also checks that a collection or document path has
    /// the right number of segments and throws when it does not.
    /// </summary>
    public CollectionReference Collection(string path) => new(this, path.Trim('/'));
    public DocumentReference Document(string path) => new(this, path.Trim('/'));

    internal void Save()
    {
        if (!string.IsNullOrEmpty(file)) File.WriteAllText(file, JsonConvert.SerializeObject(Docs, Formatting.Indented));
    }

    static object FromJson(JToken t) => t switch
    {
        JObject o => o.Properties().ToDictionary(p => p.Name, p => FromJson(p.Value)),
        JArray a => a.Select(FromJson).ToList(),
        _ => ((JValue)t).Value is string s && Iso.IsMatch(s) ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : ((JValue)t).Value
    };

    // a written value as Firestore stores it
    internal static object Norm(object v) => v switch
    {
        null or string or bool or ArrayUnionValue => v,
        DateTime d => d.ToUniversalTime(),
        DateTimeOffset o => o.UtcDateTime,
        Enum or sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToInt64(v),
        float or double or decimal => Convert.ToDouble(v),
        IDictionary d => d.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => Norm(d[k])),
        IEnumerable e => e.Cast<object>().Select(Norm).ToList(),
        _ => v.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => (p.Name, Value: p.GetValue(v)))
                .Concat(v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => (f.Name, Value: f.GetValue(v))))
                .ToDictionary(x => x.Name, x => Norm(x.Value))
    };

    internal static object Copy(object v) => v switch
    {
        Dictionary<string, object> d => d.ToDictionary(p => p.Key, p => Copy(p.Value)),
        List<object> l => l.Select(Copy).ToList(),
        _ => v
    };

    // the new value of a field: ArrayUnion appends missing elements to the old array, merge merges maps into the old map
    internal static object Resolve(object old, object value, bool merge)
    {
        if (value is ArrayUnionValue u)
        {
            var list = old is List<object> l ? l.ToList() : new List<object>();
            foreach (var e in u.Elements) if (!list.Any(x => Same(x, e))) list.Add(Copy(e));
            return list;
        }
        if (value is not Dictionary<string, object> map) return value;
        var result = merge && old is Dictionary<string, object> o ? o : new Dictionary<string, object>();
        foreach (var p in map) result[p.Key] = Resolve(result.GetValueOrDefault(p.Key), p.Value, merge);
        return result;
    }

    internal static bool TryGet(Dictionary<string, object> doc, string path, out object value)
    {
        value = doc;
        foreach (var name in path.Split('.'))
            if (value is Dictionary<string, object> m && m.TryGetValue(name, out var next)) value = next;
            else { value = null; return false; }
        return true;
    }

    static int Rank(object v) => v switch { null => 0, bool => 1, long or double => 2, DateTime => 3, string => 4, List<object> => 5, _ => 6 };

    internal static int Compare(object a, object b)
    {
        if (Rank(a) != Rank(b)) return Rank(a).CompareTo(Rank(b));
        return (a, b) switch
        {
            (long x, long y) => x.CompareTo(y),
            (long or double, _) => Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)),
            (string x, string y) => string.CompareOrdinal(x, y),
            (IComparable x, _) => x.CompareTo(b),
            _ => 0
        };
    }

    internal static bool Same(object a, object b) => (a, b) switch
    {
        (List<object> x, List<object> y) => x.Count == y.Count && x.Zip(y).All(p => Same(p.First, p.Second)),
        (Dictionary<string, object> x, Dictionary<string, object> y) => x.Count == y.Count && x.All(p => y.TryGetValue(p.Key, out var o) && Same(p.Value, o)),
        _ => Compare(a, b) == 0
    };
}

public class Query
{
    internal readonly FirestoreDb db;
    internal readonly string path;
    readonly List<(string Field, object Value)> filters;
    readonly List<string> orders;

    internal Query(FirestoreDb db, string path, List<(string, object)> filters = null, List<string> orders = null)
        => (this.db, this.path, this.filters, this.orders) = (db, path, filters ?? new(), orders ?? new());

    public Query WhereEqualTo(string fieldPath, object value) => new(db, path, [.. filters, (fieldPath, FirestoreDb.Norm(value))], orders);
    public Query OrderBy(string fieldPath) => new(db, path, filters, [.. orders, fieldPath]);

    public Task<QuerySnapshot> GetSnapshotAsync()
    {
        lock (FirestoreDb.Gate)
        {
            object Field(Dictionary<string, object> doc, string name) => FirestoreDb.TryGet(doc, name, out var v) ? v : null;
            var hits = db.Docs.Where(d => d.Key.StartsWith(path + "/") && d.Key.IndexOf('/', path.Length + 1) < 0
                && filters.All(f => FirestoreDb.TryGet(d.Value, f.Field, out var v) && FirestoreDb.Same(v, f.Value))
                && orders.All(o => FirestoreDb.TryGet(d.Value, o, out _)));
            var sorted = hits.OrderBy(d => 0);
            foreach (var o in orders) sorted = sorted.ThenBy(d => Field(d.Value, o), Comparer<object>.Create(FirestoreDb.Compare));
            var docs = sorted.ThenBy(d => d.Key, StringComparer.Ordinal)
                .Select(d => new DocumentSnapshot(new DocumentReference(db, d.Key), d.Value)).ToList();
            return Task.FromResult(new QuerySnapshot(docs));
        }
    }
}

public sealed class CollectionReference : Query
{
    internal CollectionReference(FirestoreDb db, string path) : base(db, path) { }

    public DocumentReference Document(string path) => new(db, this.path + "/" + path.Trim('/'));

    // documents in this collection, also missing ones that only have subcollections (as Firestore lists them)
    public IAsyncEnumerable<DocumentReference> ListDocumentsAsync()
    {
        lock (FirestoreDb.Gate)
            return db.Docs.Keys.Where(k => k.StartsWith(path + "/")).Select(k => k.Substring(path.Length + 1).Split('/')[0])
                .Distinct().Order(StringComparer.Ordinal).Select(Document).ToList().ToAsyncEnumerable();
    }
}

public sealed class DocumentReference
{
    readonly FirestoreDb db;

    internal DocumentReference(FirestoreDb db, string path) => (this.db, Path) = (db, path);

    public string Path { get; }
    public string Id => Path.Substring(Path.LastIndexOf('/') + 1);

    public CollectionReference Collection(string path) => new(db, Path + "/" + path.Trim('/'));

    public Task<DocumentSnapshot> GetSnapshotAsync()
    {
        lock (FirestoreDb.Gate) return Task.FromResult(new DocumentSnapshot(this, db.Docs.GetValueOrDefault(Path)));
    }

    /// <summary>
    /// Returns a plain Task that is already complete when the call returns, where the client
    /// returns Task&lt;WriteResult&gt;.
    /// </summary>
    public Task SetAsync(object documentData, SetOptions options = null) => Write(() =>
    {
        // Any object becomes a map of its public properties and fields, and a local DateTime is
        // converted to UTC. The client accepts only UTC DateTime values and custom types marked
        // with its Firestore attributes, and throws for the rest.
        if (FirestoreDb.Norm(documentData) is not Dictionary<string, object> data) throw new ArgumentException("documentData must be a map or an object");
        var old = options == SetOptions.MergeAll ? db.Docs.GetValueOrDefault(Path) : null;
        db.Docs[Path] = (Dictionary<string, object>)FirestoreDb.Resolve(old, data, merge: true);
    });

    public Task UpdateAsync(string field, object value) => UpdateAsync(new Dictionary<string, object> { [field] = value });

    public Task UpdateAsync(IDictionary<string, object> updates) => Write(() =>
    {
        // A missing document gives InvalidOperationException here, unlike the client, which fails
        // with an RpcException carrying StatusCode.NotFound.
        if (!db.Docs.TryGetValue(Path, out var doc)) throw new InvalidOperationException($"NOT_FOUND: No document to update: {Path}");
        foreach (var u in updates)
        {
            var names = u.Key.Split('.');
            var map = doc;
            foreach (var name in names[..^1])
            {
                if (map.GetValueOrDefault(name) is not Dictionary<string, object> next) map[name] = next = new Dictionary<string, object>();
                map = next;
            }
            map[names[^1]] = FirestoreDb.Resolve(map.GetValueOrDefault(names[^1]), FirestoreDb.Norm(u.Value), merge: false);
        }
    });

    Task Write(Action write)
    {
        try
        {
            lock (FirestoreDb.Gate) { write(); db.Save(); }
            return Task.CompletedTask;
        }
        catch (Exception ex) { return Task.FromException(ex); }
    }
}

public sealed class DocumentSnapshot
{
    readonly Dictionary<string, object> data;

    internal DocumentSnapshot(DocumentReference reference, Dictionary<string, object> data) => (Reference, this.data) = (reference, (Dictionary<string, object>)FirestoreDb.Copy(data));

    public DocumentReference Reference { get; }
    public string Id => Reference.Id;
    public bool Exists => data != null;

    /// <summary>
    /// Timestamps come back as DateTime values here, where the client yields its own Timestamp
    /// type.
    /// </summary>
    public Dictionary<string, object> ToDictionary() => (Dictionary<string, object>)FirestoreDb.Copy(data);

    public T GetValue<T>(string path)
    {
        if (data == null || !FirestoreDb.TryGet(data, path, out var v)) throw new InvalidOperationException($"Field {path} not found in document {Reference.Path}");
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        v = FirestoreDb.Copy(v);
        if (v is null or T) return (T)v;
        if (type.IsEnum) return (T)Enum.ToObject(type, v);
        if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return (T)Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        // Any other target type is filled through Newtonsoft.Json here, with no need for the
        // Firestore attributes the client requires on custom types.
        return JToken.FromObject(v).ToObject<T>();
    }
}

public sealed class QuerySnapshot : IReadOnlyList<DocumentSnapshot>
{
    internal QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents) => Documents = documents;

    public IReadOnlyList<DocumentSnapshot> Documents { get; }
    public int Count => Documents.Count;
    public DocumentSnapshot this[int index] => Documents[index];
    public IEnumerator<DocumentSnapshot> GetEnumerator() => Documents.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SetOptions
{
    public static SetOptions Overwrite { get; } = new();
    public static SetOptions MergeAll { get; } = new();
}

public static class FieldValue
{
    public static object ArrayUnion(params object[] values) => new ArrayUnionValue(values.Select(FirestoreDb.Norm).ToList());
}

sealed record ArrayUnionValue(List<object> Elements);
