/*
 * Decides whether a launched executable may run under a family enforcement plan. Decide checks in
 * a fixed order, and the first match wins: an always-allowed rule, an unexpired temporary
 * exception, a block or pending-review action, an active pause, the current schedule window, and
 * then a daily minute limit raised by unexpired time grants. Decide passes one clock value to
 * ActiveWindow, GrantedMinutes and Expired, so a single decision sees a single instant. Schedule
 * windows are matched in the profile's time zone, with UTC as the fallback. Explain turns a
 * decision's reason into the message the child reads.
 */
using System;
using System.Linq;

namespace TelreRen.Agent.Core;

/// <summary>
/// Decide sets Label only for Scheduled results, and sets the minute fields only when a limited app
/// with a daily limit is checked.
/// </summary>
public sealed record EnforcementDecision(bool Allowed, EnforcementReason Reason, string? Label = null, int MinutesUsed = 0, int MinutesAllowed = 0)
{
    /// <summary>
    /// Clamped at zero, so 70 minutes used of 60 allowed gives 0 rather than -10.
    /// </summary>
    public int MinutesRemaining => Math.Max(0, MinutesAllowed - MinutesUsed);
}

/// <summary>
/// The pure decision function: given the current enforcement plan, the app being launched, and how much
/// of its allowance has already been used, decide whether it may run and why.
/// No OS calls, so every rule is testable without a Windows machine.
/// </summary>
public static class EnforcementEngine
{
    public static EnforcementDecision Decide(EnforcementPlan plan, string executable, int minutesUsedToday = 0, DateTimeOffset? now = null)
    {
        // Every expiry and schedule check below uses this one instant.
        var current = now ?? DateTimeOffset.UtcNow;
        var name = executable.Trim();
        // A blank or whitespace-only name is allowed without reading the plan.
        if (name.Length == 0)
        {
            return new EnforcementDecision(true, EnforcementReason.Allowed);
        }

        // Matching ignores case, and the first rule with the name wins if there are duplicates.
        var rule = plan.AppRules.FirstOrDefault(item => string.Equals(item.PackageName, name, StringComparison.OrdinalIgnoreCase));
        if (rule is { AlwaysAllowed: true })
        {
            return new EnforcementDecision(true, EnforcementReason.AlwaysAllowed);
        }

        var exception = plan.AppExceptions.FirstOrDefault(item => string.Equals(item.PackageName, name, StringComparison.OrdinalIgnoreCase));
        // Returning here lets an exception override a Block or PendingReview action, a pause and
        // any schedule window.
        if (exception is not null && !Expired(exception.ExpiresAtMs, current))
        {
            return new EnforcementDecision(true, EnforcementReason.TemporaryException);
        }

        // An app with no rule takes the plan's default action.
        var action = rule?.Action ?? plan.DefaultAppAction;
        if (action == AppAction.Block)
        {
            return new EnforcementDecision(false, EnforcementReason.Blocked);
        }
        if (action == AppAction.PendingReview)
        {
            return new EnforcementDecision(false, EnforcementReason.PendingReview);
        }

        // An UntilMs of zero or less never expires, so such a pause holds until Active is cleared.
        if (plan.Pause.Active && !Expired(plan.Pause.UntilMs, current))
        {
            return new EnforcementDecision(false, EnforcementReason.Paused);
        }

        var window = ActiveWindow(plan, current);
        if (window is not null)
        {
            return new EnforcementDecision(false, EnforcementReason.Scheduled, window.Label);
        }

        // A Limited action with no DailyLimitMinutes falls through to plain Allowed. With a limit
        // of 60 and a 15-minute grant, the total is 75, so 75 minutes used is already
        // LimitReached.
        if (action == AppAction.Limited && rule?.DailyLimitMinutes is { } allowed)
        {
            var total = allowed + GrantedMinutes(plan, name, current);
            if (minutesUsedToday >= total)
            {
                return new EnforcementDecision(false, EnforcementReason.LimitReached, MinutesUsed: minutesUsedToday, MinutesAllowed: total);
            }

            return new EnforcementDecision(true, EnforcementReason.Allowed, MinutesUsed: minutesUsedToday, MinutesAllowed: total);
        }

        return new EnforcementDecision(true, EnforcementReason.Allowed);
    }

