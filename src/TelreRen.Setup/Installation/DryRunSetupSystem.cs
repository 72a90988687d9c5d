/*
 * Stands in for every machine side effect of setup. Each call appends a plain-language line to
 * Operations, and queries answer from in-memory state that earlier calls changed, so a whole run
 * can be inspected afterwards. Service state, simulated files and directories, adapters, network
 * categories and the uninstall entry are public and mutable, so a caller can stage a machine
 * before running the installer or uninstaller. Only the data directory reaches the real disk:
 * SecurePrivateDirectory creates it, and FileExists, DirectoryExists and DeleteFile fall through
 * to disk for paths under it.
 */
using System.Text;
using TelreRen.Agent.Windows;
using Microsoft.Win32;

namespace TelreRen.Setup.Installation;

/// <summary>
/// Records what a real run would do and returns canned answers, so the whole install path -- command lines, JSON, what the user is asked -- can be exercised without sc.exe registering a service, a browser policy key being written or network surgery.
/// </summary>
internal sealed class DryRunSetupSystem : ISetupSystem
{
    /// <summary>
    /// One store backs both PolicyRegistry, for inspection, and Policies, the interface view, so
    /// writes made through the interface are visible to the caller.
    /// </summary>
    private readonly InMemoryPolicyRegistry _policies = new();

    public DryRunSetupSystem(string? scratch = null, IReadOnlyList<DnsAdapter>? adapters = null)
    {
        // A GUID in N format (32 hex digits, no hyphens) gives each run without a scratch path its
        // own folder under the temp directory.
        DataDirectory = scratch ?? Path.Combine(Path.GetTempPath(), $"telreren-setup-dryrun-{Guid.NewGuid():N}");
        // Without a list, the machine has two Wi-Fi entries sharing interface 12, one per family,
        // plus a loopback IPv6 entry; a given list is copied, so SetDns and ResetDns edit the
        // copy.
        Adapters = adapters?.ToList() ??
        [
            new(12, "Wi-Fi", "IPv4", ["192.168.1.1"]),
            new(12, "Wi-Fi", "IPv6", ["fd00::1"]),
            new(1, "Loopback Pseudo-Interface 1", "IPv6", ["fec0:0:0:ffff::1", "fec0:0:0:ffff::2", "fec0:0:0:ffff::3"])
        ];
    }

    public List<string> Operations { get; } = [];

    /// <summary>
    /// Keyed by bare file name and case-insensitively, so an answer staged for sc.exe also serves a
    /// full path ending in SC.EXE.
    /// </summary>
    public Dictionary<string, ProcessResult> Answers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<DnsAdapter> Adapters { get; }

    public InMemoryPolicyRegistry PolicyRegistry => _policies;

    public ServiceState Service { get; set; } = ServiceState.Missing;

    public string InstallDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TelreRen");

    public string DataDirectory { get; }

    public bool IsAdministrator => true;

    public bool IsReal => false;

    public IPolicyRegistry Policies => _policies;

    public List<RunningImage> Running { get; } = [];

    /// <summary>
    /// Starts as a fresh unenrolled snapshot; set another snapshot or null before a run to change
    /// what ReadServiceStatus returns.
    /// </summary>
    public ServiceStatusSnapshot? Status { get; set; } = new()
    {
        WrittenAt = DateTimeOffset.UtcNow,
        Age = TimeSpan.FromSeconds(1),
        AgentState = "Unenrolled",
        DnsPort = 53,
        DnsIPv6 = true,
    };

    public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Directories { get; } = new(StringComparer.OrdinalIgnoreCase);

    private void Note(string operation) => Operations.Add(operation);

    public ProcessResult Run(string file, IReadOnlyList<string> arguments, TimeSpan timeout)
    {
        Note($"run {Path.GetFileName(file)} {string.Join(' ', arguments.Select(Quote))}");
        // A program with no staged answer reports exit code 0 with empty output.
        return Answers.TryGetValue(Path.GetFileName(file), out ProcessResult? answer) ? answer : new(0, string.Empty, string.Empty);
    }

