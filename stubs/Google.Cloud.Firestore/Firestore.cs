// Stand-in for the Google Cloud Firestore client, which the package registry here does not serve.
// It holds only the members that alneVan calls and keeps each document as a JSON file
// Firestore/PROJECTID/COLLECTION/DOCID.json under the working directory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore;

public class FirestoreDb
{
    private readonly string _folder;

    private FirestoreDb(string folder)
    {
        _folder = folder;
    }

    public static FirestoreDb Create(string projectId)
    {
        return new FirestoreDb(Path.Combine("Firestore", projectId));
    }

    public CollectionReference Collection(string name)
    {
        return new CollectionReference(Path.Combine(_folder, name), new List<(string, object)>());
    }
}

public class Query
{
    protected readonly string Folder;
    private readonly List<(string path, object value)> _filters;

    internal Query(string folder, List<(string, object)> filters)
    {
        Folder = folder;
        _filters = filters;
    }

    public Query WhereEqualTo(string path, object value)
    {
        return new Query(Folder, _filters.Append((path, value)).ToList());
    }

    public async Task<QuerySnapshot> GetSnapshotAsync()
    {
        var documents = new List<DocumentSnapshot>();
        if (Directory.Exists(Folder))
        {
            foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                var doc = await new DocumentReference(file).GetSnapshotAsync();
                // Filters compare with object.Equals, so an int argument never matches a whole
                // number read back from JSON, which is a long; Firestore compares numbers by
                // value.
                if (_filters.All(f => doc.ContainsField(f.path) && Equals(doc.GetValue<object>(f.path), f.value)))
                    documents.Add(doc);
            }
        }
        return new QuerySnapshot { Documents = documents };
    }
}

public class CollectionReference : Query
{
    internal CollectionReference(string folder, List<(string, object)> filters) : base(folder, filters)
    {
    }

    public DocumentReference Document(string id)
    {
        return new DocumentReference(Path.Combine(Folder, id + ".json"));
    }
}

public class DocumentReference
{
    private readonly string _file;

    internal DocumentReference(string file)
    {
        _file = file;
    }

    public async Task<DocumentSnapshot> GetSnapshotAsync()
    {
        var id = Path.GetFileNameWithoutExtension(_file);
        if (!File.Exists(_file)) return new DocumentSnapshot(id, null);
        var text = await File.ReadAllTextAsync(_file);
        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        return new DocumentSnapshot(id, (Dictionary<string, object>)Plain(JsonConvert.DeserializeObject<JObject>(text, settings)));
    }

    /// <summary>
    /// Replaces the whole document with the given fields.
    /// </summary>
    public async Task SetAsync(object documentData)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file));
        await File.WriteAllTextAsync(_file, JsonConvert.SerializeObject(documentData, Formatting.Indented));
    }

    // Nested maps come back as Dictionary<string, object> and arrays as List<object>.
    private static object Plain(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                return obj.Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
            case JArray array:
                return array.Select(Plain).ToList();
            default:
                return ((JValue)token).Value;
        }
    }
}

public class DocumentSnapshot
{
    private readonly Dictionary<string, object> _data;

    internal DocumentSnapshot(string id, Dictionary<string, object> data)
    {
        Id = id;
        _data = data;
    }

    public string Id { get; }

    public bool Exists => _data != null;

    public Dictionary<string, object> ToDictionary()
    {
        return _data;
    }

    public bool ContainsField(string path)
    {
        return TryGet(path, out _);
    }

    /// <summary>
    /// Throws when the field is missing or holds another type.
    /// </summary>
    public T GetValue<T>(string path)
    {
        if (!TryGet(path, out var value)) throw new InvalidOperationException("Field " + path + " not found.");
        // A plain cast with no conversion, so GetValue<int> on a stored whole number throws
        // InvalidCastException, whereas the Firestore client converts it.
        return (T)value;
    }

    // A dotted path such as "stg.Packer" walks into nested maps.
    private bool TryGet(string path, out object value)
    {
        value = _data;
        foreach (var name in path.Split('.'))
        {
            if (value is not Dictionary<string, object> map || !map.TryGetValue(name, out value)) return false;
        }
        return true;
    }
}

public class QuerySnapshot
{
    public IReadOnlyList<DocumentSnapshot> Documents { get; init; }
}
