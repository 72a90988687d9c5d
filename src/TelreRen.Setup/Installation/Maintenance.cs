/*
 * Detects an earlier install from its uninstall entry and the service, and reports this setup's
 * own version.
 */
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.Installation;

internal enum MaintenanceChoice { Cancel, Repair, Uninstall }

internal enum StepStatus { Pending, Running, Done, Warning, Skipped, Failed }

/// <summary>What repair or uninstall finds of an earlier install, and this setup's own version.</summary>
internal static class Maintenance
{
    public static InstalledCopy Detect(ISetupSystem system)
    {
        // Without an uninstall entry, the service is never queried.
        if (system.ReadUninstallEntry() is not { } entry)
        {
            return InstalledCopy.None;
        }

        // Absent names and null values both yield null.
        string? Value(string name) => entry.TryGetValue(name, out var value) ? value?.ToString() : null;
        return new InstalledCopy(true, Value("DisplayVersion"), Value("InstallDate"),
            system.QueryService() == ServiceState.Running, system.ReadServiceStatus()?.Paired == true);
    }

    public static string ThisVersion() => typeof(Maintenance).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
