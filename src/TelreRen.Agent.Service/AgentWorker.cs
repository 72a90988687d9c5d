/*
 * Runs the agent as a Windows background service. On start it resumes the host and starts the
 * session-policy and text-check pipe servers, then logs what is and is not working: text scoring,
 * picture OCR, family linking, the DNS listener and picture scanning. It then runs the agent loop
 * alongside a presence watcher until stopping is requested. StopAsync disposes the DNS forwarder
 * and both pipe servers before the base host stop.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using TelreRen.Agent.Core;
using TelreRen.Agent.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreRen.Agent.Service;

[SupportedOSPlatform("windows")]
public sealed class AgentWorker : BackgroundService
{
    private readonly AgentHost host;
    private readonly DnsForwarder forwarder;
    private readonly SessionPolicyServer sessions;
    private readonly AgentSettings settings;
    private readonly TextSafetyPipeServer textChecks;
    private readonly ILogger<AgentWorker> logger;

    public AgentWorker(AgentHost host, DnsForwarder forwarder, SessionPolicyServer sessions,
                       AgentSettings settings, TextSafetyPipeServer textChecks, ILogger<AgentWorker> logger)
    {
        this.host = host;
        this.forwarder = forwarder;
        this.sessions = sessions;
        this.settings = settings;
        this.textChecks = textChecks;
        this.logger = logger;
    }

    /// <summary>How often the log re-checks whether ANY desktop is watchable.</summary>
    private static readonly TimeSpan PresenceCheck = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        host.Resume();
        sessions.Start();
        // The bridge the desktop helpers ask about text through.
        textChecks.Start();

        // A non-null reason wins. The licence warning fires only when a scorer exists with
        // LicenseCleared false, so a null TextScorer logs neither warning.
        var textReason = host.TextScorer?.UnavailableReason;
        if (textReason != null)
            logger.LogWarning(
                "Game chat and browser text are NOT being checked on this computer ({Reason}). Nothing is uploaded in their place.",
                textReason);
        else if (host.TextScorer is { LicenseCleared: false } licenseReviewed)
            logger.LogWarning(
                "Text models awaiting a licence review ({Models}): they run only for tester households; elsewhere text is reported as {Code}.",
                string.Join(", ", licenseReviewed.LicenseReviewPending), "not_permitted_license_review");

        // The OCR half of "Pictures" reads text IN images — said out loud, because a missing OCR
        // module is otherwise easy to miss.
        logger.LogInformation(
            "Pictures' text (OCR): {State}; languages installed: [{Languages}].",
            host.ImageTextReader?.UnavailableReason ?? "reading " + host.ImageTextReader?.Language,
            string.Join(", ", host.ImageTextReader?.InstalledLanguages ?? Array.Empty<string>()));

        // Not linked to a family yet: say the command that actually links it.
        if (host.Status.State != AgentState.Active)
            logger.LogWarning(
                "TelreRen is installed but this computer is not linked to a family. To link it, run {Setup} again, or from an administrator Command Prompt run \"{Agent}\" pair. Nothing is being enforced or collected.",
                AgentHost.InstalledSetupPath, AgentHost.InstalledAgentPath);

        try
        {
            // A DnsPort of zero or below falls back to 53, so 0 binds 53 and 5353 binds 5353. The
            // port Start returns is the one logged.
            var port = forwarder.Start(settings.DnsPort > 0 ? settings.DnsPort : 53);
            if (forwarder.ListeningIPv6)
                logger.LogInformation(
                    "Site filtering listening on 127.0.0.1:{Port} and [::1]:{Port}.", port, port);
            else
                logger.LogWarning(
                    "Site filtering listening on 127.0.0.1:{Port} only; [::1]:{Port} could not be bound, so an adapter whose IPv6 DNS points at ::1 gets no answers.",
                    port, port);
        }
        catch (System.Net.Sockets.SocketException error)
        {
            // Only a SocketException is absorbed here, so the service keeps running without site
            // filtering. Any other exception from Start ends ExecuteAsync.
            logger.LogError(error,
                "Could not listen on the DNS port, so sites are NOT being filtered on this computer. Something else holds it — on Windows this is usually the Internet Connection Sharing service. Application rules, schedules and screen time are unaffected and still apply.");
        }

        // A null reason from WhyNotScanning means scanning is on. Missing ConfiguredBy or
        // ConfiguredAt values are filled with placeholder wording rather than left blank.
        var notScanning = settings.WhyNotScanning();
        if (notScanning is null)
            logger.LogInformation(
                "Pictures in {Folder} are checked on this computer and never sent anywhere. Chosen by {By} on {When}.",
                settings.ScanFolder, settings.ConfiguredBy ?? "somebody unrecorded", settings.ConfiguredAt ?? "a date nobody recorded");
        else
            logger.LogInformation("Pictures are NOT being checked on this computer: {Reason}.", notScanning);

        // The watcher shares the stopping token. The agent loop is awaited first, so ExecuteAsync
        // completes only after both tasks finish. If the loop returns early, the watcher keeps
        // going until cancellation.
        var watching = Task.Run(() => WatchPresenceAsync(stoppingToken), stoppingToken);
        await new AgentLoop(host).RunAsync(null, stoppingToken).ConfigureAwait(false);
        await watching.ConfigureAwait(false);
    }

    /// <summary>
    /// Logs whenever the set of watched desktop sessions goes from none to some or back: while no
    /// desktop session is watched, application rules and screen time are not being applied, and
    /// the log says so.
    /// </summary>
    private async Task WatchPresenceAsync(CancellationToken stoppingToken)
    {
        // Starting at false means nothing is logged at start when no session is watched. The
        // warning appears only after a watched session has been seen and then lost.
        var wasWatched = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Checked once per PresenceCheck, so a change can be logged up to five minutes after
            // it happens.
            var watched = sessions.AnyDesktopWatched;
            if (watched != wasWatched)
            {
                if (watched) logger.LogInformation(
                    "A desktop session is now being watched: {Who}.",
                    string.Join(", ", sessions.Present.Select(item => item.User)));
                else logger.LogWarning(
                    "No desktop session is being watched, so application rules and screen time are NOT being applied on this computer. Either nobody is logged on, or the TelreRen session helper is not running. Site filtering is unaffected.");
                // Each transition is logged once. Repeated checks with the same state stay silent.
                wasWatched = watched;
            }
            // Cancellation makes Delay throw. Breaking here lets the method finish normally
            // instead of faulting the task awaited in ExecuteAsync.
            try { await Task.Delay(PresenceCheck, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Releases the DNS socket and the pipe servers before the host stops the worker.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // These are released before base.StopAsync cancels the stopping token and waits for
        // ExecuteAsync. The order is forwarder, session server, then text-check server.
        await forwarder.DisposeAsync().ConfigureAwait(false);
        await sessions.DisposeAsync().ConfigureAwait(false);
        await textChecks.DisposeAsync().ConfigureAwait(false);
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
