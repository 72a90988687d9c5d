/*
 * Defines the JSON wire form of one safety alert as an immutable record whose properties map to
 * short JSON keys. Members marked required must be set in an object initializer. The list,
 * dictionary and media members start out non-null, so they still serialize as empty values when an
 * initializer leaves them unset. The shared Json options are also used by ContextPayload, so both
 * messages are written the same way.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

public sealed record AlertPayload
{
    [JsonPropertyName("v")] public int V { get; init; } = 1;
    [JsonPropertyName("eventId")] public required string EventId { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("category")] public required string Category { get; init; }
    [JsonPropertyName("level")] public required string Level { get; init; }
    [JsonPropertyName("secondary")] public IReadOnlyList<string> Secondary { get; init; } = Array.Empty<string>();
    [JsonPropertyName("child")] public required ChildIdentity Child { get; init; }
    [JsonPropertyName("source")] public required SourceInfo Source { get; init; }
    [JsonPropertyName("occurredAt")] public long OccurredAt { get; init; }
    [JsonPropertyName("detectedAt")] public long DetectedAt { get; init; }
    [JsonPropertyName("reasonCodes")] public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
    [JsonPropertyName("context")] public IReadOnlyList<ContextLine> Context { get; init; } = Array.Empty<ContextLine>();
    [JsonPropertyName("confidenceBand")] public required string ConfidenceBand { get; init; }
    [JsonPropertyName("validated")] public bool Validated { get; init; }
    [JsonPropertyName("modelIds")] public IReadOnlyList<string> ModelIds { get; init; } = Array.Empty<string>();
    [JsonPropertyName("refs")] public IReadOnlyDictionary<string, string> Refs { get; init; } = new Dictionary<string, string>();
    [JsonPropertyName("contextExpandable")] public bool ContextExpandable { get; init; }
    /// <summary>
    /// Defaults to an AlertMedia built from "none", so a payload without media still carries a
    /// media object.
    /// </summary>
    [JsonPropertyName("media")] public AlertMedia Media { get; init; } = new("none");

    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Serializes the whole record with the shared options straight to UTF-8 bytes, returning a new
    /// array on each call.
    /// </summary>
    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Json);
}
