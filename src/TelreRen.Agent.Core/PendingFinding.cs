namespace TelreRen.Agent.Core;

/// <summary>
/// One content finding awaiting reporting.
/// </summary>
public sealed record PendingFinding(
    string Id,
    string Enrollment,
    string ModelName,
    string ModelVersion,
    double Threshold,
    string ContentHash,
    string Kind,
    double Confidence,
    System.DateTime FoundAtUtc,
    int FramesSampled,
    int FramesFlagged)
{
    /// <summary>
    /// Key grouping findings that share enrollment, model and threshold.
    /// </summary>
    public string BatchKey => $"{Enrollment}|{ModelName}|{ModelVersion}|{Threshold}";
}
