/*
 * Undoes the install as a fixed list of steps, each returning a StepOutcome of Done, Warn with a
 * reason, or Skip, so expected failures are reported rather than thrown. Every step works through
 * the same ISetupSystem, which lets the dry run and tests drive it. The order carries
 * dependencies: service and helper processes are ended before the install directory is deleted,
 * and the data directory, which holds the DNS and browser-policy records, is removed last and only
 * when removeLink is set.
 */
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Puts a computer back the way it was before the install. It asks about nothing.
/// </summary>
internal sealed class Uninstaller
{
    private readonly ISetupSystem _system;
    private readonly bool _removeLink;
    private readonly Action<string> _log;

    public Uninstaller(ISetupSystem system, bool removeLink, Action<string>? log = null)
    {
        _system = system;
        _removeLink = removeLink;
        // A no-op logger lets every step call _log without null checks.
        _log = log ?? (_ => { });
        // Each step pairs an id and a text key with its action; only RemoveFilesAsync uses the
        // cancellation token, the others run synchronously and wrap their outcome in a finished
        // task.
        Steps =
        [
            new("service", "uninstall.service", _ => Task.FromResult(RemoveService())),
            new("dns", "uninstall.dns", _ => Task.FromResult(RestoreDns())),
            new("browser", "uninstall.browser", _ => Task.FromResult(RestoreBrowserPolicies())),
            new("helper", "uninstall.helper", _ => Task.FromResult(RemoveHelper())),
            new("files", "uninstall.files", RemoveFilesAsync),
            new("settings", "uninstall.settings", _ => Task.FromResult(RemoveSettings())),
            new("link", "uninstall.link", _ => Task.FromResult(RemoveLink()))
        ];
    }

    public IReadOnlyList<SetupStep> Steps { get; }

    private StepOutcome RemoveService()
    {
        // Nothing to stop or delete when no service is registered.
        if (_system.QueryService() is ServiceState.Missing) return StepOutcome.Done("no service was installed");

        // The service gets up to 30s to stop.
        try { _system.StopService(TimeSpan.FromSeconds(30)); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            // A service that wedges at stopping still answers sc.exe delete below, which removes the entry once the last handle closes.
            _log($"The service did not stop cleanly: {ex.Message}");
        }

        // A service process still running after the stop is ended so that its files are released.
        foreach (RunningImage process in _system.ProcessesUnder(_system.InstallDirectory).Where(item => string.Equals(Path.GetFileName(item.Image), Names.ServiceExe, StringComparison.OrdinalIgnoreCase)))
        {
            _system.Kill(process.ProcessId, TimeSpan.FromSeconds(30));
        }

        ProcessResult outcome = _system.Run(ServiceCommands.Sc, ServiceCommands.Delete(), TimeSpan.FromSeconds(30));
        // A failed delete is reported as a warning carrying sc.exe's summary rather than thrown.
        return outcome.Ok ? StepOutcome.Done("service removed") : StepOutcome.Warn($"sc.exe delete: {outcome.Summary}");
    }

