using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Windows;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentCheckState { Unavailable, Available }

public sealed record ServiceImageCategoryStatus(
    string Category, string State, string? ModelId, bool Calibrated, bool LicenseCleared, string? Reason);

/// <summary>What the service publishes about itself in service-status.json, for the setup and the tray.</summary>
public sealed class ServiceStatusSnapshot
{
    public DateTimeOffset WrittenAt { get; init; }

    /// <summary>How old the snapshot was when it was read; not stored.</summary>
    [JsonIgnore]
    public TimeSpan Age { get; set; }

    public string AgentState { get; init; } = "Unenrolled";
    public bool Paired { get; init; }
    public AgentCheckState TextScorer { get; init; }
    public string? TextScorerReason { get; init; }
    public AgentCheckState ImageAnalyzer { get; init; }
    public string? ImageAnalyzerReason { get; init; }
    public ServiceImageCategoryStatus[] ImageCategories { get; init; } = [];
    public int DnsPort { get; init; }
    public bool? DnsIPv6 { get; init; }
    public int[] ActiveDesktopSessions { get; init; } = [];
    public string[] PrivateWindowsOpen { get; init; } = [];
    public bool Stopping { get; init; }
    public double? PublishedSeconds { get; init; }

    /// <summary>True while the snapshot is fresh (written within three of the writer's intervals) and not stopping.</summary>
    [JsonIgnore]
    public bool Running => !Stopping && Age <= TimeSpan.FromSeconds(3 * (PublishedSeconds ?? 10));
}

public static class ServiceStatusFile
{
    public static string DefaultPath() => Path.Combine(AgentSettings.DataDirectory, "service-status.json");

    public static void Write(ServiceStatusSnapshot snapshot, string? path = null)
    {
        path ??= DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(snapshot));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The last snapshot with its age; null when there is none or it cannot be read.</summary>
    public static ServiceStatusSnapshot? Read(string? path = null)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<ServiceStatusSnapshot>(File.ReadAllText(path ?? DefaultPath()));
            if (snapshot is not null) snapshot.Age = DateTimeOffset.UtcNow - snapshot.WrittenAt;
            return snapshot;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
