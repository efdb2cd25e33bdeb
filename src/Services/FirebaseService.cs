/*
 * Reads and writes community profile documents and one release document in Firestore over its REST
 * API, translating between PublishedProfile or ReleaseInfo objects and Firestore's typed-value
 * JSON. Every request passes through SendAsync, which prefixes the documents root fixed in the
 * constructor, serializes any body and turns a non-success answer into an HttpRequestException.
 * Listing and incrementing let those exceptions reach the caller, while publishing and reading
 * release info catch them and report failure through their return values. ToFields and
 * ToPublishedProfile are the two mapping directions, built on small helpers that wrap single
 * values or unwrap them with fallbacks of empty string, zero or an empty list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GSPROController.Models;

namespace GSPROController.Services
{
    /// <summary>
    /// Community library and release info in Firestore, through its REST API. When
    /// FIRESTORE_EMULATOR_HOST (host:port) is set, the calls go to that emulator instead.
    /// </summary>
    public class FirebaseService
    {
        private const string ProjectId = "example-project";

        /// <summary>
        /// Static, so one HttpClient serves every FirebaseService instance.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        // Unset value kinds are left out, so each FirestoreValue carries only its own kind.
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _documentsUrl;

        public FirebaseService()
        {
            var emulatorHost = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST");
            var root = string.IsNullOrEmpty(emulatorHost) ? "https://firestore.googleapis.com" : "http://" + emulatorHost;
            _documentsUrl = $"{root}/v1/projects/{ProjectId}/databases/(default)/documents";
        }

        /// <summary>
        /// Throws when Firestore cannot be reached or answers an error, so the view can show it.
        /// </summary>
        public async Task<List<PublishedProfile>> GetPublishedProfilesAsync()
        {
            // A null response or one with no documents member yields an empty list rather than
            // null.
            var list = await SendAsync<FirestoreListResponse>(HttpMethod.Get, "profiles", null);
            return (list?.Documents ?? new List<FirestoreDocument>()).Select(ToPublishedProfile).ToList();
        }

        /// <summary>
        /// Sets downloads to currentDownloads + 1. Throws on failure, also for an unknown id: the
        /// exists precondition keeps Firestore from creating a document.
        /// </summary>
        public async Task IncrementDownloadCountAsync(string id, int currentDownloads)
        {
            // The new count is derived from the caller's value, not read from the server:
            // currentDownloads 41 writes integerValue "42".
            var update = new FirestoreDocument { Fields = { ["downloads"] = Integer(currentDownloads + 1) } };
            // The updateMask limits the patch to downloads, so the other profile fields stay as
            // stored; escaping the id keeps a slash in it from changing the request path.
            await SendAsync<FirestoreDocument>(HttpMethod.Patch,
                $"profiles/{Uri.EscapeDataString(id)}?updateMask.fieldPaths=downloads&currentDocument.exists=true", update);
        }

        public async Task<(bool success, string? documentId, string? error)> PublishProfileAsync(PublishedProfile profile)
        {
            try
            {
                // Posting to the collection lets Firestore choose the document id; the response
                // name is the full resource path.
                var created = await SendAsync<FirestoreResponse>(HttpMethod.Post, "profiles",
                    new FirestoreDocument { Fields = ToFields(profile) });
                // The id is the last path segment, e.g. ".../documents/profiles/abc123" gives
                // "abc123"; a missing name gives a null id with success still true.
                return (true, created?.Name?.Split('/').Last(), null);
            }
            catch (Exception ex)
            {
                // The message is usually Firestore's own error text, taken by SendAsync from the
                // error body.
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Reads releases/latest. Null on any failure.
        /// </summary>
        public async Task<ReleaseInfo?> GetReleaseInfoAsync()
        {
            try
            {
                var doc = await SendAsync<FirestoreDocument>(HttpMethod.Get, "releases/latest", null);
                if (doc == null) return null;
                // Missing text fields become "", but AppDownloadUrl stays null when the field is
                // absent or has no string value.
                return new ReleaseInfo
                {
                    AppVersion = Text(doc.Fields, "appVersion"),
                    FirmwareVersion = Text(doc.Fields, "firmwareVersion"),
                    FirmwareUrl = Text(doc.Fields, "firmwareUrl"),
                    ReleaseNotes = Text(doc.Fields, "releaseNotes"),
                    AppDownloadUrl = doc.Fields.TryGetValue("appDownloadUrl", out var url) ? url.StringValue : null
                };
            }
            catch
            {
                return null;
            }
        }

        private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body)
        {
            // path may carry its own query string, as IncrementDownloadCountAsync's does.
            using var request = new HttpRequestMessage(method, $"{_documentsUrl}/{path}");
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");

            using var response = await HttpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            // The status fallback reads e.g. "Firestore answered 404 Not Found" when the body has
            // no usable error message.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(ErrorMessage(json) ?? $"Firestore answered {(int)response.StatusCode} {response.ReasonPhrase}");
            // The JsonPropertyName attributes on the Firestore* classes map the REST field names;
            // a body of JSON null yields a null T.
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }

        // Firestore errors come as {"error":{"code":..,"message":..,"status":..}}.
        private static string? ErrorMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Any parse failure, missing property or non-string message lands in the catch and
                // yields null, so SendAsync uses its status-code text instead.
                return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Integers travel as strings, so Color {0x21, 0x96, 0xF3} becomes an arrayValue of
        /// integerValues "33", "150" and "243"; each button becomes a mapValue holding five fields.
        /// </summary>
        private static Dictionary<string, FirestoreValue> ToFields(PublishedProfile profile) => new()
        {
            ["name"] = Text(profile.Name),
            ["author"] = Text(profile.Author),
            ["simulator"] = Text(profile.Simulator),
            ["category"] = Text(profile.Category),
            ["description"] = Text(profile.Description),
            ["color"] = List(profile.Color.Select(c => Integer(c))),
            ["publishedAt"] = new FirestoreValue
            {
                TimestampValue = profile.PublishedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
            },
            ["buttons"] = List(profile.Buttons.Select(b => new FirestoreValue
            {
                MapValue = new FirestoreMapValue
                {
                    Fields = new Dictionary<string, FirestoreValue>
                    {
                        ["index"] = Integer(b.Index),
                        ["keycode"] = Integer(b.Keycode),
                        ["modifier"] = Integer(b.Modifier),
                        ["label"] = Text(b.Label),
                        ["holdMs"] = Integer(b.HoldMs)
                    }
                }
            })),
            ["downloads"] = Integer(profile.Downloads)
        };

        private static PublishedProfile ToPublishedProfile(FirestoreDocument doc)
        {
            var fields = doc.Fields;
            // The TryParse result is not checked, so a missing or unparsable timestamp leaves
            // publishedAt at DateTime.MinValue; AdjustToUniversal keeps a Z-suffixed time in UTC.
            DateTime.TryParse(fields.TryGetValue("publishedAt", out var at) ? at.TimestampValue : null,
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var publishedAt);
            return new PublishedProfile
            {
                Id = doc.Name?.Split('/').Last() ?? "",
                Name = Text(fields, "name"),
                Author = Text(fields, "author"),
                Simulator = Text(fields, "simulator"),
                Category = Text(fields, "category"),
                Description = Text(fields, "description"),
                Color = Values(fields, "color").Select(Integer).ToArray(),
                PublishedAt = publishedAt,
                Buttons = Values(fields, "buttons").Select(v => v.MapValue?.Fields ?? new()).Select(b =>
                    new ButtonMapping(Integer(b, "index"), Integer(b, "keycode"), Integer(b, "modifier"),
                        Text(b, "label"), Integer(b, "holdMs"))).ToList(),
                Downloads = Integer(fields, "downloads")
            };
        }

        private static FirestoreValue Text(string value) => new() { StringValue = value };

        /// <summary>
        /// Invariant culture keeps the text a plain number, e.g. -5 becomes "-5".
        /// </summary>
        private static FirestoreValue Integer(int value) => new() { IntegerValue = value.ToString(CultureInfo.InvariantCulture) };

        private static FirestoreValue List(IEnumerable<FirestoreValue> values) =>
            new() { ArrayValue = new FirestoreArrayValue { Values = values.ToList() } };

        private static string Text(Dictionary<string, FirestoreValue> fields, string key) =>
            fields.TryGetValue(key, out var value) ? value.StringValue ?? "" : "";

        private static int Integer(FirestoreValue value) =>
            int.TryParse(value.IntegerValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

        private static int Integer(Dictionary<string, FirestoreValue> fields, string key) =>
            fields.TryGetValue(key, out var value) ? Integer(value) : 0;

        private static IEnumerable<FirestoreValue> Values(Dictionary<string, FirestoreValue> fields, string key) =>
            fields.TryGetValue(key, out var value) ? value.ArrayValue?.Values ?? new List<FirestoreValue>() : new List<FirestoreValue>();
    }

    /// <summary>
    /// Response from Firestore create operation
    /// </summary>
    public class FirestoreResponse
    {
        /// <summary>
        /// Full resource path of the created document; the id is its last segment.
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    /// <summary>
    /// Response from Firestore list operation
    /// </summary>
    public class FirestoreListResponse
    {
        [JsonPropertyName("documents")]
        public List<FirestoreDocument>? Documents { get; set; }
    }

    /// <summary>
    /// Firestore document structure
    /// </summary>
    public class FirestoreDocument
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Stays an empty dictionary when the JSON has no fields member, so the lookup helpers can
        /// call TryGetValue directly.
        /// </summary>
        [JsonPropertyName("fields")]
        public Dictionary<string, FirestoreValue> Fields { get; set; } = new();
    }

    /// <summary>
    /// Firestore value wrapper
    /// </summary>
    public class FirestoreValue
    {
        [JsonPropertyName("stringValue")]
        public string? StringValue { get; set; }

        /// <summary>
        /// Kept as a string because Firestore's JSON carries integerValue as text; Integer converts
        /// it in both directions.
        /// </summary>
        [JsonPropertyName("integerValue")]
        public string? IntegerValue { get; set; }

        /// <summary>
        /// RFC 3339 text as written by ToFields.
        /// </summary>
        [JsonPropertyName("timestampValue")]
        public string? TimestampValue { get; set; }

        [JsonPropertyName("arrayValue")]
        public FirestoreArrayValue? ArrayValue { get; set; }

        [JsonPropertyName("mapValue")]
        public FirestoreMapValue? MapValue { get; set; }
    }

    public class FirestoreArrayValue
    {
        [JsonPropertyName("values")]
        public List<FirestoreValue>? Values { get; set; }
    }

    public class FirestoreMapValue
    {
        /// <summary>
        /// May be null; ToPublishedProfile substitutes an empty dictionary.
        /// </summary>
        [JsonPropertyName("fields")]
        public Dictionary<string, FirestoreValue>? Fields { get; set; }
    }
}