    private StepOutcome RestoreDns()
    {
        string backup = Path.Combine(_system.DataDirectory, DnsBackup.FileName);
        var warnings = new List<string>();
        IReadOnlyList<DnsAdapter> previous;
        // Only malformed JSON is caught here; the record then counts as empty and the leftover
        // scan below still runs.
        try { previous = DnsBackup.Read(backup); }
        catch (System.Text.Json.JsonException ex)
        {
            previous = [];
            warnings.Add($"the DNS record could not be read ({ex.Message})");
        }
        foreach (DnsAdapter adapter in previous)
        {
            try
            {
                // Entries recorded with no servers are skipped, since SetDns would be given
                // nothing to set.
                if (adapter.Servers.Count > 0)
                {
                    _system.SetDns(adapter.InterfaceIndex, adapter.Servers);
                    _log($"Restored DNS on {adapter.InterfaceAlias} ({adapter.Family}).");
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException) { warnings.Add($"{adapter.InterfaceAlias}: {ex.Message}"); }
        }
        // The record is deleted even when some adapters failed; those failures stay in warnings.
        _system.DeleteFile(backup);

        // Whatever DnsBackup.Leftovers still finds is set back to automatic, also when no record was found.
        try
        {
            // The outer catch covers ReadDns or Leftovers failing; the inner one lets one
            // adapter's reset fail without stopping the others.
            foreach (DnsAdapter adapter in DnsBackup.Leftovers(_system.ReadDns()))
            {
                try
                {
                    _system.ResetDns(adapter.InterfaceIndex);
                    _log($"{adapter.InterfaceAlias}: DNS set back to automatic.");
                }
                catch (IOException ex) { warnings.Add($"{adapter.InterfaceAlias}: {ex.Message}"); }
            }
        }
        catch (IOException ex) { warnings.Add(ex.Message); }

        // Any warning turns the whole step into Warn; otherwise the count includes recorded
        // adapters with no servers, e.g. three recorded with one empty gives "3 adapter setting(s)
        // restored".
        return warnings.Count > 0
            ? StepOutcome.Warn(string.Join("; ", warnings))
            : StepOutcome.Done(previous.Count == 0 ? "no recorded DNS settings" : $"{previous.Count} adapter setting(s) restored");
    }

    private StepOutcome RestoreBrowserPolicies()
    {
        // Both record files live in the data directory, so this must run before RemoveLink deletes
        // it.
        var manager = new BrowserPolicyManager(_system.Policies, Path.Combine(_system.DataDirectory, "browser-policies-before-telreren.json"), Path.Combine(_system.DataDirectory, "browser-policies-set-by-service.json"), _log);
        try
        {
            int restored = manager.RestoreEverythingRecorded();
            return StepOutcome.Done($"{restored} value(s) put back");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return StepOutcome.Warn($"Browser policies could not be restored: {ex.Message}");
        }
    }

    private StepOutcome RemoveHelper()
    {
        // The desktop helper runs as a scheduled task; its registration is removed when it exists.
        if (_system.Run(HelperTask.Schtasks, HelperTask.Query(), TimeSpan.FromSeconds(30)).Ok)
        {
            // A failed query is taken to mean there is no task; a failed delete returns before any
            // process is ended.
            ProcessResult deleted = _system.Run(HelperTask.Schtasks, HelperTask.Delete(), TimeSpan.FromSeconds(30));
            if (!deleted.Ok) return StepOutcome.Warn($"The desktop helper task could not be removed: {deleted.Summary}");
        }

        // Anything still running from the install directory keeps its files locked, so it is ended before they are removed.
        foreach (RunningImage process in _system.ProcessesUnder(_system.InstallDirectory))
        {
            // Every process under the install directory is ended, not just the helper, each given
            // 10s.
            _system.Kill(process.ProcessId, TimeSpan.FromSeconds(10));
            _log($"Stopped {Path.GetFileName(process.Image)} (pid {process.ProcessId}).");
        }
        return StepOutcome.Done();
    }

    private async Task<StepOutcome> RemoveFilesAsync(CancellationToken cancellation)
    {
        // The service and helper may take a moment to release their files after they stop.
        Exception? last = null;
        // Up to five attempts with 2s pauses between them, about 8s of waiting at most; the fifth
        // failure skips the pause.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                _system.DeleteDirectory(_system.InstallDirectory);
                return StepOutcome.Done(_system.InstallDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                last = ex;
                if (attempt == 5) break;
                await _system.DelayAsync(TimeSpan.FromSeconds(2), cancellation).ConfigureAwait(false);
            }
        }
        // last is set here, since the loop only ends without returning after a caught exception.
        return StepOutcome.Warn($"{_system.InstallDirectory} could not be removed completely ({last!.Message}); delete it after a restart.");
    }

    private StepOutcome RemoveSettings()
    {
        // Null removes the machine variable rather than setting it empty.
        _system.SetMachineVariable(Names.ApiVariable, null);
        _system.DeleteUninstallEntry();
        return StepOutcome.Done();
    }

    private StepOutcome RemoveLink()
    {
        if (!_removeLink)
        {
            return StepOutcome.Skip("This computer's link was kept, so re-installing carries on where it left off. Removing it here would not remove the computer from the family's device list; a parent does that in the TelreRen app: menu > \"Devices\" > \"Manage device\" on this computer > \"Unlink device\".");
        }

        try
        {
            // Removes the stored credential and everything else in the data directory, including
            // the DNS and browser-policy records used by earlier steps.
            _system.DeleteDirectory(_system.DataDirectory);
            return StepOutcome.Done("the stored credential, settings and models were removed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return StepOutcome.Warn($"{_system.DataDirectory} could not be removed completely: {ex.Message}");
        }
    }
}