    private static string Quote(string argument) => argument.Contains(' ') ? $"\"{argument}\"" : argument;

    public ServiceState QueryService() => Service;

    public void StopService(TimeSpan timeout)
    {
        Note("stop service TelreRen");
        Service = ServiceState.Stopped;
    }

    public void StartService(TimeSpan timeout)
    {
        Note("start service TelreRen");
        Service = ServiceState.Running;
    }

    /// <summary>Lists the simulated processes whose image is inside the directory and ends none of them.</summary>
    public IReadOnlyList<RunningImage> ProcessesUnder(string directory) => Running.Where(item => item.Image.StartsWith(directory.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>Records the kill and drops the process, which is all a dry run can know -- it never had a real process to wait for.</summary>
    public void Kill(int processId, TimeSpan timeout)
    {
        Note($"end process {processId}");
        Running.RemoveAll(item => item.ProcessId == processId);
    }

    /// <summary>
    /// Read as Files.Contains(path) || (under DataDirectory &amp;&amp; on disk), since &amp;&amp;
    /// binds tighter. CopyFile and WriteFile add nothing to Files, so their targets stay absent
    /// here.
    /// </summary>
    public bool FileExists(string path) => Files.Contains(path) || path.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    /// <summary>
    /// The simulated set holds paths without a trailing backslash, so the lookup trims one first.
    /// </summary>
    public bool DirectoryExists(string path) => Directories.Contains(Trim(path)) || path.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase) && Directory.Exists(path);

    /// <summary>
    /// Test hook: returning true for a source and destination makes CopyDirectory throw as if the
    /// destination were locked, before anything is recorded.
    /// </summary>
    public Func<string, string, bool>? FailCopy { get; set; }

    public void CopyDirectory(string source, string destination)
    {
        if (FailCopy?.Invoke(source, destination) == true) throw new IOException($"{destination} is in use");
        Note($"copy {source}\\* -> {destination}");
        Directories.Add(Trim(destination));
        // Mirrors nested entries by relative path: with source C:\src and a file C:\src\a\b.dll,
        // destination D gains D\a\b.dll.
        foreach (string directory in Under(Directories, source)) Directories.Add(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (string file in Under(Files, source)) Files.Add(Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    public void CopyFile(string source, string destination) => Note($"copy {source} -> {destination}");

    public void WriteFile(string path, string text, Encoding encoding) => Note($"write {path} ({text.Length} chars)");

    public void DeleteDirectory(string path)
    {
        Note($"delete directory {path}");
        Directories.Remove(Trim(path));
        // Only the simulated sets change; nothing is removed from disk.
        Directories.ExceptWith(Under(Directories, path));
        Files.ExceptWith(Under(Files, path));
    }

    private static string Trim(string path) => path.TrimEnd('\\');

    /// <summary>
    /// Returns a separate list, so callers can add to or remove from the same set while looping
    /// over the result.
    /// </summary>
    private static List<string> Under(IEnumerable<string> entries, string directory)
    {
        // The appended backslash keeps a sibling such as C:\App2 from matching C:\App.
        string prefix = Trim(directory) + '\\';
        return entries.Where(entry => entry.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void DeleteFile(string path)
    {
        Note($"delete file {path}");
        if (path.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Creates the data directory on disk whatever path is passed, and always reports success.
    /// </summary>
    public bool SecurePrivateDirectory(string path)
    {
        Note($"restrict {path} to SYSTEM and Administrators");
        Directory.CreateDirectory(DataDirectory); // the dry run's files really do exist somewhere
        return true;
    }

    public void GrantUsersReadAndExecute(string path) => Note($"let Users read {path}");

    public void SetMachineVariable(string name, string? value) => Note(value is null ? $"remove machine variable {name}" : $"set machine variable {name}={value}");

    public void WriteUninstallEntry(IReadOnlyDictionary<string, object> values)
    {
        // Copied into a new case-insensitive dictionary, so later changes to the caller's map do
        // not alter what ReadUninstallEntry returns.
        UninstallEntry = values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        Note($"write HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TelreRen ({string.Join(", ", values.Keys)})");
    }

    public void DeleteUninstallEntry()
    {
        UninstallEntry = null;
        Note("delete HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TelreRen");
    }

    public Dictionary<string, object>? UninstallEntry { get; set; }

    public IReadOnlyDictionary<string, object>? ReadUninstallEntry() => UninstallEntry;

    public Dictionary<int, string> NetworkCategories { get; } = [];

    /// <summary>Network categories that take effect at the next DNS change.</summary>
    public Dictionary<int, string> CategoriesAfterDnsChange { get; } = [];

    /// <summary>
    /// A copy, so the caller's snapshot does not move when SetNetworkPrivate or SetDns change
    /// categories later.
    /// </summary>
    public IReadOnlyDictionary<int, string> ReadNetworkCategories() => new Dictionary<int, string>(NetworkCategories);

    public void SetNetworkPrivate(int interfaceIndex)
    {
        NetworkCategories[interfaceIndex] = "Private";
        Note($"mark network on interface {interfaceIndex} Private");
    }

    public IReadOnlyList<DnsAdapter> ReadDns() => Adapters.ToArray();

    public void SetDns(int interfaceIndex, IReadOnlyList<string> servers)
    {
        string family = servers.Any(server => server.Contains(':')) ? "IPv6" : "IPv4";
        Note($"set DNS on interface {interfaceIndex} ({family}) to {string.Join(", ", servers)}");
        // Staged categories are applied and cleared on the next SetDns call, so a change shows up
        // once and only after DNS is touched.
        foreach (var (index, category) in CategoriesAfterDnsChange) NetworkCategories[index] = category;
        CategoriesAfterDnsChange.Clear();
        int position = Adapters.FindIndex(item => item.InterfaceIndex == interfaceIndex && item.Family == family);
        // An interface and family with no entry is recorded but changes no adapter.
        if (position >= 0) Adapters[position] = Adapters[position] with { Servers = servers.ToArray() };
    }

    public void ResetDns(int interfaceIndex)
    {
        Note($"reset DNS on interface {interfaceIndex} to automatic");
        for (int position = 0; position < Adapters.Count; position++)
        {
            // Only entries that PointsAtLocal get the placeholder; others on the same interface
            // keep their servers.
            if (Adapters[position].InterfaceIndex == interfaceIndex && Adapters[position].PointsAtLocal) Adapters[position] = Adapters[position] with { Servers = ["(automatic)"] };
        }
    }

    public Task<string?> CheckApiAsync(string apiUrl, CancellationToken cancellation)
    {
        Note($"check {apiUrl}/health (not contacted in a dry run)");
        return Task.FromResult<string?>(null);
    }

    public Task<ModelInstallResult> InstallModelsAsync(Action<ModelProgress> progress, CancellationToken cancellation)
    {
        Note("install the AI models (not downloaded in a dry run)");
        // The fractions a real download reports, so the screen's countdown can be exercised in a run with no network access.
        foreach (long received in new long[] { 0, 285_500_000, 571_000_000 })
        {
            // Reported synchronously before the task is returned: 0, half and all of 571,000,000
            // bytes.
            progress(new(ModelProgressKind.Downloading, "dry-run", "model.onnx", received, 571_000_000, received, 571_000_000, null));
        }
        return Task.FromResult(new ModelInstallResult(false, [], 0));
    }

    public bool ModelsVerified() => true;

    public ServiceStatusSnapshot? ReadServiceStatus() => Status;

    /// <summary>
    /// Completes at once, so retry loops such as the uninstaller's file removal run without
    /// sleeping.
    /// </summary>
    public Task DelayAsync(TimeSpan wait, CancellationToken cancellation) => Task.CompletedTask;
}
