using System.Net;
using System.Text.Json;

namespace TelreRen.Setup.Installation;

// The PowerShell cmdlets the DNS work runs through, run by the Windows
// PowerShell that ships with Windows.
internal static class DnsCommands
{
    /// <summary>
    /// The full path means a powershell.exe found earlier on PATH is never the one run.
    /// </summary>
    public static string PowerShell => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// -NonInteractive makes a prompt fail rather than wait for input. -NoProfile keeps the user's
    /// profile scripts out.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string command) =>
    [
        "-NoProfile", "-NonInteractive",
        "-ExecutionPolicy", "Bypass", // cmdlets must not need the user to have set this
        "-Command", command,
    ];

    public static IReadOnlyList<string> Read() => Wrap(
        // @(...) keeps a one-element server list an array.
        "Get-DnsClientServerAddress | " +
        "Select-Object InterfaceIndex,InterfaceAlias,AddressFamily,@{n='ServerAddresses';e={@($_.ServerAddresses)}} | " +
        "ConvertTo-Json -Depth 4 -Compress");

    public static IReadOnlyList<string> Set(int interfaceIndex, IReadOnlyList<string> servers)
    {
        // An empty list cannot mean "no static servers". Reset is how an adapter is cleared.
        if (servers.Count == 0)
        {
            throw new ArgumentException("At least one server is needed.", nameof(servers));
        }

        // Validated rather than trusted: this goes straight into a command line.
        var addresses = string.Join(",", servers.Select(server => $"'{Address(server)}'"));
        // The index is an int, so it cannot add text. -ErrorAction Stop makes a failed set a
        // terminating error.
        return Wrap($"Set-DnsClientServerAddress -InterfaceIndex {interfaceIndex} -ServerAddresses @({addresses}) -ErrorAction Stop");
    }

    // Back to whatever the adapter was getting before any of this. The cmdlet
    // removes the static entries.
    public static IReadOnlyList<string> Reset(int interfaceIndex) =>
        Wrap($"Set-DnsClientServerAddress -InterfaceIndex {interfaceIndex} -ResetServerAddresses -ErrorAction Stop");

    /// <summary>
    /// @(...) keeps one profile an array. The casts give the category as its name rather than a
    /// number.
    /// </summary>
    public static IReadOnlyList<string> ReadCategories() => Wrap(
        "@(Get-NetConnectionProfile | ForEach-Object { [pscustomobject]@{ i = [int]$_.InterfaceIndex; c = [string]$_.NetworkCategory } }) | " +
        "ConvertTo-Json -Compress");

    // Private on one adapter.
    public static IReadOnlyList<string> MakePrivate(int interfaceIndex) =>
        Wrap($"Set-NetConnectionProfile -InterfaceIndex {interfaceIndex} -NetworkCategory Private -ErrorAction Stop");

    public static IReadOnlyDictionary<int, string> ParseCategories(string json)
    {
        Dictionary<int, string> result = [];
        if (string.IsNullOrWhiteSpace(json))
        {
            return result;
        }

        using var document = JsonDocument.Parse(json);
        var entries = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : [document.RootElement];

        foreach (var entry in entries)
        {
            if (entry.ValueKind == JsonValueKind.Object
                && entry.TryGetProperty("i", out var index) && index.TryGetInt32(out var i)
                && entry.TryGetProperty("c", out var category)
                && category.GetString() is { } name)
            {
                // A later entry for the same index replaces an earlier one.
                result[i] = name;
            }
        }
        return result;
    }

    // So a bad address can never become arguments beyond the -ServerAddresses
    // array it is given.
    private static string Address(string server)
    {
        if (!IPAddress.TryParse(server, out var address))
        {
            throw new ArgumentException($"Not an IP address: {server}", nameof(server));
        }
        return address.ToString();
    }
}
