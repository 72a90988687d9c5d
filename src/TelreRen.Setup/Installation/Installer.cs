/*
 * Installs or upgrades the agent as an ordered list of named steps, each returning a StepOutcome
 * of Done, Warn, Fail or Skip. The steps check the payload and the server, stop and remove the old
 * service, copy the files, register the uninstall entry, lock down the data folder and write the
 * server address and settings. They then fetch the models, create and start the service, register
 * the desktop helper task, and finally point DNS at the service's resolver. Most effects go
 * through the injected ISetupSystem. Results a caller reads afterwards are kept in SitesFiltered,
 * SitesProblem, SitesProblemDetail and ModelsReady, and SkipModels lets a caller cut only the
 * model download short.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TelreRen.Agent.Core;
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.Installation;

internal sealed class Installer
{
    private readonly ISetupSystem _system;
    private readonly InstallOptions _options;
    private readonly Action<string> _log;

    /// <summary>
    /// Cancelling this ends only the models step, which turns it into a warning; it is linked with
    /// the step's own token inside InstallModelsAsync, and no other step observes it.
    /// </summary>
    public CancellationTokenSource SkipModels { get; } = new CancellationTokenSource();

    public Installer(ISetupSystem system, InstallOptions options, Action<string>? log = null)
    {
        _system = system;
        _options = options;
        // A missing logger becomes a no-op, so every step can call _log without a null check.
        _log = log ?? (_ => { });
        // Listed in dependency order: StopOldAsync frees the locked files before CopyAsync,
        // Configure runs the copied agent, and FilterAsync waits for the resolver of the service
        // that StartService starts.
        Steps = new[]
        {
            new SetupStep("payload", "step.payload", _ => Task.FromResult(CheckPayload())),
            new SetupStep("api", "step.api", CheckApiAsync),
            new SetupStep("stop", "step.stop", StopOldAsync),
            new SetupStep("copy", "step.copy", CopyAsync),
            new SetupStep("uninstall-entry", "step.uninstallEntry", _ => Task.FromResult(RegisterUninstall())),
            new SetupStep("data", "step.data", _ => Task.FromResult(SecureData())),
            new SetupStep("api-variable", "step.apiVariable", _ => Task.FromResult(SetApiVariable())),
            new SetupStep("configure", "step.configure", _ => Task.FromResult(Configure())),
            new SetupStep("models", "step.models", InstallModelsAsync),
            new SetupStep("service", "step.service", _ => Task.FromResult(StartService())),
            new SetupStep("helper", "step.helper", HelperAsync),
            new SetupStep("filter", "step.filter", FilterAsync)
        };
    }

    public IReadOnlyList<SetupStep> Steps { get; }
    public event Action<ModelsProgress>? ModelProgress;
    /// <summary>
    /// True only when FilterAsync reached the adapters and none of them failed; it stays false when
    /// filtering was not chosen or the resolver is not on port 53.
    /// </summary>
    public bool SitesFiltered { get; private set; }

    public FilterProblem SitesProblem { get; private set; }

    /// <summary>
    /// The port number as text for OtherPort, the joined adapter failures for SomeAdapters, and
    /// null for NotListening.
    /// </summary>
    public string? SitesProblemDetail { get; private set; }

    public string InstalledSetupPath => Path.Combine(_system.InstallDirectory, Names.SetupExe);

    public string InstalledAgentPath => AgentExe;

    /// <summary>
    /// Set only when every model installed; a busy, partial, skipped or failed download leaves it
    /// false.
    /// </summary>
    public bool ModelsReady { get; private set; }

    private string AgentExe => Path.Combine(_system.InstallDirectory, Names.AgentExe);

    /// <summary>
    /// Lives in the data directory that SecureData restricts to SYSTEM and Administrators.
    /// </summary>
    private string DnsRecordPath => Path.Combine(_system.DataDirectory, DnsBackup.FileName);

    /// <summary>
    /// The values for the Settings &gt; Apps entry. InstallDate is the local date as eight digits,
    /// year then month then day; the paths are quoted so an install directory with spaces still
    /// launches, and NoModify 0 with NoRepair 1 offers Modify (the setup without arguments) but no
    /// Repair.
    /// </summary>
    public IReadOnlyDictionary<string, object> UninstallValues() =>
        new Dictionary<string, object>
        {
            ["DisplayName"] = "TelreRen",
            ["DisplayVersion"] = _options.Version,
            ["InstallDate"] = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["Publisher"] = "TelreRen",
            ["InstallLocation"] = _system.InstallDirectory,
            ["DisplayIcon"] = Path.Combine(_system.InstallDirectory, Names.SetupExe),
            ["UninstallString"] = "\"" + Path.Combine(_system.InstallDirectory, Names.SetupExe) + "\" /uninstall",
            ["ModifyPath"] = "\"" + Path.Combine(_system.InstallDirectory, Names.SetupExe) + "\"",
            ["NoModify"] = 0,
            ["NoRepair"] = 1,
            ["Comments"] = "Parental supervision a parent set up. Visible in Services as TelreRen."
        };

    /// <summary>
    /// Returns an error message, or null when the address is acceptable; CheckApiAsync treats any
    /// non-null result as fatal.
    /// </summary>
    public static string? ValidateApiUrl(string? url) => AgentDefaults.ValidateApiBase(url);

    private StepOutcome CheckPayload()
    {
        // A payload counts only if its folder holds the service executable. CopyAsync later
        // dereferences PayloadDirectory with !, relying on this step failing first when it is
        // null.
        if (_options.PayloadDirectory is null || !_system.FileExists(Path.Combine(_options.PayloadDirectory, Names.ServiceExe)))
        {
            return StepOutcome.Fail(
                "This setup program carries no TelreRen files (a development build). Build it with "
                + "`dotnet publish src/TelreRen.Setup -c Release -r win-x64`, or start it with payload=<folder>.");
        }

        _log("Files to install: " + _options.PayloadDirectory);
        return StepOutcome.Done();
    }

    private async Task<StepOutcome> CheckApiAsync(CancellationToken cancellation)
    {
        var invalid = ValidateApiUrl(_options.ApiUrl);

        if (invalid is not null)
        {
            return StepOutcome.Fail(invalid);
        }

        // An invalid address fails the step, but an unreachable server only warns, because
        // installing can finish without it and only linking needs it.
        var problem = await _system.CheckApiAsync(_options.ApiUrl, cancellation).ConfigureAwait(false);

        if (problem is null)
        {
            return StepOutcome.Done(_options.ApiUrl);
        }

        _log(problem);
        return StepOutcome.Warn(problem + ". Installing anyway; linking needs the server.");
    }

    private async Task<StepOutcome> StopOldAsync(CancellationToken cancellation)
    {
        // Captured once before anything is stopped; it later decides whether to delete the
        // registration and what the step reports.
        var state = _system.QueryService();

        if (state != ServiceState.Missing)
        {
            _log("Stopping the TelreRen service that is already installed.");

            try
            {
                // Only InvalidOperationException and the service TimeoutException fail the step;
                // any other exception leaves this method.
                _system.StopService(TimeSpan.FromSeconds(30));
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
            {
                return StepOutcome.Fail("The running TelreRen service did not stop: " + exception.Message);
            }
        }

        // Any process whose image lies under the install directory, such as the agent or the
        // session helper, is killed so the copy can replace its files; each kill waits up to 30
        // seconds.
        var running = _system.ProcessesUnder(_system.InstallDirectory);

        foreach (var process in running)
        {
            _log($"Stopping {Path.GetFileName(process.Image)} (pid {process.ProcessId}), which uses the files being replaced.");
            _system.Kill(process.ProcessId, TimeSpan.FromSeconds(30));
        }

        if (state != ServiceState.Missing)
        {
            // Try to remove the old registration even when it stopped on its own: left behind it breaks a
            // repair the moment anything changes, and a clean delete is the only path back to working.
            var deleted = _system.Run(ServiceCommands.Sc, ServiceCommands.Delete(), TimeSpan.FromSeconds(30));
            // A failed delete is only logged; StartService then finds the service still present
            // and skips creating it.
            _log(deleted.Ok ? "Old service registration removed." : "sc.exe delete: " + deleted.Summary);
            // Windows marks a deleted service for removal and only deletes it once its last handle closes;
            // creating a service with the same name before then is refused as "already exists".
            await _system.DelayAsync(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
        }

        // Null detail only when there was no service and no process; an existing service with
        // nothing else running reports "0 process(es) stopped".
        return StepOutcome.Done(state == ServiceState.Missing && running.Count == 0
            ? null
            : $"{running.Count} process(es) stopped");
    }

    private async Task<StepOutcome> CopyAsync(CancellationToken cancellation)
    {
        // Five attempts with a 3 second wait after each of the first four failures, so at most 12
        // seconds of waiting; the log counts those four retries.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                if (attempt == 1)
                {
                    // The old folder is deleted only on the first attempt; retries copy over
                    // whatever is already there.
                    RemoveOldBinaries();
                }

                // The folder already exists for a reinstall or upgrade that could not delete everything,
                // so the copy has to merge rather than refuse the directory being there.
                _system.CopyDirectory(_options.PayloadDirectory!, _system.InstallDirectory);

                // The setup program is placed next to the service so the uninstall and modify
                // entries point at a real file.
                var destination = Path.Combine(_system.InstallDirectory, Names.SetupExe);
                var source = _options.SetupExecutable;

                // Skipped when setup already runs from the destination, comparing full paths
                // case-insensitively as Windows paths compare, so it never copies its own running
                // file onto itself.
                if (source is not null
                    && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    _system.CopyFile(source, destination);
                }

                _log("Files copied to " + _system.InstallDirectory + ".");
                return StepOutcome.Done(_system.InstallDirectory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The fifth IO or access failure ends the step as Fail with the last exception's
                // message.
                if (attempt == 5)
                {
                    return StepOutcome.Fail("Could not copy the files to " + _system.InstallDirectory + ": " + exception.Message);
                }

                _log($"A file is still in use; retrying in 3 seconds ({attempt} of 4).");
                await _system.DelayAsync(TimeSpan.FromSeconds(3), cancellation).ConfigureAwait(false);
            }
        }

        // Unreachable: the loop returns on success or on the fifth failure.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Nothing is done when the folder does not exist yet, as on a first install.
    /// </summary>
    private void RemoveOldBinaries()
    {
        if (!_system.DirectoryExists(_system.InstallDirectory))
        {
            return;
        }

        try
        {
            _system.DeleteDirectory(_system.InstallDirectory);
            _log("Previous files removed from " + _system.InstallDirectory + ".");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Leave the rest of the reinstall or upgrade in place rather than stopping on one stuck file.
            _log("Some previous files could not be removed (" + exception.Message + "); copying over them.");
        }
    }

    /// <summary>
    /// Turns an IO or JSON failure into an empty map, so callers treat unreadable categories as no
    /// networks; keys are interface indices and values are category names such as "Private" and
    /// "Public".
    /// </summary>
    private IReadOnlyDictionary<int, string> SafeCategories()
    {
        try
        {
            return _system.ReadNetworkCategories();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            _log("Could not read the network categories (" + exception.Message + ").");
            return new Dictionary<int, string>();
        }
    }

    // Windows sometimes sets a network back to Public after the DNS change, so the connections that were Private before
    // the change are double-checked a few times after it, and put back when they turned.
    private async Task KeepNetworksPrivateAsync(IReadOnlyDictionary<int, string> before, IReadOnlyDictionary<int, string> recorded, CancellationToken cancellation)
    {
        // The union of interfaces that were Private in this run's snapshot or in the recorded one.
        // For example, before {3: Private, 7: Public} and recorded {7: Private} give {3, 7};
        // duplicate keys from Concat collapse in the set.
        var wanted = before.Concat(recorded).Where(item => item.Value == "Private").Select(item => item.Key).ToHashSet();

        if (wanted.Count == 0)
        {
            return;
        }

        // Five rounds with a 2 second wait before each, about 10 seconds in all, and the
        // categories are re-read every round; a network that turns Public after that is not put
        // back.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await _system.DelayAsync(TimeSpan.FromSeconds(2), cancellation).ConfigureAwait(false);

            foreach (var (index, category) in SafeCategories())
            {
                if (category == "Public" && wanted.Contains(index))
                {
                    try
                    {
                        _system.SetNetworkPrivate(index);
                        _log($"The network on interface {index} turned Public after the DNS change; set back to Private so other computers can still reach this one.");
                    }
                    catch (IOException exception)
                    {
                        // One interface failing to change is logged and does not stop the others
                        // or the step.
                        _log($"Could not set the network on interface {index} back to Private: {exception.Message}");
                    }
                }
            }
        }
    }

    private StepOutcome RegisterUninstall()
    {
        _system.WriteUninstallEntry(UninstallValues());
        _log("Registered in Settings > Apps (Add/Remove Programs) as TelreRen.");
        return StepOutcome.Done();
    }

    // The device credential lives in the data directory; another local account reading it could sign in as
    // this computer. So only SYSTEM and Administrators keep it. The models folder stays readable by members
    // of Users.
    private StepOutcome SecureData()
    {
        // The only fatal outcome here: the step fails rather than leave the credential readable.
        if (!_system.SecurePrivateDirectory(_system.DataDirectory))
        {
            return StepOutcome.Fail(
                "Could not restrict " + _system.DataDirectory + " to SYSTEM and Administrators. The device "
                + "credential would be readable by every account on this computer, so setup stops here.");
        }

        var models = Path.Combine(_system.DataDirectory, "models");
        // Runs after the restriction, so the models subfolder is opened up again for Users alone.
        _system.GrantUsersReadAndExecute(models);
        _log(_system.DataDirectory + " restricted to SYSTEM and Administrators; " + models + " readable by Users.");
        return StepOutcome.Done();
    }

    private StepOutcome SetApiVariable()
    {
        // The address is trimmed at each use, so the machine variable, the log and the configure
        // call all get the same value.
        _system.SetMachineVariable(Names.ApiVariable, _options.ApiUrl.Trim());
        _log("Server address set to " + _options.ApiUrl.Trim() + ".");
        return StepOutcome.Done(_options.ApiUrl.Trim());
    }

    private StepOutcome Configure()
    {
        // Runs the agent just copied into the install directory, with a 60 second limit.
        var result = _system.Run(AgentExe, ["configure", "--api", _options.ApiUrl.Trim()], TimeSpan.FromSeconds(60));
        _log(result.Ok ? "Settings written." : "telreren-agent configure: " + result.Summary);

        // Not fatal: the service reads the API variable itself when no settings file is there yet.
        return result.Ok ? StepOutcome.Done() : StepOutcome.Warn("The settings file was not written (" + result.Summary + "); the service uses the server address set above.");
    }

    private async Task<StepOutcome> InstallModelsAsync(CancellationToken cancellation)
    {
        // Fires on either the caller's cancellation or SkipModels, and is disposed when the step
        // ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, SkipModels.Token);

        try
        {
            // Only the download, verify and done reports reach ModelProgress; other kinds are
            // dropped, so the bar may pause while files extract.
            var result = await _system.InstallModelsAsync(progress =>
            {
                // Downloading and verifying count toward the bar; extracting is left out of it.
                if (progress.Kind is ModelProgressKind.Downloading or ModelProgressKind.Verifying or ModelProgressKind.Done)
                {
                    ModelProgress?.Invoke(new ModelsProgress(progress.TotalDone, progress.TotalSize, progress.File));
                }
            }, linked.Token).ConfigureAwait(false);

            // Busy is checked before Succeeded, so a download already running in the service gives
            // its own warning rather than a failure list.
            if (result.Busy)
            {
                return StepOutcome.Warn("Another model download is already running (the service's own); it will finish in the background.");
            }

            if (!result.Succeeded)
            {
                // Lists each failed model as "directory: error", joined with "; ".
                var failures = string.Join("; ", result.Models.Where(model => !model.Ok)
                    .Select(model => model.Model.Directory + ": " + model.Error));

                _log("Models not complete: " + failures);
                return StepOutcome.Warn("Not all AI models could be downloaded now (" + failures + "). The service retries in the background and restarts once to load them.");
            }

            ModelsReady = true;
            return StepOutcome.Done();
        }
        catch (OperationCanceledException) when (SkipModels.IsCancellationRequested && !cancellation.IsCancellationRequested)
        {
            return StepOutcome.Warn("Left to finish in the background: the service downloads the rest a few minutes after it starts and restarts once to load them.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // A download that will not happen now is still not a failed install: the service carries the same job.
            return StepOutcome.Warn("The AI models could not be installed now (" + exception.Message + "). The service retries in the background.");
        }
    }

    private StepOutcome StartService()
    {
        var imagePath = Path.Combine(_system.InstallDirectory, Names.ServiceExe);

        // A service is created only when none is registered; an existing registration is kept as
        // it is, image path included.
        if (_system.QueryService() == ServiceState.Missing)
        {
            var created = _system.Run(ServiceCommands.Sc, ServiceCommands.Create(imagePath), TimeSpan.FromSeconds(30));

            if (!created.Ok)
            {
                return StepOutcome.Fail("The service could not be created: " + created.Summary);
            }
        }

        // Optional on Windows versions where sc.exe lacks an option; the service still runs.
        foreach (var optional in new[] { ServiceCommands.Describe(), ServiceCommands.Failure(), ServiceCommands.FailureFlag() })
        {
            var result = _system.Run(ServiceCommands.Sc, optional, TimeSpan.FromSeconds(30));

            if (!result.Ok)
            {
                _log("sc.exe " + optional[0] + ": " + result.Summary);
            }
        }

        try
        {
            // A start failure of these two kinds is fatal, since nothing is applied until the
            // service runs.
            _system.StartService(TimeSpan.FromSeconds(60));
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return StepOutcome.Fail(
                "The TelreRen service is installed but did not start (" + exception.Message + "). "
                + "Nothing is being applied on this computer until it runs.");
        }

        _log("Service installed and started.");
        return StepOutcome.Done();
    }

    private async Task<StepOutcome> HelperAsync(CancellationToken cancellation)
    {
        var helper = Path.Combine(_system.InstallDirectory, Names.SessionExe);

        // A missing helper warns only when _system.IsReal is true; otherwise registration goes
        // ahead with the path anyway.
        if (!_system.FileExists(helper) && _system.IsReal)
        {
            return StepOutcome.Warn("telreren-session.exe is missing, so application rules and screen time will NOT be applied. Site filtering is unaffected.");
        }

        // schtasks has no stdin option for file text, so the text goes through a temporary file it can read.
        var xml = Path.Combine(Path.GetTempPath(), $"telreren-helper-task-{Guid.NewGuid():N}.xml");
        // A GUID in the file name keeps runs apart, and the finally block deletes the file whether
        // registration succeeded or not.
        _system.WriteFile(xml, HelperTask.Xml(helper), HelperTask.FileEncoding);

        try
        {
            var registered = _system.Run(HelperTask.Schtasks, HelperTask.Create(xml), TimeSpan.FromSeconds(60));

            if (!registered.Ok)
            {
                return StepOutcome.Warn("The desktop helper could not be registered (" + registered.Summary + "); application rules and screen time will not apply.");
            }
        }
        finally
        {
            _system.DeleteFile(xml);
        }

        // The result of running the task is not checked; the polling below is what decides the
        // outcome.
        _system.Run(HelperTask.Schtasks, HelperTask.Run(), TimeSpan.FromSeconds(30));

        // The task starts the helper at the user's next sign-in; a session this setup found already signed
        // in is started here so the rules reach it before anyone has to log off and on again.
        for (var wait = 0; wait < 5 && !_system.ProcessesUnder(_system.InstallDirectory).Any(IsHelper); wait++)
        {
            await _system.DelayAsync(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
        }

        var instances = _system.ProcessesUnder(_system.InstallDirectory).Where(IsHelper).ToArray();

        if (instances.Length == 0 && _system.IsReal)
        {
            return StepOutcome.Warn("Registered, but not running for the signed-in user yet; application rules and screen time apply after they sign out and back in.");
        }

        // Session ids are deduplicated; helpers in sessions 1, 1 and 2 report "running in
        // session(s) 1, 2".
        return StepOutcome.Done(instances.Length == 0 ? null : "running in session(s) " + string.Join(", ", instances.Select(item => item.SessionId).Distinct()));
    }

    /// <summary>
    /// Matches by file name alone, case-insensitively, among processes already filtered to the
    /// install directory.
    /// </summary>
    private static bool IsHelper(RunningImage process) =>
        string.Equals(Path.GetFileName(process.Image), Names.SessionExe, StringComparison.OrdinalIgnoreCase);

    private async Task<StepOutcome> FilterAsync(CancellationToken cancellation)
    {
        // Not chosen means Skip with NotChosen, and SitesFiltered stays false.
        if (!_options.FilterInternet)
        {
            SitesProblem = FilterProblem.NotChosen;
            return StepOutcome.Skip(
                "DNS was not changed, so sites are not filtered on this computer. To turn it on, run "
                + InstalledSetupPath + " again and tick \"Filter this computer's internet\".");
        }

        // The service opens its resolver a few seconds after it starts; pointing DNS at nothing would break the
        // computer's internet rather than filter it.
        ServiceStatusSnapshot? status = null;

        // Polls up to 30 times at one-second intervals and stops early once the service runs with
        // any port; a port other than 53 still ends the wait and is rejected below.
        for (var wait = 0; wait < 30; wait++)
        {
            status = _system.ReadServiceStatus();

            if (status is not null && status.Running && status.DnsPort > 0)
            {
                break;
            }

            await _system.DelayAsync(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
        }

        if (status is null || !status.Running || status.DnsPort != 53)
        {
            // The service running on port 5353 gives OtherPort with detail "5353"; no status, a
            // stopped service or port 0 gives NotListening with no detail.
            SitesProblem = status is not null && status.Running && status.DnsPort > 0 ? FilterProblem.OtherPort : FilterProblem.NotListening;
            SitesProblemDetail = status is not null && status.Running && status.DnsPort > 0 ? status.DnsPort.ToString(CultureInfo.InvariantCulture) : null;
            return StepOutcome.Warn(status is not null && status.Running && status.DnsPort > 0
                ? $"The site filter is listening on port {status.DnsPort}, not 53, so this computer's DNS was NOT changed. Sites are not filtered."
                : "The service's site filter is not listening (port 53 is often held by Internet Connection Sharing), so this computer's DNS was NOT changed. Sites are not filtered.");
        }

        var before = SafeCategories();

        // The recorded categories are kept in a file in the data directory; both they and this
        // run's snapshot feed KeepNetworksPrivateAsync.
        var recorded = NetworkCategoryRecord.ReadOrWrite(
            Path.Combine(_system.DataDirectory, "network-category-before-telreren.json"), before);

        var adapters = _system.ReadDns();
        // The existing record is merged with the current adapters and rewritten only when Merge
        // returns something.
        var backup = DnsBackup.Merge(DnsBackup.Read(DnsRecordPath), adapters);

        if (backup is not null)
        {
            DnsBackup.Write(DnsRecordPath, backup);
            _log("Previous DNS settings recorded at " + DnsRecordPath + ".");
        }

        var failures = new List<string>();
        var changed = 0;

        // Adapters already pointing at the local address are skipped and not counted, so a
        // reinstall can succeed with zero changed.
        foreach (var adapter in DnsBackup.Filterable(adapters))
        {
            if (adapter.PointsAtLocal)
            {
                // Already ours (a reinstall): leave it untouched.
                continue;
            }

            try
            {
                _system.SetDns(adapter.InterfaceIndex, [adapter.LocalAddress]);
                _log($"{adapter.InterfaceAlias} ({adapter.Family}) now uses {adapter.LocalAddress}.");
                changed++;
            }
            catch (IOException exception)
            {
                failures.Add(adapter.InterfaceAlias + ": " + exception.Message);
            }
        }

        // Windows sometimes flips a network to Public by itself after the change, and it hides the computer
        // from the other computers while it does.
        if (changed > 0)
        {
            // The Private check runs only when at least one adapter was actually changed.
            await KeepNetworksPrivateAsync(before, recorded, cancellation).ConfigureAwait(false);
        }

        // Browsers carry their own encrypted DNS settings that bypass the filter unless turned off.
        var browsers = new BrowserPolicyManager(_system.Policies,
            Path.Combine(_system.DataDirectory, "browser-policies-before-telreren.json"),
            Path.Combine(_system.DataDirectory, "browser-policies-set-by-service.json"),
            _log);
        // Browser policies are applied even when some adapters failed.
        browsers.ApplyForInstaller(BrowserPolicyManager.EncryptedDnsPolicies);

        // True with zero changes as long as nothing failed, which is the case on a reinstall.
        SitesFiltered = failures.Count == 0;

        if (failures.Count > 0)
        {
            SitesProblem = FilterProblem.SomeAdapters;
            SitesProblemDetail = string.Join("; ", failures);
        }

        // Comparing with false means an unknown IPv6 state logs nothing; status cannot be null
        // here because of the check above.
        if (status.DnsIPv6 == false)
        {
            _log("The resolver is not answering on [::1]; IPv6 lookups fall back to the IPv4 resolver.");
        }

        return failures.Count == 0
            ? StepOutcome.Done($"{changed} adapter setting(s) pointed at the site filter; browsers' own encrypted DNS turned off")
            : StepOutcome.Warn("Some adapters could not be changed: " + string.Join("; ", failures));
    }

    /// <summary>A readable list of what an action is about to do, for a confirmation prompt.</summary>
    public static string Describe(IEnumerable<string> operations)
    {
        // Each operation becomes an indented "  - " line; no operations give an empty string.
        var builder = new StringBuilder();

        foreach (var operation in operations)
        {
            builder.Append("  - ").AppendLine(operation);
        }

        return builder.ToString();
    }
}
