/*
 * Checks per-category image models once at construction, then looks them up, reports coverage and
 * runs them over an image. The fixed category list drives both Status and Classify, so each
 * returns one entry per category in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreRen.Agent.Core;

/// <summary>The taxonomy's image categories and the on-device models registered for them.</summary>
public sealed class ImageCategoryRegistry<TImage>
{
    /// <summary>
    /// The constructor rejects any model whose category is not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> ImageCategories =
    [
        "SEXUAL_CONTENT",
        "VIOLENCE_THREATS",
        "DRUGS_ALCOHOL",
        "WEAPONS",
        "HATE",
    ];

    public const string Scored = "scored";
    public const string Unreadable = "unreadable";
    public const string NoModelReason = "no_on_device_model_for_category";

    /// <summary>
    /// Keys match by exact, case-sensitive text, the same comparison the constructor's list check
    /// uses.
    /// </summary>
    private readonly Dictionary<string, IImageCategoryModel<TImage>> _models =
        new(StringComparer.Ordinal);

    public ImageCategoryRegistry(IEnumerable<IImageCategoryModel<TImage>> models)
    {
        foreach (var model in models)
        {
            if (!ImageCategories.Contains(model.Category))
                throw new ArgumentException(
                    $"{model.Category} is not an image category", nameof(models));
            // TryAdd fails on a second model for the same category, so a duplicate throws instead
            // of replacing the first.
            if (!_models.TryAdd(model.Category, model))
                throw new ArgumentException(
                    $"two models registered for {model.Category}", nameof(models));
        }
    }

    /// <summary>
    /// Returns null both for a listed category with no model and for any name outside the list.
    /// </summary>
    public IImageCategoryModel<TImage>? For(string category) =>
        _models.GetValueOrDefault(category);

    /// <summary>A category with no model is not hidden; it is reported as unsupported with the
    /// reason.</summary>
    public IReadOnlyList<ImageCategoryStatus> Status() =>
        ImageCategories
            .Select(category => _models.TryGetValue(category, out var model)
                ? new ImageCategoryStatus(category, ImageCategoryState.Supported, model.ModelId,
                    model.Calibrated, model.LicenseCleared, null)
                : new ImageCategoryStatus(category, ImageCategoryState.Unsupported, null, false, true,
                    NoModelReason))
            .ToList();

    /// <summary>One verdict per category, always, and never a null: a safety we cannot measure
    /// is false assurance.</summary>
    public IReadOnlyDictionary<string, ImageCategoryResult> Classify(TImage image)
    {
        var verdicts = new Dictionary<string, ImageCategoryResult>(StringComparer.Ordinal);
        foreach (var category in ImageCategories)
        {
            if (!_models.TryGetValue(category, out var model))
            {
                verdicts[category] = new ImageCategoryResult(category, ImageCategoryState.Unsupported, null);
                continue;
            }

            // A null score and a score labelled with another category both end as Unreadable, and
            // only a score naming this exact category is kept. For example, a WEAPONS model that
            // returns a HATE score leaves WEAPONS Unreadable.
            var score = model.Score(image);
            verdicts[category] = score is null
                ? new ImageCategoryResult(category, Unreadable, null)
                : score.Category != category
                    // A contract violation is a bug, not a judgement about the image.
                    ? new ImageCategoryResult(category, Unreadable, null)
                    : new ImageCategoryResult(category, Scored, score);
        }
        return verdicts;
    }
}

/// <summary>
/// Threshold is required, while each metric may be null.
/// </summary>
public sealed record ImageModelMeasurement(
    double Threshold,
    double? Accuracy,
    double? Precision,
    double? Recall,
    double? Auc,
    string EvaluatedOn);
