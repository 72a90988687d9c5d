using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// Every monitoring area the onboarding asks a guardian about. A subset may be consented.
public static partial class MonitoringAreas
{
    public const string Messages = "messages"; public const string PhotosVideos = "photos_videos";
    public const string Browser = "browser"; public const string AppsSites = "apps_sites";
    public const string Location = "location";

    /// The complete consent ladder, in onboarding order.
    public static IReadOnlyList<string> All { get; } = [Messages, PhotosVideos, Browser, AppsSites, Location];

    /// The admission-surface to monitoring-area map: captures follow their underlying data.
    public static IReadOnlyDictionary<string, string> BySurface { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sms"] = Messages, ["notification"] = Messages, ["game_chat"] = Messages,
        ["photo_library"] = PhotosVideos, ["selected_media"] = PhotosVideos, ["image_text"] = PhotosVideos,
        ["browser_search"] = Browser, ["browser_page"] = Browser,
    };

    public static string? ForSurface(string? surface) => surface is not null && BySurface.TryGetValue(surface, out var area) ? area : null;
    public static bool IsConsented(MonitoringState state, string? area) => area is not null && Consented(state).Contains(area);
    /// The areas the state's consent covers; none while monitoring is inactive or no consent is held.
    public static IReadOnlyList<string> Consented(MonitoringState state) =>
        state.MonitoringActive && state.Consent is { } consent ? All.Where(consent.ConsentScope.Contains).ToList() : [];
    public static bool EveryAreaConsented(MonitoringState state) => Consented(state).Count == All.Count;
}

/// The monitoring areas consented for one child profile.
public sealed record MonitoringConsent(
    [property: JsonPropertyName("child_profile_id")] string ChildProfileId,
    [property: JsonPropertyName("consent_scope")] IReadOnlyList<string> ConsentScope);
