using System.ServiceProcess;
using System.Text;
using TelreRen.Agent.Windows;
using Microsoft.Win32;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Every side effect the setup performs, behind one interface so that -DryRun and the unit tests can run without touching the service, the
/// network or the registry.
/// </summary>
/// <remarks>
/// Every effect on the machine goes through this interface, so tests can swap in an in-memory fake.
/// </remarks>
internal interface ISetupSystem
{
    // ----- Where things live -------------------------------------------

    string InstallDirectory { get; }

    string DataDirectory { get; }

    // True when the installer itself is running as Administrator (it asks
    // for that with a UAC prompt because it must write under Program Files).
    bool IsAdministrator { get; }

    // True in the real program, false under the tests' fake. The fake keeps
    // its state in memory, so safety that depends on nothing being written
    // elsewhere (such as which Guard to copy out) must hold in both cases.
    bool IsReal { get; }

    // ----- Processes and the service -----------------------------------

    ProcessResult Run(string file, IReadOnlyList<string> arguments, TimeSpan timeout);

    /// <summary>
    /// Missing is one possible result, so callers cannot assume the service is installed.
    /// </summary>
    ServiceState QueryService();

    void StopService(TimeSpan timeout);

    void StartService(TimeSpan timeout);

    /// <summary>
    /// Every process whose image is inside the directory.
    /// </summary>
    IReadOnlyList<RunningImage> ProcessesUnder(string directory);

    void Kill(int processId, TimeSpan timeout);

    // ----- Files -------------------------------------------------------

    bool FileExists(string path);

    bool DirectoryExists(string path);

    void CopyDirectory(string source, string destination);

    void CopyFile(string source, string destination);

    void WriteFile(string path, string text, Encoding encoding);

    void DeleteDirectory(string path);

    /// <summary>Removes a single file.</summary>
    void DeleteFile(string path);

    // Make the install directory readable but not writable by the people
    // being supervised. True if it could be done.
    /// <summary>Restricts the directory to SYSTEM and Administrators.</summary>
    bool SecurePrivateDirectory(string path);

    // Let ordinary Windows users run a file, while they still cannot
    // replace it. The DNS helper runs this way; writing only stops them
    // from rewriting it, because running it still would.
    /// <summary>Lets ordinary users read and execute.</summary>
    void GrantUsersReadAndExecute(string path);

    void SetMachineVariable(string name, string? value);

    // ----- Uninstall entry, DNS settings, model download ---------------
    // These three call into code that is already tested. Here it becomes
    // the steps of an install: each one records its outcome, and a failure
    // in one stops only the steps built on it.

    void WriteUninstallEntry(IReadOnlyDictionary<string, object> values);

    void DeleteUninstallEntry();

    /// <summary>
    /// The result is nullable, so callers must handle getting no entry back.
    /// </summary>
    IReadOnlyDictionary<string, object>? ReadUninstallEntry();

    // Windows category per network interface index.
    /// <summary>The network category of every interface.</summary>
    IReadOnlyDictionary<int, string> ReadNetworkCategories();

    /// <summary>
    /// Takes a Windows interface index, the same kind that keys ReadNetworkCategories.
    /// </summary>
    void SetNetworkPrivate(int interfaceIndex);

    // Interfaces that carry an IP address, with the DNS servers each has.
    IReadOnlyList<DnsAdapter> ReadDns();

    /// <summary>
    /// The interface index is the same kind that keys ReadNetworkCategories.
    /// </summary>
    void SetDns(int interfaceIndex, IReadOnlyList<string> servers);

    /// <summary>
    /// Undoes SetDns for the same interface index.
    /// </summary>
    void ResetDns(int interfaceIndex);

    // Every TelreRen rule the policy editor owns.
    IPolicyRegistry Policies { get; }

    // Whether the API answers, with FastAPI's own message if not.
    /// <summary>Checks the API's health endpoint.</summary>
    Task<string?> CheckApiAsync(string apiUrl, CancellationToken cancellation);

    // Download the verified model files, reporting gigabytes as they go.
    /// <summary>Downloads the AI models, reporting progress as they arrive.</summary>
    Task<ModelInstallResult> InstallModelsAsync(Action<ModelProgress> progress, CancellationToken cancellation);

    // Whether verified model files are already in place.
    bool ModelsVerified();

    ServiceStatusSnapshot? ReadServiceStatus();

    // How long to wait between polls. Overridden with zero time in tests, so
    // nothing ever sleeps for real under the test suite.
    /// <summary>Pauses between attempts.</summary>
    Task DelayAsync(TimeSpan wait, CancellationToken cancellation);
}
