/*
 * Plan inputs that EnforcementEngine reads when deciding whether an app may run.
 */
using System;
using System.Collections.Generic;

namespace TelreRen.Agent.Core;

public sealed record AppRule(string PackageName, AppAction Action, int? DailyLimitMinutes, bool AlwaysAllowed);

public sealed record ScheduleWindow(string Id, string Kind, string? Label, IReadOnlyList<int> Days, int StartMinute, int EndMinute);

public sealed record PauseState(bool Active, string? Scope, long UntilMs);

/// <summary>
/// A null PackageName makes the grant count for every app.
/// </summary>
public sealed record TimeGrant(string PackageName, int Minutes, long ExpiresAtMs);
