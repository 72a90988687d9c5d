using System.Text;
using TelreRen.Agent.Windows;
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.Tests;

/// <summary>The dry run with faults a test can set: adapters whose DNS cannot be changed, and a model install of its choosing.</summary>
internal sealed class Rigged(DryRunSetupSystem dry) : ISetupSystem
{
    public DryRunSetupSystem Dry => dry;
    /// <summary>
    /// Interface indexes for which SetDns throws. ReadDns and ResetDns are not affected.
    /// </summary>
    public HashSet<int> FailingDns { get; } = [];
    /// <summary>
    /// When set, replaces the dry run's model install.
    /// </summary>
    public Func<Action<ModelProgress>, CancellationToken, Task<ModelInstallResult>>? Models { get; set; }

    /// <summary>
    /// Every other member passes straight through to the dry run.
    /// </summary>
    public string InstallDirectory => dry.InstallDirectory;
    public string DataDirectory => dry.DataDirectory;
    public bool IsAdministrator => dry.IsAdministrator;
    public bool IsReal => dry.IsReal;
    public IPolicyRegistry Policies => dry.Policies;
    public ProcessResult Run(string file, IReadOnlyList<string> arguments, TimeSpan timeout) => dry.Run(file, arguments, timeout);
    public ServiceState QueryService() => dry.QueryService();
    public void StopService(TimeSpan timeout) => dry.StopService(timeout);
    public void StartService(TimeSpan timeout) => dry.StartService(timeout);
    public IReadOnlyList<RunningImage> ProcessesUnder(string directory) => dry.ProcessesUnder(directory);
    public void Kill(int processId, TimeSpan timeout) => dry.Kill(processId, timeout);
    public bool FileExists(string path) => dry.FileExists(path);
    public bool DirectoryExists(string path) => dry.DirectoryExists(path);
    public void CopyDirectory(string source, string destination) => dry.CopyDirectory(source, destination);
    public void CopyFile(string source, string destination) => dry.CopyFile(source, destination);
    public void WriteFile(string path, string text, Encoding encoding) => dry.WriteFile(path, text, encoding);
    public void DeleteDirectory(string path) => dry.DeleteDirectory(path);
    public void DeleteFile(string path) => dry.DeleteFile(path);
    public bool SecurePrivateDirectory(string path) => dry.SecurePrivateDirectory(path);
    public void GrantUsersReadAndExecute(string path) => dry.GrantUsersReadAndExecute(path);
    public void SetMachineVariable(string name, string? value) => dry.SetMachineVariable(name, value);
    public void WriteUninstallEntry(IReadOnlyDictionary<string, object> values) => dry.WriteUninstallEntry(values);
    public void DeleteUninstallEntry() => dry.DeleteUninstallEntry();
    public IReadOnlyDictionary<string, object>? ReadUninstallEntry() => dry.ReadUninstallEntry();
    public IReadOnlyDictionary<int, string> ReadNetworkCategories() => dry.ReadNetworkCategories();
    public void SetNetworkPrivate(int interfaceIndex) => dry.SetNetworkPrivate(interfaceIndex);
    public IReadOnlyList<DnsAdapter> ReadDns() => dry.ReadDns();

    public void SetDns(int interfaceIndex, IReadOnlyList<string> servers)
    {
        // Thrown before the dry run is touched, so that adapter's DNS in the dry run stays
        // unchanged.
        if (FailingDns.Contains(interfaceIndex)) throw new IOException("the adapter refused");
        dry.SetDns(interfaceIndex, servers);
    }

    public void ResetDns(int interfaceIndex) => dry.ResetDns(interfaceIndex);
    public Task<string?> CheckApiAsync(string apiUrl, CancellationToken cancellation) => dry.CheckApiAsync(apiUrl, cancellation);

    public Task<ModelInstallResult> InstallModelsAsync(Action<ModelProgress> progress, CancellationToken cancellation) =>
        Models?.Invoke(progress, cancellation) ?? dry.InstallModelsAsync(progress, cancellation);

    public bool ModelsVerified() => dry.ModelsVerified();
    public ServiceStatusSnapshot? ReadServiceStatus() => dry.ReadServiceStatus();
    public Task DelayAsync(TimeSpan wait, CancellationToken cancellation) => dry.DelayAsync(wait, cancellation);
}
