using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core;

/// <summary>
/// The server's answer about whether to update, as the agent uses it.
/// </summary>
public sealed record SoftwareAnswer
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; init; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("download_sha256")]
    public string? DownloadSha256 { get; init; }
}

/// <summary>An update the agent has decided to apply, after every check.</summary>
public sealed record OfferedUpdate(string Version, Uri Url, string Sha256);

/// <summary>
/// Decides whether an offered version may be applied.
///
/// Every question here is fail-closed: a missing version, an unreadable
/// checksum, a download from anywhere else, or a version that is not strictly
/// newer all end in "no". Nothing in this file talks to the network.
/// </summary>
public static class UpdateDecision
{
    /// <summary>The only hosts the agent will fetch an installer from.</summary>
    public static readonly IReadOnlyList<string> DownloadHosts = ["files.vendor.example"];

    public static bool AllowedDownload(Uri url) =>
        url.Scheme == Uri.UriSchemeHttps
        && string.IsNullOrEmpty(url.UserInfo)
        && DownloadHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>The decision to apply, or the reason not to.</summary>
    public static OfferedUpdate? Plan(string? running, SoftwareAnswer? answer, out string reason)
    {
        if (answer?.Status is not ("update_available" or "unsupported"))
        {
            reason = $"status {answer?.Status ?? "missing"}";
            return null;
        }

        if (answer.LatestVersion is null || answer.DownloadUrl is null || answer.DownloadSha256 is null)
        {
            reason = "no download offered";
            return null;
        }

        if (!Uri.TryCreate(answer.DownloadUrl, UriKind.Absolute, out var url) || !AllowedDownload(url))
        {
            reason = "the download address is not the https download host";
            return null;
        }

        var sha256 = answer.DownloadSha256.ToLowerInvariant();
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            reason = "no usable checksum";
            return null;
        }

        // An unreadable version on either side is a fail-closed non-update:
        // never apply an installer the agent cannot prove is newer.
        if (running is null || Compare(answer.LatestVersion, running) is not { } order)
        {
            reason = "a version could not be read";
            return null;
        }

        if (order <= 0)
        {
            reason = $"{answer.LatestVersion} is not newer than {running}";
            return null;
        }

        reason = "newer version offered";
        return new OfferedUpdate(answer.LatestVersion, url, sha256);
    }

    /// <summary>
    /// Compare two dotted versions. Only 1 to 4 fully numeric segments compare;
    /// anything else stops the update rather than
    /// comparing a string that might be newer.
    /// </summary>
    public static int? Compare(string left, string right)
    {
        var a = Parts(left);
        var b = Parts(right);
        if (a is null || b is null)
        {
            return null;
        }

        for (var index = 0; index < Math.Max(a.Length, b.Length); index++)
        {
            var x = index < a.Length ? a[index] : 0;
            var y = index < b.Length ? b[index] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }

        return 0;
    }

    /// <summary>
    /// True when this version's download already failed recently.
    /// A version the agent has already tried once, inside the window, is left
    /// until either the window passes or a newer release appears — so a bad
    /// release can be corrected instead of retrying the same file every sweep.
    /// </summary>
    public static bool BackingOff(
        string version,
        (string Version, DateTimeOffset At)? lastAttempt,
        DateTimeOffset now,
        TimeSpan? retryAfter = null) =>
        lastAttempt is { } attempt
        && attempt.Version == version
        && now - attempt.At < (retryAfter ?? TimeSpan.FromHours(24));

    private static int[]? Parts(string version)
    {
        var segments = version.Trim().Split('.');
        if (segments.Length is < 1 or > 4)
        {
            return null;
        }

        var numbers = new int[segments.Length];
        for (var index = 0; index < segments.Length; index++)
        {
            if (segments[index].Length == 0
                || !segments[index].All(char.IsAsciiDigit)
                || !int.TryParse(segments[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[index]))
            {
                return null;
            }
        }

        return numbers;
    }
}
