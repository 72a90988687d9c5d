/*
 * Declares the two seams for alert handling: server calls to read monitoring state, upload an
 * alert and report that context is unavailable for a request, and a device-local store that holds
 * conversation context per event alongside per-category low-level counts keyed by week.
 */
namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>Server calls for safety alerts.</summary>
public interface IAlertApi
{
    Task<MonitoringState> MonitoringAsync(CancellationToken cancellation = default);
    Task<AlertUploadResult> UploadAlertAsync(AlertUpload upload, CancellationToken cancellation = default);
    Task ContextUnavailableAsync(string requestId, CancellationToken cancellation = default);
}

/// <summary>
/// Device-local store for held alert context and low-level counts.
/// </summary>
public interface ILocalAlertStore
{
    void SaveContext(string eventId, IReadOnlyList<TextItem> conversation, string flaggedId, long expiresAt, string? area = null);
    HeldContext? LoadContext(string eventId);
    int PurgeExpired(long now);
    /// <summary>
    /// Counts are keyed by both category and a caller-supplied week key.
    /// </summary>
    void CountLow(string category, string weekKey);
    IReadOnlyDictionary<string, int> LowCounts { get; }
    void Clear();
}
