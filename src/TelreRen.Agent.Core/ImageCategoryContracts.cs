namespace TelreRen.Agent.Core;

/// <summary>
/// Seam the image classifier sits behind: one category and a numeric
/// score per image.
///
/// Generic over the host's image type so this interface stays free of
/// platform types.
/// </summary>
public interface IImageCategoryModel<in TImage>
{
    /// <summary>
    /// Names the single category that every Score result from this model belongs to.
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Identifies a specific model file/version, never the model binary itself.
    /// </summary>
    string ModelId { get; }

    /// <summary>
    /// False means `Score` is a structural placeholder and must not
    /// trigger enforcement.
    /// </summary>
    bool Calibrated { get; }

    /// <summary>
    /// True only when this category's model may be used in an enforcement path.
    /// </summary>
    bool LicenseCleared { get; }

    /// <summary>
    /// One score for <paramref name="image"/> in this category.
    /// </summary>
    ImageCategoryScore Score(TImage image);
}

/// One model's score for an image: its category and its value.
public sealed record ImageCategoryScore(string Category, double Value);

/// A category's standing in the registry: whether a model supports it, and which.
public sealed record ImageCategoryStatus(
    string Category, string State, string? ModelId, bool Calibrated, bool LicenseCleared, string? Reason);

/// One category's verdict for one image: scored, unreadable or unsupported.
public sealed record ImageCategoryResult(string Category, string State, ImageCategoryScore? Score);

/// String values for the two image category states.
public static class ImageCategoryState
{
    /// <summary>
    /// Plain == against these constants is ordinal and case-sensitive, so stored values must match
    /// this lowercase spelling exactly.
    /// </summary>
    public const string Supported = "supported";
    public const string Unsupported = "unsupported";
}
