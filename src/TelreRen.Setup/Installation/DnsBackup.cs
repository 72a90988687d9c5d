using System.Text.Json;

namespace TelreRen.Setup.Installation;

// The DNS resolvers one adapter uses for one address family.
internal sealed record DnsAdapter(int InterfaceIndex, string InterfaceAlias, string Family, IReadOnlyList<string> Servers)
{
    // The loopback address of the adapter's family. Pointing IPv6 at 127.0.0.1
    // would miss AAAA lookups entirely.
    public bool PointsAtLocal => Servers.Any(server => server == "127.0.0.1" || server == "::1");
    public string LocalAddress => Family == "IPv6" ? "::1" : "127.0.0.1";
}

// The one thing installing or updating is not allowed to overwrite: what the
// adapters were using before the first TelreRen install.
//
// A second install must not record our own loopback as the original.
internal static class DnsBackup
{
    /// <summary>
    /// Renaming this file loses the record kept by earlier installs, since Read then finds nothing
    /// and returns an empty list.
    /// </summary>
    public const string FileName = "dns-before-telreren.json";

    // The adapters that have resolvers worth recording. The site-local
    // fec0:0:0:ffff:: addresses Windows falls back to are impermanent, so an
    // adapter that has only those is left out.
    public static IReadOnlyList<DnsAdapter> Filterable(IEnumerable<DnsAdapter> adapters) =>
        adapters
            .Where(adapter => adapter.Servers.Count > 0 &&
                              adapter.Servers.Any(server => !server.StartsWith("fec0:0:0:ffff::", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    // What the backup should be after a (re)install. The existing record wins
    // wherever it has an entry, so a second install keeps the first one's record
    // of what the DNS was before any of this. An adapter new to this install is
    // added with whatever it is at that moment.
    public static IReadOnlyList<DnsAdapter>? Merge(IReadOnlyList<DnsAdapter> existing, IEnumerable<DnsAdapter> current)
    {
        // Keyed by index and family, so an adapter's IPv4 and IPv6 resolvers are separate entries.
        // Seeding with the existing record is what makes its entries win.
        var known = new HashSet<string>(existing.Select(Id), StringComparer.OrdinalIgnoreCase);
        List<DnsAdapter> additions = [];

        foreach (var adapter in Filterable(current))
        {
            // Known.Add also drops a second entry for the same id within current. A loopback entry
            // is skipped before it is added, so it claims no id.
            if (adapter.PointsAtLocal || !known.Add(Id(adapter)))
            {
                continue; // already recorded from before, or nothing worth recording
            }
            additions.Add(adapter);
        }

        return additions.Count == 0 ? null : [.. existing, .. additions];
    }

    // Adapters left pointed at us, the traces of an earlier install or setup
    // that was not put back correctly.
    public static IReadOnlyList<DnsAdapter> Leftovers(IEnumerable<DnsAdapter> current) =>
        current.Where(adapter => adapter.PointsAtLocal).ToArray();

    /// <summary>
    /// A missing file or folder means no record yet and reads as empty.
    /// </summary>
    public static IReadOnlyList<DnsAdapter> Read(string path)
    {
        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        // IOException, UnauthorizedAccessException, and JsonException are a record
        // that cannot be read, not a record that does not exist; they propagate to
        // the caller.
    }

    public static void Write(string path, IReadOnlyList<DnsAdapter> record)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The record is written beside the target and then moved over it, so a failed write leaves
        // the existing record as it was. A stale .tmp is overwritten on the next try.
        var tmp = path + ".tmp";
        // The BOM written here is trimmed again by Parse.
        File.WriteAllText(tmp, Serialize(record), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// The property names match what DnsCommands.Read emits, so Parse reads both this file and live
    /// cmdlet output.
    /// </summary>
    public static string Serialize(IReadOnlyList<DnsAdapter> record) =>
        JsonSerializer.Serialize(
            record.Select(adapter => new { adapter.InterfaceIndex, adapter.InterfaceAlias, AddressFamily = adapter.Family, ServerAddresses = adapter.Servers }),
            new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Empty or whitespace input gives an empty list. Malformed JSON throws JsonException. Entries
    /// without a numeric InterfaceIndex are dropped.
    /// </summary>
    public static IReadOnlyList<DnsAdapter> Parse(string json)
    {
        List<DnsAdapter> record = [];
        if (string.IsNullOrWhiteSpace(json))
        {
            return record;
        }

        using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));

        // ConvertTo-Json writes a single object rather than a one-element array
        // when only one adapter was read, so accept both spellings.
        var entries = document.RootElement.ValueKind switch
        {
            JsonValueKind.Array => document.RootElement.EnumerateArray(),
            JsonValueKind.Object => new[] { document.RootElement },
            _ => Enumerable.Empty<JsonElement>(),
        };

        foreach (var entry in entries)
        {
            if (entry.ValueKind != JsonValueKind.Object
                || Get(entry, "InterfaceIndex") is not { ValueKind: JsonValueKind.Number } index)
            {
                continue;
            }

            var alias = Get(entry, "InterfaceAlias") is { ValueKind: JsonValueKind.String } value ? value.GetString()! : $"interface {index.GetInt32()}";
            record.Add(new DnsAdapter(index.GetInt32(), alias, Family(Get(entry, "AddressFamily")), Servers(Get(entry, "ServerAddresses"))));
        }

        return record;
    }

    private static string Id(DnsAdapter adapter) => $"{adapter.InterfaceIndex}/{adapter.Family}";

    /// <summary>
    /// The cmdlet gives the family as a number, and 23 is IPv6. Anything else, including a missing
    /// value, counts as IPv4.
    /// </summary>
    private static string Family(JsonElement? value) => value is { } element && (
        element.ValueKind == JsonValueKind.String && element.GetString()!.Equals("IPv6", StringComparison.OrdinalIgnoreCase)
        || element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var family) && family == 23)
        ? "IPv6"
        : "IPv4";

    /// <summary>
    /// A lone string becomes a one-element list, and non-string array items are dropped.
    /// </summary>
    private static IReadOnlyList<string> Servers(JsonElement? value) => value switch
    {
        { ValueKind: JsonValueKind.String } text => [text.GetString()!],
        { ValueKind: JsonValueKind.Array } array => array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray(),

        // An array may come wrapped in an object with a "value" property, so
        // that wrapping is reversed here.
        { ValueKind: JsonValueKind.Object } wrapper when Get(wrapper, "value") is { } inner => Servers(inner),
        _ => [],
    };

    /// <summary>
    /// Names match case-insensitively, and the first match wins.
    /// </summary>
    private static JsonElement? Get(JsonElement entry, string name)
    {
        foreach (var property in entry.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }
        return null;
    }
}
