/*
 * Defines public value sets for the agent core: the reasons behind an enforcement decision, and
 * the action applied to an app.
 */
namespace TelreRen.Agent.Core;

public enum EnforcementReason
{
    Allowed,
    AlwaysAllowed,
    TemporaryException,
    Blocked,
    PendingReview,
    Paused,
    Scheduled,
    LimitReached,
}

public enum AppAction { Allow, Block, Limited, PendingReview }

/// Why a captured screenshot was not scored.
public enum ScanSkip { None, AlreadySeen, BeforeCursor, TooLarge, Unsupported, Unreadable, BudgetReached }
