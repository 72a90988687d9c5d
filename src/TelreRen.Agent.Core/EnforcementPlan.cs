/*
 * Turns a JSON plan document into an immutable EnforcementPlan record, reading each section with
 * its own static helper. Parse checks that the root is an object, asks PlanReader for the web
 * rules, then fills every other property from a dedicated parser. Each parser skips malformed
 * entries instead of failing. A missing or wrongly typed section yields an empty list or a
 * fallback value. The Text, Number and Flag helpers accept only values of the matching JSON kind,
 * so a value of the wrong type reads as absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TelreRen.Agent.Core;

/// <summary>A package exception that expires at a point in time.</summary>
public sealed record AppException(string PackageName, long ExpiresAtMs);

/// <summary>
/// A decoded, typed enforcement plan, parsed once from the plan document.
/// Missing sections decode to empty values.
/// </summary>
public sealed record EnforcementPlan
{
    /// <summary>
    /// Left at the enum's default value when the key is missing or holds an unrecognized action.
    /// </summary>
    public AppAction DefaultAppAction { get; init; }
    public string Timezone { get; init; } = "UTC";
    public IReadOnlyList<AppRule> AppRules { get; init; } = Array.Empty<AppRule>();
    public IReadOnlyList<ScheduleWindow> Schedules { get; init; } = Array.Empty<ScheduleWindow>();
    /// <summary>
    /// Matches the fallback that ParsePause returns, so a plan without a pause section and a
    /// non-object plan agree: inactive, scope "recreational", until 0.
    /// </summary>
    public PauseState Pause { get; init; } = new(false, "recreational", 0);
    public IReadOnlyList<TimeGrant> TimeGrants { get; init; } = Array.Empty<TimeGrant>();
    public IReadOnlyList<AppException> AppExceptions { get; init; } = Array.Empty<AppException>();
    public DomainRules Web { get; init; } = new();
    /// <summary>True when the plan's web rules were read.</summary>
    public bool HasWeb { get; init; }

    /// <summary>Parse a plan document.</summary>
    public static EnforcementPlan Parse(JsonElement plan)
    {
        // Arrays, strings, null and other non-object roots produce a plan made only of the
        // property initializers, with HasWeb false.
        if (plan.ValueKind != JsonValueKind.Object)
        {
            return new EnforcementPlan();
        }

        // The web rules are read before the record is built, and HasWeb records whether PlanReader
        // reported success.
        var hasWeb = PlanReader.TryRead(plan, out var web);
        return new EnforcementPlan
        {
            DefaultAppAction = ParseAction(Text(plan, "default_app_action")) ?? default,
            Timezone = Text(plan, "timezone") ?? "UTC",
            AppRules = ParseAppRules(plan),
            Schedules = ParseSchedules(plan),
            Pause = ParsePause(plan),
            TimeGrants = ParseGrants(plan),
            AppExceptions = ParseExceptions(plan),
            Web = web,
            HasWeb = hasWeb,
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Block" or " block" return null.
    /// </summary>
    private static AppAction? ParseAction(string? value) => value switch
    {
        "allow" => AppAction.Allow,
        "block" => AppAction.Block,
        "limited" => AppAction.Limited,
        "pending_review" => AppAction.PendingReview,
        _ => null,
    };

    private static IReadOnlyList<AppRule> ParseAppRules(JsonElement plan)
    {
        if (!plan.TryGetProperty("app_rules", out var section)
            || section.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AppRule>();
        }
        var rules = new List<AppRule>();
        foreach (var item in section.EnumerateArray())
        {
            var package = Text(item, "package_name");
            var action = ParseAction(Text(item, "action"));
            // Entries without a non-blank package or with an unknown action are dropped rather
            // than failing the whole plan.
            if (string.IsNullOrWhiteSpace(package) || action == null)
            {
                continue;
            }
            // A missing, zero or negative daily limit becomes null, and a positive one is cast to
            // int, so 45.8 becomes 45.
            var limit = Number(item, "daily_limit_minutes");
            rules.Add(new AppRule(
                package.Trim(),
                action.Value,
                limit is > 0 ? (int)limit.Value : null,
                Flag(item, "always_allowed")));
        }
        return rules;
    }

    private static IReadOnlyList<ScheduleWindow> ParseSchedules(JsonElement plan)
    {
        if (!plan.TryGetProperty("schedules", out var section)
            || section.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<ScheduleWindow>();
        }
        var windows = new List<ScheduleWindow>();
        foreach (var item in section.EnumerateArray())
        {
            var start = Number(item, "start_minute");
            var end = Number(item, "end_minute");
            // Both ends must be minute values from 0 to 1439 and must differ; start may still be
            // greater than end, which is kept as given.
            if (start == null || end == null || start < 0 || start > 1439
                || end < 0 || end > 1439 || start == end)
            {
                continue;
            }
            var days = new List<int>();
            if (item.TryGetProperty("days", out var raw) && raw.ValueKind == JsonValueKind.Array)
            {
                foreach (var day in raw.EnumerateArray())
                {
                    // Only integer day numbers from 1 through 7 are kept; 0, 8, 2.5 and strings
                    // are skipped silently, and duplicates are kept.
                    if (day.ValueKind == JsonValueKind.Number && day.TryGetInt32(out var value) && value is >= 1 and <= 7)
                    {
                        days.Add(value);
                    }
                }
            }
            // A window whose days list is missing or holds no valid day is dropped entirely.
            if (days.Count == 0)
            {
                continue;
            }
            windows.Add(new ScheduleWindow(
                Text(item, "id") ?? Guid.NewGuid().ToString(),
                Text(item, "kind") ?? "custom",
                Text(item, "label") ?? "Quiet time",
                days,
                (int)start.Value,
                (int)end.Value));
        }
        return windows;
    }

    private static PauseState ParsePause(JsonElement plan)
    {
        if (!plan.TryGetProperty("pause", out var section) || section.ValueKind != JsonValueKind.Object)
        {
            return new PauseState(false, "recreational", 0);
        }
        return new PauseState(
            Flag(section, "active"),
            Text(section, "scope") ?? "recreational",
            (long)(Number(section, "until_ms") ?? 0));
    }

    private static IReadOnlyList<TimeGrant> ParseGrants(JsonElement plan)
    {
        if (!plan.TryGetProperty("time_grants", out var section)
            || section.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<TimeGrant>();
        }
        var grants = new List<TimeGrant>();
        foreach (var item in section.EnumerateArray())
        {
            var minutes = Number(item, "minutes");
            // Grants with a missing, zero or negative minute count are dropped; the package name
            // is kept as read, untrimmed and possibly null.
            if (minutes == null || minutes <= 0)
            {
                continue;
            }
            grants.Add(new TimeGrant(
                Text(item, "package_name"),
                (int)minutes.Value,
                (long)(Number(item, "expires_at_ms") ?? 0)));
        }
        return grants;
    }

    private static IReadOnlyList<AppException> ParseExceptions(JsonElement plan)
    {
        if (!plan.TryGetProperty("app_exceptions", out var section)
            || section.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AppException>();
        }
        var exceptions = new List<AppException>();
        foreach (var item in section.EnumerateArray())
        {
            var package = Text(item, "package_name");
            if (!string.IsNullOrWhiteSpace(package))
            {
                // Package names are trimmed here as in app rules, and a missing expiry becomes 0.
                exceptions.Add(new AppException(package.Trim(), (long)(Number(item, "expires_at_ms") ?? 0)));
            }
        }
        return exceptions;
    }

    /// <summary>
    /// Returns null for a missing key and for non-string values, so a numeric "timezone" falls back
    /// to "UTC".
    /// </summary>
    private static string? Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Any JSON number is read as a double, and callers cast it, which truncates fractions toward
    /// zero.
    /// </summary>
    private static double? Number(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    /// <summary>
    /// Only a literal JSON true counts; false, "true", 1 or a missing key all give false.
    /// </summary>
    private static bool Flag(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
