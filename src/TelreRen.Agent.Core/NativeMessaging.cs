using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelreRen.Agent.Core;

/// <summary>The bounded image-check channel between the browser extension and this agent.</summary>
/// <remarks>
/// The extension can check an image at all only through Chrome's Native Messaging
/// (https://developer.chrome.com/docs/extensions/develop/Concepts/native-messaging). The extension draws an
/// image onto a canvas, caps the result side length, and sends only the small encoded result. Fail closed:
/// a request that cannot be answered is never reported as checked.
/// </remarks>
public static class NativeMessaging
{
    /// <summary>The name Chrome must be given; changing it means every installed profile must be re-registered.</summary>
    public const string HostName = "com.telreren.visual_filter";

    public const int ProtocolVersion = 1;

    // The largest request frame this host reads; ReadFrame refuses anything larger before allocating it.
    public const int MaxRequestBytes = 6 * 1024 * 1024;

    /// <summary>
    /// The extension can only render a small image, so the encoded payload is bounded below the frame limit.
    /// A request over this is refused before any decoding.
    /// </summary>
    public const int MaxDataChars = 4 * 1024 * 1024;

    /// <summary>Chrome's limit on a single message sent from a native host (1 MiB).</summary>
    public const int MaxResponseBytes = 1024 * 1024;

    // Text checking has its own ceiling. Any timeout, parser failure or malformed reply shows the term normally.
    public const int MaxTextChars = 4000;

