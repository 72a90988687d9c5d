using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelreRen.Agent.Core;

/// <summary>The commercial-use gate that applies to every source a classifier might be built from.</summary>
public static class ModelLicence
{
    public const string NotPermitted = "not_permitted_license_review";

    // A wording that still restricts use: "NC", "Non-Commercial", research-only, or a licence nobody has
    // resolved. "none" is deliberately left out: where it is written, it records an ABSENCE of a requirement
    // (a copyright notice or a schema version), never the absence of the commercial restriction that this gate
    // exists to check.
    private static readonly Regex Restricted = new(
        @"\bnc\b|non[- ]?commercial|not stated|unknown|unresolved|research[- ]only|cc[- ]by[- ]nc",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when any of the given licence wordings still restricts use. Each field is judged on its own.
    /// </summary>
    public static bool WordingRestricts(params string?[] texts) =>
        texts.Any(text => !string.IsNullOrEmpty(text) && Restricted.IsMatch(text!));

    /// <summary>
    /// Whether a human has to sign off before this model runs: either a review is declared as required, or the
    /// artefact's licence or its data licence is worded so that it still restricts use. What must never happen
    /// is a PENDING model quietly starting to run.
    /// </summary>
    public static bool ReviewRequired(bool? declared, string? licence, string? dataLicence) =>
        declared == true || WordingRestricts(licence, dataLicence);

    /// <summary>
    /// Approval needs the state "approved" plus a non-blank reviewer, time and reference. A missing
    /// or non-string field fails it.
    /// </summary>
    public static bool Approved(JsonElement review) =>
        review.ValueKind == JsonValueKind.Object &&
        Text(review, "state") == "approved" &&
        !string.IsNullOrWhiteSpace(Text(review, "reviewer")) &&
        !string.IsNullOrWhiteSpace(Text(review, "reviewed_at")) &&
        !string.IsNullOrWhiteSpace(Text(review, "reference"));

    /// <summary>
    /// Whether a model needs review and whether that review was approved. Fail closed: anything that cannot be
    /// shown to clear review is NOT clear, and a declaration that is present but not false counts as required.
    /// </summary>
    public static (bool Required, bool Approved) Read(JsonElement root, string licenceProperty, string dataLicenceProperty)
    {
        // A root that is not an object cannot be shown to clear review, so it is reported as both
        // required and unapproved.
        if (root.ValueKind != JsonValueKind.Object) return (true, false);

        // Any value other than JSON false counts as declared. A string "no", null or a number
        // still requires review. An absent property leaves the decision to the licence wording.
        bool? declared = root.TryGetProperty("commercial_license_review_required", out var v)
            ? v.ValueKind != JsonValueKind.False
            : null;

        var required = ReviewRequired(declared, Text(root, licenceProperty), Text(root, dataLicenceProperty));
        // Approval is read whether or not review is required. Callers combine the two.
        return (required, root.TryGetProperty("license_review", out var review) && Approved(review));
    }

    /// <summary>
    /// Non-string values read as null, which WordingRestricts treats as carrying no restriction.
    /// </summary>
    private static string? Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
