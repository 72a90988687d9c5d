namespace TelreRen.Agent.Core;

/// <summary>Defaults shared by the endpoint agents.</summary>
public static class AgentDefaults
{
    /// <summary>Where the managed TelreRen API lives. A self-hosted server may use plain HTTP, but
    /// only on this computer (localhost).</summary>
    public const string ProductionApiBase = "https://api.parental-filter.example";

    /// <summary>Returns null when the server address can be trusted; otherwise a plain-language reason, so
    /// a mistyped address is caught at setup rather than left silently protecting nothing. HTTPS always
    /// qualifies; plain HTTP only for a loopback server, which is the self-host evaluator's own machine.</summary>
    public static string? ValidateApiBase(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "The server address is empty.";
        }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return "The server address must start with https://.";
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return null;
        }
        // IsLoopback also accepts the name localhost, so plain HTTP to any other host, including
        // one on the local network, is refused.
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        {
            return null;
        }
        return "The server address must start with https://. Plain http:// is only allowed for a "
             + "development server on this computer (localhost).";
    }
}
