namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>
/// What the alert policy produced for one event.
/// `Level` is null when nothing was emitted.
/// </summary>
public sealed record PolicyDecision(
    string? Level,
    string? Category,
    IReadOnlyList<string> Secondary,
    IReadOnlyList<string> ReasonCodes,
    bool Suppressed,
    bool OverrodeSuppression,
    bool Validated,
    string? NoAlertReason = null)
{
    /// <summary>
    /// No-alert result: null Level and Category, empty rather than null lists, both suppression
    /// flags false, and reason kept in NoAlertReason.
    /// </summary>
    public static PolicyDecision Empty(string reason, bool validated = false) =>
        new(null, null, Array.Empty<string>(), Array.Empty<string>(),
            Suppressed: false, OverrodeSuppression: false, Validated: validated, NoAlertReason: reason);
}
