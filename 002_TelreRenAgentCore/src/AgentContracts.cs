namespace TelreRen.Agent.Core;

/// <summary>
/// Underlying numbers follow declaration order, so reordering or inserting members changes any
/// stored or transmitted integer values.
/// </summary>
public enum DomainDecision
{
    ExplicitAllow,
    TemporaryAllow,
    ExplicitBlock,
    PlatformBlock,
    CategoryBlock,
    CategoryAlert,
    SafeSearchRedirect,
    RestrictedModeRedirect,
    EncryptedDnsBlock,
    DefaultAllow,
    NotOnAllowlist,
}

public enum DomainAction { Allow, Block, Rewrite }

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
