using System.Text.Json;
using System.Text.Json.Serialization;
using TelreRen.Agent.Core;

namespace TelreRen.Agent.Windows;

/// <summary>The device's link to its family: what the server gave when a parent confirmed the code.</summary>
public sealed record Pairing(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken);

/// <summary>The agent's settings.json in the data directory. A missing field takes its default.</summary>
public sealed class AgentSettings
{
    /// <summary>C:\ProgramData\TelreRen on Windows; the same special folder elsewhere.</summary>
    public static string DataDirectory { get; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelreRen");

    public static string DefaultPath => System.IO.Path.Combine(DataDirectory, "settings.json");

    [JsonPropertyName("api")]
    public string Api { get; set; } = Environment.GetEnvironmentVariable("TELREREN_API") ?? AgentDefaults.ProductionApiBase;

    [JsonPropertyName("dns_port")]
    public int DnsPort { get; set; } = 53;

    [JsonPropertyName("scan_folder")]
    public string? ScanFolder { get; set; }

    [JsonPropertyName("configured_by")]
    public string? ConfiguredBy { get; set; }

    [JsonPropertyName("configured_at")]
    public string? ConfiguredAt { get; set; }

    [JsonPropertyName("text_model_dir")]
    public string? TextModelDir { get; set; }

    [JsonPropertyName("pair")]
    public Pairing? Pair { get; set; }

    /// <summary>Where these settings were read from and are saved to.</summary>
    [JsonIgnore]
    public string Path { get; private set; } = DefaultPath;

    public static AgentSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        var settings = File.Exists(path) ? JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(path)) ?? new() : new();
        settings.Path = path;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>Why pictures are not checked; null only when none of the reasons applies.</summary>
    public string? WhyNotScanning() =>
        string.IsNullOrWhiteSpace(ScanFolder) ? "no folder was chosen"
        : !Directory.Exists(ScanFolder) ? $"the folder {ScanFolder} does not exist"
        : "this build has no on-device image model to check them with";
}
