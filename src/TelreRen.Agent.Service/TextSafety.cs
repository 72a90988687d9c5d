using System.Globalization;
using System.Security.Cryptography;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.SafetyAlerts;

namespace TelreRen.Agent.Windows;

/// <summary>
/// The service's text-safety layer. A text is checked only while monitoring is active and its surface's area is
/// consented; it is scored by the installed text model, and the alert policy decides. A LOW is counted on this
/// computer and never uploaded; a higher level is sealed to every recipient and sent, and its context is held for
/// the parent to ask for.
/// </summary>
public sealed class TextSafety : IBrowserTextSafety
{
    private readonly AgentHost _host;
    private readonly ILocalAlertStore _store;
    private readonly HashSet<string> _answered = [];

    public TextSafety(AgentHost host, ILocalAlertStore store)
    {
        _host = host;
        _store = store;
        host.MonitoringApplied += state => AnswerContextRequestsAsync(state).GetAwaiter().GetResult();
    }

    /// <summary>The store for this platform: sealed with DPAPI (LocalMachine) on Windows, in memory elsewhere.</summary>
    public static ILocalAlertStore LocalStore(string dataDirectory) => OperatingSystem.IsWindows()
        ? new SealedAlertStore(Path.Combine(dataDirectory, "alerts.bin"),
            bytes => ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine),
            bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine))
        : new MemoryAlertStore();

    public BrowserTextVerdict Check(string text, string surface)
    {
        var state = _host.Monitoring;
        var area = MonitoringAreas.ForSurface(surface);
        if (!state.MonitoringActive || !MonitoringAreas.IsConsented(state, area))
            return new BrowserTextVerdict("not_monitoring", false);

        var now = DateTimeOffset.UtcNow;
        var item = new TextItem(Guid.NewGuid().ToString("N"), text, now.ToUnixTimeMilliseconds(), "child");
        var result = TextScoring.Score(_host.TextScorer, [(item.Id, item.Text)], state.TesterChannel).Single();
        if (result.Degraded is { } reason)
            return new BrowserTextVerdict(reason == "text_runtime_unavailable" ? "unavailable" : "degraded", false);

        var context = ContextAnalysis.Analyse(item, result);
        var decision = AlertPolicy.Decide(new PolicyInput(result.Categories, context,
            new FamilyPolicy(state.Sensitivity, state.TesterChannel), result.Calibrated, Suppressed: false));
        if (decision.Level == AlertLevel.Low)
        {
            _store.CountLow(decision.Category!, $"{ISOWeek.GetYear(now.UtcDateTime)}-W{ISOWeek.GetWeekOfYear(now.UtcDateTime):00}");
            return new BrowserTextVerdict("ok", false);
        }

        if (!AlertPolicy.IsUploaded(decision)) return new BrowserTextVerdict("ok", false);

        var score = result.Categories[decision.Category!];
        var payload = new AlertPayload
        {
            EventId = Guid.NewGuid().ToString("N"),
            Kind = "text",
            Category = decision.Category!,
            Level = decision.Level!,
            Secondary = decision.Secondary,
            Child = new ChildIdentity(state.Consent?.ChildProfileId ?? "", ""),
            Source = new SourceInfo("browser", surface),
            OccurredAt = item.At,
            DetectedAt = now.ToUnixTimeMilliseconds(),
            ReasonCodes = decision.ReasonCodes,
            Context = [new ContextLine("child", text, "child", item.At)],
            ConfidenceBand = score >= 0.9 ? "high" : score >= 0.8 ? "medium" : "low",
            Validated = decision.Validated,
            ModelIds = result.ModelIds,
            ContextExpandable = true,
        };
        _store.PurgeExpired(now.ToUnixTimeMilliseconds());
        _store.SaveContext(payload.EventId, [item], item.Id, now.AddDays(state.RetentionDays).ToUnixTimeMilliseconds(), area);
        var envelopes = AlertEnvelope.SealForAll(payload.ToUtf8(), state.Recipients, payload.EventId);
        var upload = _host.UploadAlertAsync(new AlertUpload(payload.EventId, payload.Level, "alert", 0, "", envelopes, area))
            .GetAwaiter().GetResult();
        return new BrowserTextVerdict("ok", upload.Stored > 0);
    }

    /// <summary>Each context request is answered once: with the held context sealed to every recipient, or as
    /// unavailable when this computer no longer holds it.</summary>
    private async Task AnswerContextRequestsAsync(MonitoringState state)
    {
        _store.PurgeExpired(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        foreach (var request in state.ContextRequests.Where(request => !_answered.Contains(request.RequestId)))
        {
            if (_store.LoadContext(request.EventId) is not { } held)
            {
                await _host.ContextUnavailableAsync(request.RequestId).ConfigureAwait(false);
            }
            else
            {
                var lines = held.Conversation.Select(line => new ContextLine("child", line.Text, line.Author, line.At)).ToList();
                var envelopes = AlertEnvelope.SealForAll(new ContextPayload(request.EventId, lines).ToUtf8(), state.Recipients, request.EventId, "context", 1);
                await _host.UploadAlertAsync(new AlertUpload(request.EventId, "", "context", 1, request.RequestId, envelopes, held.Area)).ConfigureAwait(false);
            }

            _answered.Add(request.RequestId);
        }
    }
}
