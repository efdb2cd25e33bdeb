// Stand-in for Firestore's REST API, the subset that FirebaseService calls: list a collection,
// create a document with a generated id, get a document, and PATCH with updateMask and
// currentDocument.exists (a PATCH without that precondition creates the document, as Firestore
// does). Documents are kept in memory. It also stands in for the download host that release
// documents name: GET /downloads/<file> serves the files of a folder. Binds to 127.0.0.1 only.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GSPROController.Stubs;

/// <summary>
/// Request headers, including Authorization, are never read: only AllowWrites decides whether a
/// write succeeds, and every read succeeds, whereas Firestore checks the caller against its
/// security rules.
/// </summary>
public sealed class FirestoreStandIn : IDisposable
{
    private static readonly Regex DocumentsPath = new(@"^/v1/projects/([^/]+)/databases/\(default\)/documents/(.+)$");

    private readonly HttpListener _listener = new();
    private readonly string _downloadsFolder;
    private readonly SortedDictionary<string, JsonObject> _documents = new(StringComparer.Ordinal);

    public FirestoreStandIn(int port, string downloadsFolder)
    {
        _downloadsFolder = downloadsFolder;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>False answers every write as security rules that deny it would.</summary>
    public bool AllowWrites { get; set; } = true;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        int status;
        byte[] body;
        try
        {
            if (request.HttpMethod == "GET" && path.StartsWith("/downloads/"))
            {
                var file = Path.Combine(_downloadsFolder, Path.GetFileName(Uri.UnescapeDataString(path)));
                (status, body) = File.Exists(file) ? (200, File.ReadAllBytes(file)) : (404, Encoding.UTF8.GetBytes("Not found"));
                context.Response.ContentType = "application/octet-stream";
            }
            else
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var (code, json) = Documents(request.HttpMethod, path, request.QueryString, reader.ReadToEnd());
                (status, body) = (code, Encoding.UTF8.GetBytes(json.ToJsonString()));
                context.Response.ContentType = "application/json; charset=UTF-8";
            }
        }
        catch (Exception ex)
        {
            (status, body) = (400, Encoding.UTF8.GetBytes(Error(400, "INVALID_ARGUMENT", ex.Message).ToJsonString()));
        }
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private (int status, JsonObject body) Documents(string method, string path, System.Collections.Specialized.NameValueCollection query, string requestBody)
    {
        var match = DocumentsPath.Match(path);
        if (!match.Success)
            return (404, Error(404, "NOT_FOUND", $"No route for {path}"));
        var project = match.Groups[1].Value;
        var relative = match.Groups[2].Value.TrimEnd('/');
        var isCollection = relative.Split('/').Length % 2 == 1;
        var name = $"projects/{project}/databases/(default)/documents/{relative}";

        lock (_documents)
        {
            switch (method)
            {
                // Every matching document comes back in one reply and pageSize or pageToken are
                // ignored, whereas Firestore pages a listing and returns nextPageToken when more
                // remain.
                case "GET" when isCollection:
                    var listed = _documents.Where(d => d.Key.StartsWith(relative + "/") && !d.Key[(relative.Length + 1)..].Contains('/'))
                        .Select(d => (JsonNode)d.Value.DeepClone()).ToArray();
                    return (200, listed.Length == 0 ? new JsonObject() : new JsonObject { ["documents"] = new JsonArray(listed) });

                // A mask.fieldPaths query is ignored here, so the whole document is returned,
                // whereas Firestore returns only the masked fields.
                case "GET":
                    return _documents.TryGetValue(relative, out var found)
                        ? (200, (JsonObject)found.DeepClone())
                        : (404, Error(404, "NOT_FOUND", $"Document \"{name}\" not found."));

                // A documentId query parameter is ignored and a random id is always made, whereas
                // Firestore uses the given id when one is sent.
                case "POST" when isCollection:
                    if (!AllowWrites) return (403, Error(403, "PERMISSION_DENIED", "Missing or insufficient permissions."));
                    var id = NewId();
                    return (200, Store($"{relative}/{id}", $"{name}/{id}", Fields(requestBody), null));

                case "PATCH" when !isCollection:
                    if (!AllowWrites) return (403, Error(403, "PERMISSION_DENIED", "Missing or insufficient permissions."));
                    var exists = _documents.ContainsKey(relative);
                    if (query["currentDocument.exists"] is string wanted && bool.Parse(wanted) != exists)
                        return (wanted == "true" ? 404 : 409, wanted == "true"
                            ? Error(404, "NOT_FOUND", $"No document to update: {name}")
                            : Error(409, "ALREADY_EXISTS", $"Document already exists: {name}"));
                    return (200, Store(relative, name, Fields(requestBody), query.GetValues("updateMask.fieldPaths")));

                default:
                    return (400, Error(400, "INVALID_ARGUMENT", $"{method} is not supported on {name}"));
            }
        }
    }

    /// <summary>
    /// Writes the fields; with a mask only the masked fields change, and a masked field missing
    /// from the request is removed.
    /// </summary>
    private JsonObject Store(string key, string name, JsonObject fields, string[]? mask)
    {
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");
        if (!_documents.TryGetValue(key, out var document))
            _documents[key] = document = new JsonObject { ["name"] = name, ["fields"] = new JsonObject(), ["createTime"] = now };
        var stored = (JsonObject)document["fields"]!;
        if (mask == null)
            stored.Clear();
        foreach (var field in mask ?? fields.Select(f => f.Key).ToArray())
        {
            // Each mask entry is taken as a top-level field name; in Firestore a dotted path such
            // as a.b names a field inside a map.
            stored.Remove(field);
            if (fields[field] is JsonNode value)
                stored[field] = value.DeepClone();
        }
        document["updateTime"] = now;
        return (JsonObject)document.DeepClone();
    }

    private static JsonObject Fields(string requestBody) =>
        JsonNode.Parse(requestBody)?["fields"]?.AsObject() ?? new JsonObject();

    private static string NewId()
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        return new string(Enumerable.Range(0, 20).Select(_ => alphabet[Random.Shared.Next(alphabet.Length)]).ToArray());
    }

    private static JsonObject Error(int code, string status, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } };
}
