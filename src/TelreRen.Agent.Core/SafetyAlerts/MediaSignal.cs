using System.Text.Json.Nodes;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>A multimodal signal (image / audio / video keyframe) entering the shared decision core.</summary>
/// <param name="Category">The taxonomy category the classifier scored.</param>
/// <param name="Score">In [0,1].</param>
/// <param name="Threshold">The classifier threshold in force.</param>
/// <param name="Calibrated">True when the classifier is calibrated; false is the tester channel.</param>
/// <param name="MediaKind">"image" | "audio_clip" | "video_keyframe".</param>
/// <param name="ModelIds">The classifier id(s) that produced the score.</param>
/// <param name="OccurredAt">Epoch ms.</param>
public sealed record MediaSignal(
    string Category,
    double Score,
    double Threshold,
    bool Calibrated,
    string MediaKind,
    IReadOnlyList<string> ModelIds,
    long OccurredAt,
    SourceInfo Source,
    string? MediaId = null,
    int? FramesSampled = null,
    int? FramesFlagged = null,
    string? EventId = null,
    bool LicenseCleared = true);
