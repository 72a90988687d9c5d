using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>one turn of the flagged conversation as the child saw it. author tells apart
/// who said what, because a coercion signal is about who said it.</summary>
public sealed record ContextLine(
    [property: JsonPropertyName("role")]   string Role,
    [property: JsonPropertyName("text")]   string Text,
    [property: JsonPropertyName("author")] string Author,   // display name
    [property: JsonPropertyName("at")]     long   At);

/// <summary>which child this is. name lets one parent phone tell apart alerts from
/// several children.</summary>
public sealed record ChildIdentity(
    [property: JsonPropertyName("profileId")] string ProfileId,
    [property: JsonPropertyName("name")]      string Name);

/// <summary>the app and surface an alert came from.</summary>
public sealed record SourceInfo(
    [property: JsonPropertyName("app")]     string App,
    [property: JsonPropertyName("surface")] string Surface);

/// <summary>a small preview of the flagged media, carried as base64 data.</summary>
public sealed record MediaPreview(
    [property: JsonPropertyName("mime")]    string Mime,
    [property: JsonPropertyName("width")]   int    Width,
    [property: JsonPropertyName("height")]  int    Height,
    [property: JsonPropertyName("dataB64")] string DataB64);

/// <summary>what kind of media this alert is about, how many frames were sampled and
/// flagged, and an optional <see cref="MediaPreview"/>.</summary>
public sealed record AlertMedia(
    [property: JsonPropertyName("mediaKind")]     string MediaKind,
    [property: JsonPropertyName("framesSampled")] int? FramesSampled = null,
    [property: JsonPropertyName("framesFlagged")] int? FramesFlagged = null,
    [property: JsonPropertyName("preview")]       MediaPreview? Preview = null);
