namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>Inputs to one event's alert decision.</summary>
public sealed record PolicyInput(
    IReadOnlyDictionary<string, double> Scores,
    LocalContext Context,
    FamilyPolicy Policy,
    bool Calibrated,
    bool Suppressed);
