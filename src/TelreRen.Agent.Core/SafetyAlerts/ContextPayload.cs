/*
 * Carries an event's context lines as a separate message keyed by eventId, using AlertPayload's
 * JSON options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

public sealed record ContextPayload(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("context")] IReadOnlyList<ContextLine> Context)
{
    [JsonPropertyName("v")] public int V => 1;
    /// <summary>
    /// Get-only, so every instance serializes with kind "context" and v 1.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind => "context";

    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, AlertPayload.Json);
}
