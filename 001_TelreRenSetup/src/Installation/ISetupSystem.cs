using System.ServiceProcess;
using System.Text;
using TelreRen.Agent.Windows;
using Microsoft.Win32;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Every side effect the setup performs, behind one interface so that -DryRun and the unit tests can run without touching the service, the
/// network or the registry.
/// </summary>
internal interface ISetupSystem
{
    string InstallDirectory { get; }

    string DataDirectory { get; }

    bool IsAdministrator { get; }

    bool IsReal { get; }

    ProcessResult Run(string file, IReadOnlyList<string> arguments, TimeSpan timeout);

    ServiceState QueryService();

    void StopService(TimeSpan timeout);

    void StartService(TimeSpan timeout);

    /// <summary>
    /// Every process whose image is inside the directory.
    /// </summary>
    IReadOnlyList<RunningImage> ProcessesUnder(string directory);

    void Kill(int processId, TimeSpan timeout);

    bool FileExists(string path);

    bool DirectoryExists(string path);

    void CopyDirectory(string source, string destination);

    void CopyFile(string source, string destination);

    void WriteFile(string path, string text, Encoding encoding);

    void DeleteDirectory(string path);

    /// <summary>Removes a single file.</summary>
    void DeleteFile(string path);

    /// <summary>Restricts the directory to SYSTEM and Administrators.</summary>
    bool SecurePrivateDirectory(string path);

    /// <summary>Lets ordinary users read and execute.</summary>
    void GrantUsersReadAndExecute(string path);

    void SetMachineVariable(string name, string? value);

    void WriteUninstallEntry(IReadOnlyDictionary<string, object> values);

    void DeleteUninstallEntry();

    IReadOnlyDictionary<string, object>? ReadUninstallEntry();

    /// <summary>The network category of every interface.</summary>
    IReadOnlyDictionary<int, string> ReadNetworkCategories();

    void SetNetworkPrivate(int interfaceIndex);

    IReadOnlyList<DnsAdapter> ReadDns();

    void SetDns(int interfaceIndex, IReadOnlyList<string> servers);

    void ResetDns(int interfaceIndex);

    IPolicyRegistry Policies { get; }

    /// <summary>Checks the API's health endpoint.</summary>
    Task<string?> CheckApiAsync(string apiUrl, CancellationToken cancellation);

    /// <summary>Downloads the AI models, reporting progress as they arrive.</summary>
    Task<ModelInstallResult> InstallModelsAsync(Action<ModelProgress> progress, CancellationToken cancellation);

    bool ModelsVerified();

    ServiceStatusSnapshot? ReadServiceStatus();

    /// <summary>Pauses between attempts.</summary>
    Task DelayAsync(TimeSpan wait, CancellationToken cancellation);
}
