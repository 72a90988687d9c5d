using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.SafetyAlerts;

namespace TelreRen.Agent.Windows;

/// <summary>Reading text in pictures: this build carries no OCR engine, and says so.</summary>
public sealed class ImageTextReader
{
    public string? UnavailableReason => "this build carries no OCR engine";
    public string? Language => null;
    public IReadOnlyList<string> InstalledLanguages => [];
}

/// <summary>What the on-device image models can enforce: the registry's status over the models installed, of which this build has none.</summary>
public sealed record ImageAnalysisResult(bool EnforceableImageClassificationAvailable, string? UnavailableReason, IReadOnlyList<ImageCategoryStatus> Categories);

/// <summary>The service's part of the host: the plan and monitoring state it keeps, and the server's alert calls.</summary>
public sealed partial class AgentHost : IAlertApi
{
    private string PlanPath => Path.Combine(Path.GetDirectoryName(Settings.Path)!, "plan.json");

    /// <summary>The plan in force; null while this computer has none (not linked).</summary>
    public EnforcementPlan? Plan { get; private set; }

    public MonitoringState Monitoring { get; internal set; } = MonitoringState.Inactive;

    /// <summary>Raised whenever a plan is taken into force, so that what it rules (the browsers' private windows) follows;
    /// with null when the plan is dropped, so that what it ruled is put back.</summary>
    public event Action<EnforcementPlan?>? PlanApplied;

    /// <summary>Raised with each monitoring state the server sends, so that its context requests are answered.</summary>
    public event Action<MonitoringState>? MonitoringApplied;

    private Lazy<ITextScorer?>? _textScorer;

    /// <summary>The on-device text model in settings.text_model_dir, else in the models folder's text directory;
    /// null while none is installed.</summary>
    public ITextScorer? TextScorer => (_textScorer ??= new(() =>
        OnnxTextScorer.Open(Settings.TextModelDir ?? Path.Combine(ModelLocations.DefaultRoot, "text")))).Value;

    public ImageTextReader ImageTextReader { get; } = new();

    public ImageAnalysisResult ImageAnalysisResult { get; } =
        new(false, "no on-device image model is installed", new ImageCategoryRegistry<byte[]>([]).Status());

    /// <summary>Brings back the last plan the server sent, so that a restart keeps enforcing it.</summary>
    public void Resume()
    {
        if (Settings.Pair is not null && File.Exists(PlanPath))
        {
            Keep(File.ReadAllText(PlanPath), save: false);
        }
    }

    internal void Keep(string document, bool save = true)
    {
        using var parsed = JsonDocument.Parse(document);
        Plan = EnforcementPlan.Parse(parsed.RootElement);
        if (save) File.WriteAllText(PlanPath, document);
        PlanApplied?.Invoke(Plan);
    }

    /// <summary>One round of plan sync. 401: the server does not know this computer; 410: a parent released it,
    /// and the pairing and the plan are dropped.</summary>
    internal async Task SyncAsync(ActionObserver? observer, CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Get, "/v1/device/plan", cancellation).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Report(observer, AgentState.Stopped, NotRecognisedMessage);
            return;
        }
        if (response.StatusCode == HttpStatusCode.Gone)
        {
            Settings.Pair = null;
            Settings.Save();
            Plan = null;
            File.Delete(PlanPath);
            PlanApplied?.Invoke(null);
            Monitoring = MonitoringState.Inactive;
            Report(observer, AgentState.Released);
            return;
        }
        Keep(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        Monitoring = await MonitoringAsync(cancellation).ConfigureAwait(false);
        MonitoringApplied?.Invoke(Monitoring);
        if (Status.State != AgentState.Active) Report(observer, AgentState.Active);
    }

    public async Task<MonitoringState> MonitoringAsync(CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/v1/device/monitoring", cancellation).ConfigureAwait(false);
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<MonitoringState>(cancellation).ConfigureAwait(false)
            ?? MonitoringState.Inactive;
    }

    public async Task<AlertUploadResult> UploadAlertAsync(AlertUpload upload, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/device/alerts", cancellation, JsonContent.Create(upload)).ConfigureAwait(false);
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AlertUploadResult>(cancellation).ConfigureAwait(false)
            ?? throw new JsonException("empty answer");
    }

    public async Task ContextUnavailableAsync(string requestId, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Post, $"/v1/device/context-requests/{Uri.EscapeDataString(requestId)}/unavailable", cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}

/// <summary>Keeps the plan in sync while this computer is linked: every poll interval, the plan and the monitoring
/// state are fetched and handed on. An unlinked computer waits; linking is the setup's.</summary>
public sealed class AgentLoop(AgentHost host)
{
    public async Task RunAsync(ActionObserver? observer, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            if (host.Settings.Pair is not null)
            {
                try
                {
                    await host.SyncAsync(observer, cancellation).ConfigureAwait(false);
                }
                catch (Exception error) when (error is HttpRequestException or JsonException
                    || error is TaskCanceledException && !cancellation.IsCancellationRequested)
                {
                    // The server cannot be reached: the last plan stays in force until it can.
                }
            }

            try { await Task.Delay(host.PollInterval, cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