    /// <summary>
    /// Exactly 32 letters from a to p, the alphabet of Chrome extension ids.
    /// </summary>
    private static readonly Regex ExtensionId = new("^[a-p]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ids are echoed into replies, so they are limited to 1-64 letters, digits, '_' and '-'.
    /// </summary>
    private static readonly Regex RequestId = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

    private static readonly HashSet<string> RequestFields = new() { "v", "id", "type", "format", "data" };
    private static readonly HashSet<string> TextRequestFields = new() { "v", "id", "type", "text", "surface" };
    private static readonly HashSet<string> Formats = new() { "jpeg", "png" };
    private static readonly HashSet<string> TextSurfaces = new() { "browser_search", "browser_page" };

    /// <summary>
    /// The browser channel only ever runs on an artefact whose release gate passed. A model that is present
    /// but not accepted reports itself as such and is never used by a child's browser. An accepted model whose
    /// licence is not yet cleared stays dormant unless it runs on the tester channel.
    /// </summary>
    public static GateState Gate(IBrowserImageClassifier classifier)
    {
        var card = classifier?.Card;
        // A null classifier or card reports unavailable with no model attached.
        if (card is null) return new GateState("unavailable", null);
        if (!card.MeasuredByThisProject)
        {
            // An unaccepted tester build is shown distinctly from a model that was simply not accepted.
            if (classifier is { TesterChannel: true } && card.Rollout == "tester" &&
                classifier.UnavailableReason is null)
                return new GateState("tester_uncalibrated", card);

            return new GateState("model_not_accepted", card);
        }

        // Accepted but with a licence not yet cleared: dormant in a child's browser until review clears it.
        if (!card.LicenseCleared && !classifier.TesterChannel)
            return new GateState(ModelLicence.NotPermitted, card);

        // Checked last, so every state above takes precedence over a reported unavailability.
        if (classifier.UnavailableReason is not null) return new GateState("unavailable", card);
        return new GateState("ready", card);
    }

    public sealed record GateState(string State, ImageModelCard? Card);

    /// <summary>
    /// Only allowed extension ids can ever connect: an unknown id is refused before any request is read.
    /// https://developer.chrome.com/docs/extensions/develop/concepts/native-messaging
    /// </summary>
    public static bool OriginAllowed(string? origin, IEnumerable<string> allowedIds)
    {
        if (origin is null || allowedIds is null) return false;
        if (!origin.StartsWith("chrome-extension://", StringComparison.Ordinal) || !origin.EndsWith('/')) return false;
        var id = origin["chrome-extension://".Length..^1];
        return ExtensionId.IsMatch(id) && allowedIds.Any(allowed => string.Equals(allowed, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reads one native-messaging frame: a 4-byte little-endian length followed by that many UTF-8 bytes.
    /// Returns null at a clean end of stream. Throws when a frame is too large or the stream ends part-way
    /// through, so a corrupt stream can never make this host loop or allocate without bound.
    /// </summary>
    public static byte[]? ReadFrame(Stream input)
    {
        var header = new byte[4];
        var read = ReadExactly(input, header);
        // Zero bytes means the stream ended between frames, which is the clean end.
        if (read == 0) return null;
        if (read < 4) throw new InvalidDataException("truncated frame header");

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with the top bit set reads as negative. Both bounds are checked before the body
        // is allocated.
        if (length < 0 || length > MaxRequestBytes) throw new InvalidDataException("frame larger than this host accepts");

        var body = new byte[length];
        if (ReadExactly(input, body) < length) throw new InvalidDataException("truncated frame body");
        return body;
    }

    public static void WriteFrame(Stream output, byte[] body)
    {
        // Checked before the header is written, so a refused response never leaves a partial frame
        // on the stream.
        if (body.Length > MaxResponseBytes) throw new InvalidDataException("response larger than Chrome accepts");

        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        output.Write(header);
        output.Write(body);
        // Flushing after every frame delivers the reply before the next request is read.
        output.Flush();
    }

    /// <summary>
    /// Handles one request and builds its reply. A request that cannot be parsed or carries no usable id gets
    /// no reply; any other malformed request still gets a rejection.
    /// </summary>
    public static byte[]? Handle(byte[] request, IBrowserImageClassifier classifier, IBrowserTextSafety? text = null)
    {
        JsonElement root;
        try
        {
            // A valid request is a flat object, so deeper nesting throws JsonException and gets no
            // reply.
            var options = new JsonDocumentOptions { MaxDepth = 4 };
            using var document = JsonDocument.Parse(request, options);
            // Clone keeps the root usable after the document is disposed at the end of the try
            // block.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }

        // Without a valid id a reply cannot be matched to its request, so none is sent.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("id", out var idValue) ||
            idValue.ValueKind != JsonValueKind.String ||
            !RequestId.IsMatch(idValue.GetString()!))
            return null;

        var id = idValue.GetString()!;
        var type = root.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String
            ? typeValue.GetString()
            : null;

        // Routed before the image field check, because "text" and "surface" are not in
        // RequestFields and would be rejected.
        if (type == "classify_text") return HandleText(id, root, text);

        // An unknown type is echoed as "classify" so that the rejection still names a type the
        // extension knows.
        var echoedType = type is "status" or "classify" ? type! : "classify";

        if (root.EnumerateObject().Any(property => !RequestFields.Contains(property.Name)) ||
            !root.TryGetProperty("v", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var protocol) ||
            protocol != ProtocolVersion ||
            type is not ("status" or "classify"))
            return Answer(id, echoedType, "rejected", null);

        var gate = Gate(classifier);

        // Status returns the gate state even when the model cannot run, so the extension can show
        // why.
        if (type == "status") return Answer(id, "status", gate.State, gate.Card);

        if (!root.TryGetProperty("format", out var formatValue) ||
            formatValue.ValueKind != JsonValueKind.String ||
            !Formats.Contains(formatValue.GetString()!) ||
            !root.TryGetProperty("data", out var dataValue) ||
            dataValue.ValueKind != JsonValueKind.String)
            return Answer(id, "classify", "rejected", gate.Card);

        var data = dataValue.GetString()!;
        // Measured in base64 characters before decoding. 4 MiB of characters decodes to about 3
        // MiB.
        if (data.Length == 0 || data.Length > MaxDataChars) return Answer(id, "classify", "rejected", gate.Card);

        // The gate is applied after validation, so a malformed request reads as rejected rather
        // than as the gate state.
        if (gate.State is not ("ready" or "tester_uncalibrated")) return Answer(id, "classify", gate.State, gate.Card);

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            return Answer(id, "classify", "rejected", gate.Card);
        }

        BrowserImageVerdict? verdict;
        try
        {
            verdict = classifier.Classify(bytes);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            verdict = null;
        }
        finally
        {
            // The decoded image is zeroed whether classification succeeded, returned null or
            // threw.
            Array.Clear(bytes);
        }

        // A null verdict is never reported as ok, so an image that could not be classified never
        // counts as checked.
        return verdict is null
            ? Answer(id, "classify", "unreadable", gate.Card)
            : Answer(id, "classify", "ok", gate.Card, verdict);
    }

    // Same fail-closed shape as the image path: a request that is malformed, oversized, or that the layer
    // cannot answer is NEVER treated as safe and never alerts - it reports a state and shows the term normally.
    private static byte[] HandleText(string id, JsonElement root, IBrowserTextSafety? text)
    {
        // The same whitelist and version checks as the image path, applied to the text field set.
        if (root.EnumerateObject().Any(property => !TextRequestFields.Contains(property.Name)) ||
            !root.TryGetProperty("v", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var protocol) ||
            protocol != ProtocolVersion ||
            !root.TryGetProperty("text", out var textValue) ||
            textValue.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("surface", out var surfaceValue) ||
            surfaceValue.ValueKind != JsonValueKind.String ||
            !TextSurfaces.Contains(surfaceValue.GetString()!))
            return AnswerText(id, "rejected", alerted: false);

        var subject = textValue.GetString()!;
        // Whitespace-only text is rejected. The length limit counts UTF-16 characters, not bytes.
        if (subject.Trim().Length == 0 || subject.Length > MaxTextChars) return AnswerText(id, "rejected", alerted: false);

        // The request was valid, so a missing layer reports unavailable rather than rejected.
        if (text is null) return AnswerText(id, "unavailable", alerted: false);

        BrowserTextVerdict verdict;
        try
        {
            verdict = text.Check(subject, surfaceValue.GetString()!);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            verdict = BrowserTextVerdict.Unavailable;
        }

        // A state outside the four known ones is sent as unavailable, so the layer cannot pass new
        // states to the extension.
        var state = verdict.State is "ok" or "not_monitoring" or "degraded" or "unavailable" ? verdict.State : "unavailable";
        // Only an ok state can alert. A degraded or unavailable verdict never alerts, even if
        // Alerted is set.
        return AnswerText(id, state, alerted: state == "ok" && verdict.Alerted);
    }

    private static byte[] AnswerText(string id, string state, bool alerted)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, flushing its buffer, before ToArray reads the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", ProtocolVersion);
            writer.WriteString("id", id);
            writer.WriteString("type", "classify_text");
            writer.WriteString("state", state);
            writer.WriteBoolean("alerted", alerted);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Runs the request/reply loop until Chrome closes the stream. A malformed stream ends the loop rather
    /// than being retried from the middle of a frame, which could never be a valid position.
    /// </summary>
    public static int Serve(Stream input, Stream output, IBrowserImageClassifier classifier, IBrowserTextSafety? text = null)
    {
        var handled = 0;
        while (true)
        {
            byte[]? request;
            try
            {
                request = ReadFrame(input);
            }
            catch (InvalidDataException)
            {
                // A malformed frame ends serving. The return value is the number of replies
                // written.
                return handled;
            }

            if (request is null) return handled;

            var answer = Handle(request, classifier, text);
            // Requests that get no reply are not counted in the result.
            if (answer is null) continue;

            WriteFrame(output, answer);
            handled++;
        }
    }

    private static byte[] Answer(string id, string type, string state, ImageModelCard? card, BrowserImageVerdict? verdict = null)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", ProtocolVersion);
            writer.WriteString("id", id);
            writer.WriteString("type", type);
            writer.WriteString("state", state);

            if (card is null)
                writer.WriteNull("model");
            else
            {
                writer.WriteStartObject("model");
                writer.WriteString("name", card.Name);
                writer.WriteString("version", card.Version);
                writer.WriteBoolean("measured_by_this_project", card.MeasuredByThisProject);
                // Mirrors measured_by_this_project, because the card carries no separate
                // calibration field.
                writer.WriteBoolean("calibrated", card.MeasuredByThisProject);
                writer.WriteString("rollout", card.Rollout);
                writer.WriteEndObject();
            }

            if (verdict is not null)
            {
                writer.WriteBoolean("flagged", verdict.Flagged);
                // Clamped to [0, 1], so 1.3 is sent as 1 and -0.2 as 0.
                writer.WriteNumber("confidence", Math.Clamp(verdict.Confidence, 0.0, 1.0));
                // Cut to the first 40 UTF-16 characters to keep replies small.
                writer.WriteString("label", verdict.Label.Length > 40 ? verdict.Label[..40] : verdict.Label);
            }

            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static int ReadExactly(Stream input, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = input.Read(buffer, total, buffer.Length - total);
            // A read of 0 marks end of stream. Callers compare the total with the buffer length to
            // detect a short read.
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>Encodes text as UTF-8.</summary>
    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
}
