using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>
/// Category identifiers.
/// </summary>
public static class SafetyCategory
{
    /// <summary>
    /// These strings end up in stored low-count keys. Changing a value orphans counts already saved
    /// under the old one.
    /// </summary>
    public const string SelfHarmSuicide = "SELF_HARM_SUICIDE";
    public const string BullyingHarassment = "BULLYING_HARASSMENT";
    public const string PredatoryGrooming = "PREDATORY_GROOMING";
    public const string SexualContent = "SEXUAL_CONTENT";
    public const string ViolenceThreats = "VIOLENCE_THREATS";
    public const string DrugsAlcohol = "DRUGS_ALCOHOL";
    public const string Weapons = "WEAPONS";
    public const string Hate = "HATE";
    public const string DepressionDistress = "DEPRESSION_DISTRESS";
    public const string ScamPhishing = "SCAM_PHISHING";

    /// <summary>
    /// A category missing from this list is skipped by anything that iterates All.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        SelfHarmSuicide, BullyingHarassment, PredatoryGrooming, SexualContent,
        ViolenceThreats, DrugsAlcohol, Weapons, Hate, DepressionDistress, ScamPhishing,
    ];
}

/// <summary>
/// Alert levels, ordered by <see cref="Rank"/>; unknown levels rank 0.
/// </summary>
public static class AlertLevel
{
    public const string Low = "LOW";
    public const string Medium = "MEDIUM";
    public const string High = "HIGH";
    public const string Critical = "CRITICAL";

    /// <summary>
    /// The match is ordinal and case-sensitive, so "low" ranks 0 like an unknown level. For
    /// example, Rank("HIGH") is 3 and Rank("MEDIUM") is 2, so the high level wins a comparison.
    /// </summary>
    public static int Rank(string level) => level switch
    {
        Low => 1,
        Medium => 2,
        High => 3,
        Critical => 4,
        _ => 0,
    };
}

/// <summary>
/// One piece of text under assessment, with the author it belongs to.
/// </summary>
public sealed record TextItem(string Id, string Text, long At, string Author = "unknown")
{
    /// <summary>The contact this text was exchanged with, when the caller knows it.</summary>
    [JsonPropertyName("contactId")]
    public string? ContactId { get; init; }

    /// <summary>The group this text was exchanged in, when any.</summary>
    [JsonPropertyName("groupId")]
    public string? GroupId { get; init; }

    /// <summary>Media this text accompanies, when any.</summary>
    [JsonPropertyName("mediaId")]
    public string? MediaId { get; init; }
}

/// <summary>
/// Local text-model output for one item. Probabilities in [0,1]. A missing or failed model
/// yields an <em>unchecked</em> result rather than an implied negative.
/// </summary>
public sealed record TextModelResult
{
    /// <summary>The item this output scores.</summary>
    public required string ItemId { get; init; }

    /// <summary>
    /// An empty map here is also what an unchecked result carries. Tell unassessed items apart by
    /// Degraded, not by empty scores.
    /// </summary>
    public IReadOnlyDictionary<string, double> Categories { get; init; } =
        new Dictionary<string, double>();

    public IReadOnlyDictionary<string, double> Context { get; init; } =
        new Dictionary<string, double>();

    public IReadOnlyDictionary<string, double> Stage { get; init; } =
        new Dictionary<string, double>();

    /// <summary>
    /// This defaults to false, and Unchecked leaves it false.
    /// </summary>
    public bool Calibrated { get; init; }

    /// <summary>Identifiers of the models that produced this output.</summary>
    public IReadOnlyList<string> ModelIds { get; init; } = [];

    /// <summary>Set when the item could not be assessed.</summary>
    public string? Degraded { get; init; }

    /// <summary>
    /// Whether every model that produced this output is license-cleared. Defaults true.
    /// </summary>
    public bool LicenseCleared { get; init; } = true;

    /// <summary>
    /// Only ItemId and Degraded are set. ModelIds stays empty, and LicenseCleared keeps its default
    /// of true.
    /// </summary>
    public static TextModelResult Unchecked(string itemId, string reason) =>
        new() { ItemId = itemId, Degraded = reason };
}

/// <summary>The conversation-state, immediacy and stage dimensions the level depends on.</summary>
public sealed record LocalContext(
    string Subject,
    string Context,
    string Immediacy,
    string Stage,
    IReadOnlyList<string> Evidence);

/// <summary>
/// The parent-configured policy: per-category sensitivity and whether the tester channel is on.
/// </summary>
public sealed record FamilyPolicy(
    IReadOnlyDictionary<string, string> Sensitivity,
    bool TesterChannel);
