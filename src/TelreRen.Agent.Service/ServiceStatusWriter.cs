using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreRen.Agent.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreRen.Agent.Service;

/// <summary>
/// The service holds the real state — pairing, the watcher pipe, the DNS socket, the model scorers
/// — and writes a snapshot of it to a fixed file for the tray, which runs as the logged-on user and
/// cannot see that state on its own.
/// </summary>
/// <remarks>
/// Writes every <see cref="Interval"/> and once more on stop, marked as stopping.
/// </remarks>
public sealed class ServiceStatusWriter : BackgroundService
{
    /// <summary>
    /// Short, but a rhythm rather than a push. Published in the file (PublishedSeconds).
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    private readonly AgentHost host;
    private readonly SessionPolicyServer sessions;
    private readonly DnsForwarder forwarder;
    private readonly BrowserPolicyManager browserPolicies;
    private readonly ILogger<ServiceStatusWriter> logger;

    public ServiceStatusWriter(
        AgentHost host,
        SessionPolicyServer sessions,
        DnsForwarder forwarder,
        BrowserPolicyManager browserPolicies,
        ILogger<ServiceStatusWriter> logger)
    {
        this.host = host;
        this.sessions = sessions;
        this.forwarder = forwarder;
        this.browserPolicies = browserPolicies;
        this.logger = logger;
    }

    /// <summary>The enforcement-status path, where the tray looks first — ProgramData for the machine.</summary>
    public static string DefaultPath() => ServiceStatusFile.DefaultPath();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            Write();
            try { await Task.Delay(Interval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        // A clean stop says "stopping" rather than leaving the last "watching" standing.
        Write(stopping: true);
    }

    private void Write(bool stopping = false)
    {
        try
        {
            ServiceStatusFile.Write(new ServiceStatusSnapshot
            {
                WrittenAt = DateTimeOffset.UtcNow,
                AgentState = host.Status.State.ToString(),
                Paired = host.Settings.Pair is not null,
                TextScorer = host.TextScorer is null
                    ? AgentCheckState.Unavailable
                    : AgentCheckState.Available,
                TextScorerReason = host.TextScorer?.UnavailableReason,
                ImageAnalyzer = host.ImageAnalysisResult.EnforceableImageClassificationAvailable
                    ? AgentCheckState.Available
                    : AgentCheckState.Unavailable,
                ImageAnalyzerReason = host.ImageAnalysisResult.UnavailableReason,
                ImageCategories = host.ImageAnalysisResult.Categories
                    .Select(line => new ServiceImageCategoryStatus(
                        line.Category, line.State, line.ModelId, line.Calibrated, line.LicenseCleared, line.Reason))
                    .ToArray(),
                DnsPort = forwarder.Port,
                DnsIPv6 = forwarder.ListeningIPv6,
                ActiveDesktopSessions = sessions.Present.Select(item => item.Session).ToArray(),
                // Which browsers' private-window switches this service currently holds open.
                PrivateWindowsOpen = browserPolicies.Current.ToArray(),
                Stopping = stopping,
                PublishedSeconds = Interval.TotalSeconds
            });
        }
        catch (Exception error)
        {
            // A dashboard copy is best-effort, but a failure to publish it is logged.
            logger.LogError(error,
                "Could not publish the enforcement status snapshot to {Path}. The tray falls back to its own guess — but that guess reports FILTERING IS OFF ('can't see the machine') even while everything else here is working, and it cannot ask this machine why.",
                ServiceStatusFile.DefaultPath());
        }
    }
}
