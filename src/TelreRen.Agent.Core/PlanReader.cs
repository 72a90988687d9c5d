/*
 * Turns the "web" object of a monitoring plan into a DomainRules value, reading each field through
 * small helpers that skip values of the wrong JSON kind instead of failing. Host lists pass
 * through DomainNames.Normalise and are deduplicated. Category lists keep only non-empty strings.
 * Flags, text and numbers fall back to defaults when they are absent or mistyped.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace TelreRen.Agent.Core;

/// <summary>Reads the fields the agent enforces out of a monitoring plan.</summary>
public static class PlanReader
{
    public static bool TryRead(JsonElement plan, out DomainRules rules)
    {
        rules = new DomainRules();
        // Returns false with a default DomainRules when the plan is not an object or has no object
        // "web". Otherwise it returns true, even if every field inside is missing or malformed.
        if (plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("web", out var web)) return false;
        if (web.ValueKind != JsonValueKind.Object) return false;

        // Enabled defaults to true when absent, so a plan without that field keeps filtering on.
        // YouTube falls back to "off".
        rules = new DomainRules
        {
            Allowed = Hosts(web, "allowed_domains"),
            TemporaryAllowed = Hosts(web, "temporary_allowed"),
            Blocked = Hosts(web, "blocked_domains"),
            PlatformBlocked = Hosts(web, "platform_domains"),
            BlockedCategories = Strings(web, "blocked_categories"),
            AlertCategories = Strings(web, "alert_categories"),
            SafeSearch = Flag(web, "safe_search"),
            YouTube = Text(web, "youtube_restriction") ?? "off",
            Enabled = Flag(web, "enabled", whenMissing: true),
            AllowlistOnly = Flag(web, "allowlist_only"),
            Essential = Hosts(web, "essential_domains"),
            BlockPrivateBrowsing = OptionalFlag(web, "block_private_browsing"),
            DatasetVersion = Number(web, "dataset_version")
        };
        return true;
    }

    private static IReadOnlySet<string> Hosts(JsonElement parent, string name)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // A missing or non-array property gives an empty set rather than an error.
        if (!parent.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array) return set;

        foreach (var item in values.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            // Entries that Normalise returns null for are dropped. The set compares ordinally, so
            // spellings differing only in case stay distinct unless Normalise maps them together.
            var host = DomainNames.Normalise(item.GetString());
            if (host is not null) set.Add(host);
        }
        return set;
    }

    private static IReadOnlyList<string> Strings(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return values.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .Where(value => value.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// A value that is present but neither true nor false, such as the string "true", is treated as
    /// missing and gets whenMissing.
    /// </summary>
    private static bool Flag(JsonElement parent, string name, bool whenMissing = false) =>
        parent.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => whenMissing }
            : whenMissing;

    // A setting the plan itself did not carry, as opposed to one it carried as false.
    private static bool? OptionalFlag(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;

    /// <summary>
    /// Negative values, fractions such as 2.5 and numbers beyond int range all read as null.
    /// </summary>
    private static int? Number(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number) && number >= 0
            ? number
            : null;

    /// <summary>
    /// A JSON null or a non-string value reads as null, so callers supply their own default with
    /// ??.
    /// </summary>
    private static string? Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
