using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Install, repair and uninstall share these names. Changing one means an earlier install's
/// service, task or key is no longer found.
/// </summary>
internal static class Names
{
    public const string Service = "TelreRen";
    public const string HelperTask = "TelreRen desktop helper";
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TelreRen";
    public const string ApiVariable = "TELREREN_API";

    // The programs an install carries: the installer itself, which stays
    // behind to uninstall with, the background service, and the two that
    // run alongside Windows.
    public const string SetupExe = "TelreRenSetup.exe";
    public const string ServiceExe = "telreren-service.exe";
    public const string AgentExe = "telreren-agent.exe";
    public const string SessionExe = "telreren-session.exe";

    // The description services.msc shows for the service.
    public const string ServiceDescription = "TelreRen parental supervision. Applies the rules a parent set, and reports activity to them.";
}

internal enum ServiceState { Missing, Stopped, Running, Other }
