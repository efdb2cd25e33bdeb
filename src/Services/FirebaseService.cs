using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using GSPROController.Models;

namespace GSPROController.Services
{
    /// <summary>
    /// Response from Firestore create operation
    /// </summary>
    public class FirestoreResponse
    {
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

        [JsonPropertyName("integerValue")]
        public string? IntegerValue { get; set; }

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
        [JsonPropertyName("fields")]
        public Dictionary<string, FirestoreValue>? Fields { get; set; }
    }
}
