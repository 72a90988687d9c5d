using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.SafetyAlerts;
using TelreRen.Agent.Core.TextSafety;

namespace TelreRen.Agent.Windows;

/// <summary>
/// The on-device text model in one directory: card.json (checked: its fields, its labels, and the SHA-256 of the
/// weights), tokenizer.json (BPE or Unigram) and model.onnx (input_ids and attention_mask in, one logit per label out).
/// A label that is a safety category is scored as a category, a stage label as a stage, any other as context.
/// </summary>
public sealed class OnnxTextScorer : ITextScorer, IDisposable
{
    /// <summary>
    /// A label found in both SafetyCategory.All and this set is scored as a category, because the
    /// category test comes first.
    /// </summary>
    private static readonly HashSet<string> Stages = ["INSTRUCTIONS_OR_ENCOURAGEMENT", "PLAN", "INTENT", "IDEATION"];
    private readonly InferenceSession? _session;
    private readonly Func<string, List<int>>? _encode;
    private readonly string[] _labels = [];
    private readonly string? _reason;
    private readonly bool _calibrated;
    private readonly string _modelId = "";

    /// <summary>The scorer over <paramref name="directory"/>; null when there is no such directory.</summary>
    public static OnnxTextScorer? Open(string directory) => Directory.Exists(directory) ? new OnnxTextScorer(directory) : null;

    /// <summary>
    /// Any failure in the catch list leaves a working object with _reason set, and Score then marks
    /// every item Unchecked instead of throwing. Fields not reached before the failure keep their
    /// defaults.
    /// </summary>
    private OnnxTextScorer(string directory)
    {
        try
        {
            using var card = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "card.json")));
            var root = card.RootElement;
            string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : throw new InvalidDataException($"the model card has no `{name}`");
            // These fields only have to be present as strings; their values are not read here.
            foreach (var field in new[] { "licence", "data_licence", "source" }) Text(field);
            _modelId = Text("name") + ":" + Text("version");
            _labels = root.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array
                ? labels.EnumerateArray().Select(label => label.GetString() ?? "").ToArray() : [];
            // A JSON null in the list becomes "" and fails this test, just as an empty list does.
            if (_labels.Length == 0 || _labels.Any(label => label.Length == 0)) throw new InvalidDataException("the model card lists no labels");
            _calibrated = root.TryGetProperty("measured_by_this_project", out var measured) && measured.ValueKind == JsonValueKind.True;
            var (required, approved) = ModelLicence.Read(root, "licence", "data_licence");
            LicenseCleared = !required || approved;
            LicenseReviewPending = LicenseCleared ? [] : [_modelId];

            var weights = Path.Combine(directory, "model.onnx");
            using (var stream = File.OpenRead(weights))
            {
                // The weights are hashed before InferenceSession opens them, so a file that
                // differs from its card is never loaded.
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(Text("sha256"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("model.onnx is not the file its card describes (SHA-256 differs)");
            }

            var tokenizer = Path.Combine(directory, "tokenizer.json");
            using (var document = JsonDocument.Parse(File.ReadAllText(tokenizer)))
            {
                var type = document.RootElement.GetProperty("model").GetProperty("type").GetString();
                if (type == "BPE")
                {
                    var bpe = ByteLevelBpeTokenizer.Load(tokenizer);
                    // BPE encoding is capped at 512 tokens; the Unigram path passes no cap here.
                    _encode = text => bpe.Encode(text, 512);
                }
                else if (type == "Unigram")
                {
                    _encode = UnigramTokenizer.Load(tokenizer).Encode;
                }
                else
                {
                    throw new InvalidDataException($"tokenizer.json has a model type this agent cannot read ({type})");
                }
            }

            _session = new InferenceSession(weights);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or KeyNotFoundException or InvalidOperationException or OnnxRuntimeException)
        {
            _reason = error.Message;
        }
    }

    /// <summary>
    /// Null when the model loaded.
    /// </summary>
    public string UnavailableReason => _reason!;

    public bool LicenseCleared { get; } = true;

    public IReadOnlyList<string> LicenseReviewPending { get; } = [];

    public IReadOnlyList<TextModelResult> Score(IReadOnlyList<(string Id, string Text)> items, CancellationToken cancellation = default) =>
        items.Select(item => _reason is not null ? TextModelResult.Unchecked(item.Id, _reason) : Run(item.Id, item.Text)).ToList();

    private TextModelResult Run(string id, string text)
    {
        try
        {
            var ids = _encode!(text).Select(token => (long)token).ToArray();
            // A batch of one sequence, as long as the token list.
            var shape = new[] { 1, ids.Length };
            using var outputs = _session!.Run(
            [
                NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(ids, shape)),
                NamedOnnxValue.CreateFromTensor("attention_mask", new DenseTensor<long>(Enumerable.Repeat(1L, ids.Length).ToArray(), shape)),
            ]);
            var logits = outputs.First(output => output.Name == "logits").AsEnumerable<float>().ToArray();
            // One logit per label, in card order. A mismatch marks only this item Unchecked, not
            // the whole batch.
            if (logits.Length != _labels.Length) throw new InvalidDataException($"the model gave {logits.Length} scores for {_labels.Length} labels");

            Dictionary<string, double> categories = [], stage = [], context = [];
            for (var index = 0; index < _labels.Length; index++)
            {
                var label = _labels[index];
                var target = SafetyCategory.All.Contains(label) ? categories : Stages.Contains(label) ? stage : context;
                // Independent sigmoid per label, so scores need not sum to 1: logit 0 gives 0.5
                // and logit 2 gives about 0.881.
                target[label] = 1 / (1 + Math.Exp(-logits[index]));
            }

            return new TextModelResult
            {
                ItemId = id, Categories = categories, Stage = stage, Context = context,
                Calibrated = _calibrated, ModelIds = [_modelId], LicenseCleared = LicenseCleared,
            };
        }
        catch (Exception error) when (error is OnnxRuntimeException or InvalidDataException)
        {
            return TextModelResult.Unchecked(id, "the text model failed: " + error.Message);
        }
    }

    public void Dispose() => _session?.Dispose();
}
