using System.Globalization;
using System.Text;

namespace TelreRen.Agent.Core;

/// <summary>
/// Hostnames as the blocklist sees them.
/// </summary>
public static class DomainNames
{
    /// <summary>
    /// These are the DNS limits: 253 characters for a whole name without its trailing dot, 63 per
    /// label.
    /// </summary>
    const int MaxHostLength = 253;
    const int MaxLabelLength = 63;

    /// <returns>The canonical form of <paramref name="value"/>, or null when it is not usable as a host
    /// name. Input may be typed by a person, so nothing is taken at face value.</returns>
    public static string? Normalise(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var host = value.Trim();
        // A pasted URL or "host:443" is reduced to its host.
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            host = host[(scheme + 3)..];
        }
        host = CutAt(host, '/');
        host = CutAt(host, '?');
        host = CutAt(host, '#');
        // The last '@' is used, so user info that itself holds '@' is dropped whole. This runs
        // after the path cuts, so an '@' in a path or query is ignored.
        var at = host.LastIndexOf('@');
        if (at >= 0)
        {
            host = host[(at + 1)..];
        }
        if (host.StartsWith('['))
        {
            // An IPv6 literal: the address itself has colons in it, so the port is found after the
            // closing bracket rather than by cutting at the first colon.
            var close = host.IndexOf(']');
            host = close > 0 ? host[1..close] : host[1..];
        }
        else if (host.Count(character => character == ':') == 1)
        {
            host = CutAt(host, ':');
        }
        // FormKC folds compatibility characters such as full-width letters to plain ones. A
        // trailing dot is trimmed so "example.com." equals "example.com".
        host = host.Normalize(NormalizationForm.FormKC).Trim().Trim('.').ToLowerInvariant();
        if (host.Length == 0)
        {
            return null;
        }
        // Only names with non-ASCII characters are converted, so lookups and rules compare in xn--
        // form.
        if (host.Any(character => character > 127))
        {
            var ascii = ToPunycode(host);
            if (ascii is null)
            {
                return null;
            }
            host = ascii;
        }
        // Single-label names are unqualified search engine queries, not sites.
        if (!host.Contains('.') || host.Length > MaxHostLength)
        {
            return null;
        }
        // This catches "a..b", since the empty label between the two dots fails.
        if (host.Split('.').Any(label => label.Length == 0 || label.Length > MaxLabelLength))
        {
            return null;
        }
        if (host.IndexOfAny([' ', '\t', '\n', '\r', '_', '/', '\\']) >= 0)
        {
            return null;
        }
        // A leading www. is dropped, but only when something sits under it, so a host that happens to
        // start with the four letters is still itself.
        if (host.StartsWith("www.", StringComparison.Ordinal) && host.Count(character => character == '.') > 1)
        {
            host = host[4..];
        }
        return host.Length == 0 ? null : host;
    }

    /// <summary>Every suffix of <paramref name="host"/>, nearest first. Blocking example.com also blocks
    /// its subdomains, so a lookup walks these until one is on the list.</summary>
    public static IEnumerable<string> Parents(string host)
    {
        var candidate = host;
        while (!string.IsNullOrEmpty(candidate))
        {
            // "a.example.com" yields "a.example.com", "example.com", then "com". Nearest first
            // means the most specific rule wins.
            yield return candidate;
            var dot = candidate.IndexOf('.');
            if (dot < 0)
            {
                yield break;
            }
            candidate = candidate[(dot + 1)..];
        }
    }

    /// <returns>The rule that matches, or null. This is the whole of domain matching: there is no
    /// substring matching and no wildcard.</returns>
    public static string? Match(string? host, IReadOnlySet<string> rules)
    {
        if (string.IsNullOrEmpty(host) || rules.Count == 0)
        {
            return null;
        }
        foreach (var candidate in Parents(host))
        {
            if (rules.Contains(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    static string CutAt(string value, char separator)
    {
        var at = value.IndexOf(separator);
        return at < 0 ? value : value[..at];
    }

    /// <summary>Convert a host to its ASCII form, falling back to label by label when the whole name is
    /// refused; null when a label cannot be converted.</summary>
    static string? ToPunycode(string host)
    {
        var idn = new IdnMapping { AllowUnassigned = true, UseStd3AsciiRules = false };
        try
        {
            return idn.GetAscii(host);
        }
        catch (ArgumentException)
        {
            var labels = new List<string>();
            foreach (var label in host.Split('.'))
            {
                if (label.Length == 0)
                {
                    return null;
                }
                // ASCII labels pass through as they are, so a name is still converted when the
                // whole-name call refused it.
                if (label.All(character => character <= 127))
                {
                    labels.Add(label);
                    continue;
                }
                try
                {
                    labels.Add(idn.GetAscii(label));
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
            return string.Join('.', labels);
        }
    }
}