    /// <summary>The schedule window the device is currently inside, in the profile's own time zone, or null.</summary>
    public static ScheduleWindow? ActiveWindow(EnforcementPlan plan, DateTimeOffset now)
    {
        var local = ToProfileTime(plan.Timezone, now);
        // Minutes since local midnight, so 21:30 gives 1290.
        var minutes = local.Hour * 60 + local.Minute;
        var today = IsoDay(local.DayOfWeek);
        // ISO numbering runs Monday 1 to Sunday 7, so the day before Monday is 7.
        var yesterday = today == 1 ? 7 : today - 1;
        foreach (var window in plan.Schedules)
        {
            // A same-day window includes its start and excludes its end. Equal start and end take
            // the overnight branch and cover 24 hours from the start.
            if (window.StartMinute < window.EndMinute)
            {
                if (!window.Days.Contains(today) || minutes < window.StartMinute || minutes >= window.EndMinute)
                {
                    continue;
                }

                // Windows are tried in list order, and the first match is returned.
                return window;
            }

            // Overnight window: after midnight it still belongs to the day it started on.
            var inTonight = window.Days.Contains(today) && minutes >= window.StartMinute;
            // For a Friday (5) window from 22:00 to 07:00, Saturday at 06:30 gives today 6 and
            // yesterday 5, and 390 < 420, so it matches.
            var inThisMorning = window.Days.Contains(yesterday) && minutes < window.EndMinute;
            if (inTonight || inThisMorning)
            {
                return window;
            }
        }

        return null;
    }

    private static int GrantedMinutes(EnforcementPlan plan, string executable, DateTimeOffset now)
    {
        // Unexpired grants add up, and a grant with a null PackageName counts for every app.
        var total = 0;
        foreach (var grant in plan.TimeGrants)
        {
            if (Expired(grant.ExpiresAtMs, now))
            {
                continue;
            }

            if (grant.PackageName is null || string.Equals(grant.PackageName, executable, StringComparison.OrdinalIgnoreCase))
            {
                total += grant.Minutes;
            }
        }

        return total;
    }

    /// <summary>
    /// A non-positive epoch means no expiry, and the expiry instant itself already counts as
    /// expired.
    /// </summary>
    private static bool Expired(long epochMs, DateTimeOffset now)
        => epochMs > 0 && DateTimeOffset.FromUnixTimeMilliseconds(epochMs) <= now;

    /// <summary>The profile's time zone, falling back to UTC when it cannot be resolved on this machine.</summary>
    public static DateTimeOffset ToProfileTime(string? timezone, DateTimeOffset now)
    {
        try
        {
            // A null or unknown id throws and ends in the catch below. Other exception types
            // propagate.
            return TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(timezone!));
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return now.ToUniversalTime();
        }
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so only Sunday needs remapping to match the ISO values in
    /// ScheduleWindow.Days.
    /// </summary>
    private static int IsoDay(DayOfWeek day)
        => day == DayOfWeek.Sunday ? 7 : (int)day;

    /// <summary>The sentence a child reads instead of an app coming up when enforcement stops it.</summary>
    public static string Explain(EnforcementDecision decision, string displayName)
        => decision.Reason switch
        {
            EnforcementReason.Blocked => $"{displayName} is blocked. Your family decided this one.",
            EnforcementReason.PendingReview => $"{displayName} is new, and your family has not looked at it yet. To use it, ask a parent to allow it: it is waiting for them in the TelreRen app's Family feed.",
            EnforcementReason.Paused => "Your family has paused this computer. It will come back on when they end the pause.",
            EnforcementReason.Scheduled => $"It is {decision.Label ?? "quiet time"}, so {displayName} is not available right now.",
            EnforcementReason.LimitReached => $"Today's {decision.MinutesAllowed} minutes for {displayName} are used up. It comes back tomorrow.",
            EnforcementReason.AlwaysAllowed => $"{displayName} is always available.",
            EnforcementReason.TemporaryException => $"Your family allowed {displayName} for a while.",
            _ => $"{displayName} is available.",
        };
}
