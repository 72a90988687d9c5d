namespace TelreRen.Agent.Core;

/// <summary>The outcome of checking one image sent by the browser extension.</summary>
public sealed record BrowserImageVerdict(bool Flagged, double Confidence, string Label);

/// <summary>An image classifier the browser channel can run.</summary>
public interface IBrowserImageClassifier
{
    ImageModelCard? Card { get; }

    string? UnavailableReason { get; }

    BrowserImageVerdict? Classify(byte[] encoded);

    /// <summary>
    /// Defaults to false, so an implementation is on the tester channel only when it overrides
    /// this. Gate relies on that default.
    /// </summary>
    public bool TesterChannel => false;
}

/// <summary>The outcome of checking one piece of text sent by the browser extension.</summary>
public sealed record BrowserTextVerdict(string State, bool Alerted)
{
    public static BrowserTextVerdict Unavailable { get; } = new("unavailable", false);
}

/// <summary>A text-safety layer the browser channel can ask.</summary>
public interface IBrowserTextSafety
{
    BrowserTextVerdict Check(string text, string surface);

    /// <summary>
    /// Without an override, readiness reports unavailable rather than implying that the layer can
    /// answer.
    /// </summary>
    public BrowserTextVerdict Readiness() => BrowserTextVerdict.Unavailable;
}
