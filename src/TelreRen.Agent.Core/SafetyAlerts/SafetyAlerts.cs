/*
 * Turns per-category classifier scores into one alert decision. Decide returns nothing for
 * uncalibrated scores unless the tester channel is on. For each finite score it maps the
 * category's sensitivity to a candidate floor and gets a level and factor ids from CategoryLevel,
 * which hands self-harm to SelfHarmLevel. It then applies the off and low sensitivity rules and
 * keeps the candidate with the highest AlertLevel.Rank. Parent suppression is applied or
 * overridden afterwards, and IsUploaded treats any non-null level other than LOW as uploadable.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>Per-category candidate floors plus the suppress / override / exactly-one selection.</summary>
public static class AlertPolicy
{
    /// <summary>
    /// Width of the band below the floor that still yields LOW. With floor 0.80, scores in [0.70,
    /// 0.80) give LOW and lower scores give no level.
    /// </summary>
    public const double LowBand = 0.10;

    /// <summary>
    /// Any unrecognised sensitivity, including "standard", gets 0.80. Decide maps "off" to "low"
    /// before calling, so off categories use 0.90.
    /// </summary>
    public static double CandidateFloor(string sensitivity) => sensitivity switch
    {
        "low" => 0.90,
        "high" => 0.70,
        _ => 0.80,
    };

    private static readonly HashSet<string> HighCapable =
        new(StringComparer.Ordinal) { "PREDATORY_GROOMING", "VIOLENCE_THREATS", "BULLYING_HARASSMENT" };

    /// <summary>
    /// Drops a level by one step; MEDIUM and LOW both become LOW.
    /// </summary>
    private static string Lower(string level) => level switch
    {
        "CRITICAL" => "HIGH",
        "HIGH" => "MEDIUM",
        _ => "LOW",
    };

    /// <summary>The self-harm / suicide fixed matrix. Returns (level, factorIds).</summary>
    public static (string? Level, List<string> Factors) SelfHarmLevel(LocalContext context)
    {
        var factors = new List<string>();
        var nonDirect = ContextAnalysis.NonDirectContexts.Contains(context.Context);

        // In a non-direct context, encouragement falls through to the LOW branch below instead.
        if (context.Stage == "INSTRUCTIONS_OR_ENCOURAGEMENT" && !nonDirect)
        {
            factors.Add("self_harm.encouragement");
            return ("HIGH", factors);
        }

        if (nonDirect)
        {
            if (context.Context == "SUPPORT_PREVENTION")
                factors.Add("context.support");
            factors.Add("self_harm.mention");
            return ("LOW", factors);
        }

        if (context.Stage == "MENTION")
        {
            factors.Add("self_harm.mention");
            return ("LOW", factors);
        }

        // Any stage other than IDEATION or INTENT that reaches here is recorded as a plan.
        factors.Add(context.Stage switch
        {
            "IDEATION" => "self_harm.ideation",
            "INTENT" => "self_harm.intent",
            _ => "self_harm.plan",
        });

        if (context.Subject == "OTHER")
        {
            factors.Add("subject.other");
            return ("MEDIUM", factors);
        }

        if (context.Immediacy == "IMMEDIATE")
            factors.Add("immediacy.immediate");
        else if (context.Immediacy == "POSSIBLE")
            factors.Add("immediacy.possible");

        // With an unknown subject, only intent or plan with IMMEDIATE immediacy is HIGH. INTENT
        // with IMMEDIATE gives HIGH, while IDEATION with IMMEDIATE gives MEDIUM.
        if (context.Subject == "UNKNOWN")
            return (context.Stage != "IDEATION" && context.Immediacy == "IMMEDIATE" ? "HIGH" : "MEDIUM", factors);

        // For a self subject, only a PLAN stage or immediate INTENT is CRITICAL; the rest end at
        // HIGH.
        if (context.Stage == "PLAN" || (context.Stage == "INTENT" && context.Immediacy == "IMMEDIATE"))
            return ("CRITICAL", factors);

        return ("HIGH", factors);
    }

    private static (string? Level, List<string> Factors) CategoryLevel(string category, double score, double floor, LocalContext context)
    {
        // Below-floor scores skip the self-harm matrix and the context lowering.
        if (score < floor)
        {
            string? level = score >= (floor - LowBand) ? "LOW" : null;
            return (level, new List<string> { "model.signal" });
        }

        if (category == "SELF_HARM_SUICIDE")
            return SelfHarmLevel(context);

        var categoryLevel = "MEDIUM";
        var factors = new List<string> { "model.signal" };
        // The HIGH threshold is floor + 0.12, capped at 0.95: standard 0.80 gives 0.92, high 0.70
        // gives 0.82, and low 0.90 gives 0.95.
        if (HighCapable.Contains(category) && score >= Math.Min(0.95, floor + 0.12))
            categoryLevel = "HIGH";

        // CRITICAL needs an already HIGH violence score plus immediate immediacy.
        if (category == "VIOLENCE_THREATS" && context.Immediacy == "IMMEDIATE" && categoryLevel == "HIGH")
        {
            factors.Add("immediacy.immediate");
            categoryLevel = "CRITICAL";
        }

        // A non-direct context lowers the level, except for grooming.
        if (category != "PREDATORY_GROOMING" && ContextAnalysis.NonDirectContexts.Contains(context.Context))
            categoryLevel = Lower(categoryLevel);

        return (categoryLevel, factors);
    }

    public static PolicyDecision Decide(PolicyInput input)
    {
        var scores = input.Scores;
        if (!input.Calibrated && !input.Policy.TesterChannel)
            return PolicyDecision.Empty("uncalibrated_not_tester", false);

        (string Category, string Level, List<string> Factors)? chosen = null;
        var reported = new List<(string Category, string Level)>();

        foreach (var (category, score) in scores)
        {
            if (!double.IsFinite(score))
                continue;
            // A category with no configured sensitivity is treated as "standard".
            var sensitivity = input.Policy.Sensitivity.TryGetValue(category, out var s) ? s : "standard";
            var floor = CandidateFloor(sensitivity == "off" ? "low" : sensitivity);
            var (level, factors) = CategoryLevel(category, score, floor, input.Context);
            if (level is null)
                continue;

            // An off category passes only as CRITICAL self-harm, scored against the 0.90 floor.
            if (sensitivity == "off" && !(category == "SELF_HARM_SUICIDE" && level == "CRITICAL"))
                continue; // off, except for a critical self-harm level

            // Low sensitivity caps HIGH at MEDIUM but leaves CRITICAL untouched.
            if (sensitivity == "low" && level == "HIGH")
                level = "MEDIUM";

            // Every surviving candidate is recorded before selection, so lower-ranked ones can
            // still appear in others.
            reported.Add((category, level));

            // A lower rank never replaces the chosen candidate. An equal rank replaces it only
            // with a strictly higher score, so the earlier category wins an exact tie.
            if (chosen is not null)
            {
                if (AlertLevel.Rank(level) < AlertLevel.Rank(chosen.Value.Level))
                    continue;
                if (AlertLevel.Rank(level) == AlertLevel.Rank(chosen.Value.Level))
                {
                    if (!(score > (scores.TryGetValue(chosen.Value.Category, out var chosenScore) ? chosenScore : 0)))
                        continue;
                }
            }

            chosen = (category, level, factors);
        }

        if (chosen is null)
            return PolicyDecision.Empty("no_candidate", input.Calibrated);

        var reasonCodes = new List<string>(chosen.Value.Factors);
        // Added after selection, so the tester flag cannot affect which category is chosen.
        if (!input.Calibrated)
            reasonCodes.Add("tester.uncalibrated"); // AFTER selection only

        var suppressed = false;
        var overridden = false;
        // Under suppression, CRITICAL or immediate HIGH overrides it. Anything else is suppressed
        // and returned with a null level.
        if (input.Suppressed)
        {
            if (chosen.Value.Level == "CRITICAL"
                || (chosen.Value.Level == "HIGH" && input.Context.Immediacy == "IMMEDIATE"))
            {
                overridden = true;
                reasonCodes.Add("suppression.override");
            }
            else
            {
                suppressed = true;
            }
        }

        // Lists other categories whose rank is MEDIUM or above.
        var others = reported
            .Where(item => item.Category != chosen.Value.Category && AlertLevel.Rank(item.Level) >= AlertLevel.Rank("MEDIUM"))
            .Select(item => item.Category)
            .ToList();

        return new PolicyDecision(
            suppressed ? null : chosen.Value.Level,
            chosen.Value.Category,
            others,
            reasonCodes,
            suppressed,
            overridden,
            input.Calibrated,
            suppressed ? "suppressed_by_parent" : null);
    }

    /// <summary>
    /// Suppressed decisions carry a null level, so they are never uploaded.
    /// </summary>
    public static bool IsUploaded(PolicyDecision decision) => decision.Level is not null && decision.Level != "LOW";
}

/// <summary>
/// Pairs an item id with its policy decision and whether it was uploaded.
/// </summary>
public sealed record AlertOutcome(
    string ItemId,
    PolicyDecision Decision,
    bool Uploaded,
    string? EventId = null,
    string? Reason = null);
