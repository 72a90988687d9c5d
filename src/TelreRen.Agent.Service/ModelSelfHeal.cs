using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using TelreRen.Agent.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace TelreRen.Agent.Service;

/// <summary>
/// The service installs the AI models its bundled manifest names, in the background: first soon
/// after start, then again every few hours whenever anything is missing.
/// </summary>
/// <remarks>
/// A failed check is tried again after six hours, forever.
/// </remarks>
public sealed class ModelSelfHeal : BackgroundService
{
    /// <summary>The first check happens soon after start — the models are the product.</summary>
    public static readonly TimeSpan FirstTry = TimeSpan.FromMinutes(2);

    /// <summary>Checked — and tried again if anything is missing — this often, forever.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    /// <summary>Another install (the tray's) was running; let it finish.</summary>
    public static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(15);

    private readonly IHostApplicationLifetime lifetime;
    private readonly IHostLifetime hostLifetime;
    private readonly ILogger<ModelSelfHeal> logger;

    public ModelSelfHeal(IHostApplicationLifetime lifetime, IHostLifetime hostLifetime,
                         ILogger<ModelSelfHeal> logger)
    {
        this.lifetime = lifetime;
        this.hostLifetime = hostLifetime;
        this.logger = logger;
    }

    /// <summary>
    /// With explicit model directories the method returns at once: nothing is checked, installed or
    /// restarted for the life of the service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = AgentSettings.Load();
        if (ModelLocations.ExplicitlyConfigured(settings))
        {
            logger.LogInformation(
                "Model directories are configured explicitly; the models under {Root} are not managed by this service.",
                ModelLocations.DefaultRoot);
            return;
        }

        // One client is shared by every pass and disposed only when ExecuteAsync ends.
        using var http = ModelInstaller.CreateHttpClient();
        var wait = FirstTry;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the check, so the first check happens FirstTry after start.
            // Cancellation while waiting ends the service quietly.
            try { await Task.Delay(wait, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // Every later wait is Interval unless a busy install shortens the next one.
            wait = Interval;

            try
            {
                var installer = new ModelInstaller(ModelManifest.Embedded(), ModelLocations.DefaultRoot, http);
                // The synchronous status check runs on the thread pool so it does not block this
                // loop's thread.
                var status = await Task.Run(() => installer.Status(true), stoppingToken).ConfigureAwait(false);
                // continue returns to the delay, which is now Interval.
                if (status.All(s => s.State == ModelState.Installed)) continue;

                logger.LogWarning(
                    "AI models need installing under {Root}: {States}. Downloading {Megabytes} MB in the background.",
                    installer.Root,
                    string.Join(", ", status.Select(s => s.Model.Directory + "=" + s.State.ToString().ToLowerInvariant())),
                    installer.Manifest.Size / 1_000_000);

                var result = await installer.InstallAsync(cancellationToken: stoppingToken).ConfigureAwait(false);
                if (result.Busy)
                {
                    logger.LogInformation("Another model install is running; trying again later.");
                    // Only the next wait is shortened. After it, wait resets to Interval at the
                    // top of the loop.
                    wait = BusyRetry;
                    continue;
                }
                foreach (var outcome in result.Models.Where(model => !model.Ok))
                    logger.LogWarning("Model {Model} could not be installed: {Error}",
                        outcome.Model.Id, outcome.Error);
                // A single activated model is enough to restart, even if others failed. Returning
                // ends the loop, so no further checks run in this process.
                if (result.Activated > 0) { RequestRestart(result); return; }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception cause) when (cause is IOException or UnauthorizedAccessException
                                              or InvalidDataException or HttpRequestException)
            {
                logger.LogWarning(cause, "The model check failed; it is tried again in {Hours} hours.", Interval.TotalHours);
            }
        }
    }

    /// <summary>
    /// A model installed into a running service stays unused until the service restarts. Under the
    /// Service Control Manager the service stops with exit code 1 so it is restarted with the models
    /// loaded. Outside the SCM there is nothing to restart, so the log says what to do.
    /// </summary>
    private void RequestRestart(ModelInstallResult result)
    {
        var installed = string.Join(", ", result.Models.Where(model => model.Activated).Select(model => model.Model.Id));
        // Both conditions must hold: the process runs under the SCM, and the host lifetime is a
        // ServiceBase whose exit code can be set.
        if (WindowsServiceHelpers.IsWindowsService() && hostLifetime is ServiceBase service)
        {
            logger.LogWarning(
                "Installed {Models}. Stopping with exit code 1 so the Service Control Manager restarts the service with the models loaded.",
                installed);
            // The code is set on the service for the SCM and on the process too, so the stop
            // counts as a failure rather than a clean exit.
            service.ExitCode = 1;
            Environment.ExitCode = 1;
            lifetime.StopApplication();
            return;
        }
        logger.LogWarning("Installed {Models}. Restart this process to load them.", installed);
    }
}
