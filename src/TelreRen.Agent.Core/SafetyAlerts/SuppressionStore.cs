using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// A suppression rule: its kind and the target it applies to.
public sealed record SuppressionRule(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("target_ref")] string TargetRef);

/// A pre-scoped context retrieval request for admitted evidence. `Before` and `After`
/// are the number of prior / following evidence items to retrieve for this admitted event.
public sealed record ContextRequest(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("event_id")] string EventId,
    [property: JsonPropertyName("before")] int Before,
    [property: JsonPropertyName("after")] int After);
