using TelreRen.Agent.Guard;
using TelreRen.Agent.Windows;
using TelreRen.Setup.Acceptance;
using TelreRen.Setup.Diagnostics;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Cancel is the zero value, so an unset choice means Cancel.
/// </summary>
internal enum MaintenanceChoice { Cancel, Repair, Uninstall }

internal enum StepStatus { Pending, Running, Done, Warning, Skipped, Failed }
