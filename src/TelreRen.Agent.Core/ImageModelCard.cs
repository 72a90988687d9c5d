using System.Security.Cryptography;
using System.Text.Json;

namespace TelreRen.Agent.Core;

/// <summary>
/// The model card that ships with a detector's weights: what the model is,
/// how its input must be prepared, and whether its licence lets this product use it.
/// </summary>
public sealed record ImageModelCard
{
    /// <summary>What it is called.</summary>
    public required string Name { get; init; }

    /// <summary>Which build of the model this is.</summary>
    public required string Version { get; init; }

    /// <summary>The licence the software is distributed under.</summary>
    public required string Licence { get; init; }

    /// <summary>The conditions attached to the weights - usually stricter than <see cref="Licence"/>.</summary>
    public required string DataLicence { get; init; }

    /// <summary>Where the weights came from, so the claim can be re-checked.</summary>
    public required string Source { get; init; }

    /// <summary>The side length, in pixels, the network expects - e.g. 224.</summary>
    public required int InputSize { get; init; }

    /// <summary>Per-channel mean (R, G, B, each 0-1) the network was centred on during training.</summary>
    public required double[] Mean { get; init; }

    /// <summary>Per-channel standard deviation, in the order <see cref="Mean"/> was given.</summary>
    public required double[] Std { get; init; }

    /// <summary>The labels the network predicts, in output order.</summary>
    public required string[] Labels { get; init; }

    /// <summary>Which of <see cref="Labels"/> the app surfaces as a candidate.</summary>
    public required string FlagLabel { get; init; }

    /// <summary>
    /// What this model was measured at, and where.
    /// </summary>
    public required ImageModelMeasurement Measured { get; init; }

    /// <summary>What it gets wrong. Empty here would be dishonest, not reassuring.</summary>
    public required string[] Limitations { get; init; }

    /// <summary>SHA-256 of the weights file, so a swapped file is not used in silence.</summary>
    public required string Sha256 { get; init; }

    /// <summary>
    /// Whether <see cref="Measured"/> was taken on this project's own data.
    /// </summary>
    public bool MeasuredByThisProject { get; init; }

    /// <summary>
    /// Who a model is offered to. The default is <c>production</c>, so a card written
    /// by an older build or by hand can never promote a model it was not checked for.
    /// Only <c>tester</c> is read as anything else.
    /// </summary>
    public string Rollout { get; init; } = "production";

    /// <summary>
    /// Whether the weights' own licence must be explicitly cleared before this
    /// project offers them. Defaults to true so a hand-written or newly-pasted
    /// model card cannot bypass the gate by omitting this field.
    /// </summary>
    public bool LicenseReviewRequired { get; init; } = true;

    /// <summary>
    /// Whether the weights licence has been explicitly approved. By default this is false.
    /// </summary>
    public bool LicenseReviewApproved { get; init; }

    /// <summary>Whether this card's licence posture permits this build to offer its weights.</summary>
    /// <remarks>
    /// This controls product availability only.
    /// </remarks>
    public bool LicenseCleared => !LicenseReviewRequired || LicenseReviewApproved;

    /// <summary>Reasons a model card was not accepted.</summary>
    public sealed record Refusal(string Reason);

    /// <summary>
    /// Reads a model card, or says why it was not accepted.
    /// </summary>
    public static (ImageModelCard? Card, Refusal? Refusal) Read(string json)
    {
        JsonElement root;
        try { using var document = JsonDocument.Parse(json); root = document.RootElement.Clone(); }
        catch (JsonException ex) { return (null, new Refusal($"the model card is not readable: {ex.Message}")); }
        if (root.ValueKind != JsonValueKind.Object) return (null, new Refusal("the model card is not an object"));

        foreach (var field in new[] { "name", "version", "licence", "data_licence", "source", "sha256" })
            if (Text(root, field) is null) return (null, new Refusal($"the model card has no `{field}`"));

        if (!root.TryGetProperty("measured", out var measured) || measured.ValueKind != JsonValueKind.Object)
            return (null, new Refusal("the model card has no `measured` block, so there is no evidence of what this model does. A model without one is not installed."));

        var threshold = Number(measured, "threshold");
        if (threshold is not > 0 or not < 1)
            return (null, new Refusal("the model card's `measured.threshold` is missing or not a probability. A measurement without the threshold it was taken at says nothing about how the model will behave."));

        var limitations = Strings(root, "limitations");
        if (limitations.Length == 0)
            return (null, new Refusal("the model card lists no `limitations`. Every model has them, and a finding this product cannot explain is worse than no finding."));

        var labels = Strings(root, "labels");
        var flagLabel = Text(root, "flag_label");
        if (labels.Length < 2 || flagLabel is null || !labels.Contains(flagLabel))
            return (null, new Refusal("the model card's `labels` and `flag_label` do not agree"));

        var inputSize = Number(root, "input_size");
        if (inputSize is not >= 16 or not <= 2048)
            return (null, new Refusal("the model card's `input_size` is missing or implausible"));

        var mean = Numbers(root, "mean");
        var std = Numbers(root, "std");
        if (mean.Length != 3 || std.Length != 3 || std.Any(value => value == 0))
            return (null, new Refusal("the model card's `mean` and `std` must be three usable numbers each"));

        var (required, approved) = ModelLicence.Read(root, "licence", "data_licence");

        return (new ImageModelCard
        {
            Name = Text(root, "name")!,
            Version = Text(root, "version")!,
            Licence = Text(root, "licence")!,
            DataLicence = Text(root, "data_licence")!,
            Source = Text(root, "source")!,
            InputSize = (int)inputSize.Value,
            Mean = mean,
            Std = std,
            Labels = labels,
            FlagLabel = flagLabel,
            Measured = new ImageModelMeasurement(threshold.Value, Number(measured, "accuracy"),
                Number(measured, "precision"), Number(measured, "recall"), Number(measured, "auc"),
                Text(measured, "evaluated_on") ?? "not stated"),
            Limitations = limitations,
            Sha256 = Text(root, "sha256")!.ToLowerInvariant(),
            MeasuredByThisProject = root.TryGetProperty("measured_by_this_project", out var measuredHere) && measuredHere.ValueKind == JsonValueKind.True,
            Rollout = Text(root, "rollout") == "tester" ? "tester" : "production",
            LicenseReviewRequired = required,
            LicenseReviewApproved = approved
        }, null);
    }

    /// <summary>Whether the weights file on disk is the one this card measured. A swapped file is not.</summary>
    public bool Matches(string weightsPath)
    {
        try
        {
            using var stream = File.OpenRead(weightsPath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == Sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>A sentence saying what was checked and on what basis - for a finding's own detail.</summary>
    public string Provenance()
    {
        var evaluated = $"{Name} {Version} ({Licence})";
        var origin = Measured.EvaluatedOn;
        var accuracy = Measured.Accuracy is { } value ? $"at {value:P1} accuracy " : "";
        return $"Checked on this computer by {evaluated}, which was measured {accuracy}on {origin}. It can be wrong.";
    }

    private static string? Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? Number(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    private static string[] Strings(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : Array.Empty<string>();

    private static double[] Numbers(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Number).Select(item => item.GetDouble()).ToArray()
            : Array.Empty<double>();
}
