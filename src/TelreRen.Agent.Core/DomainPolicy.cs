namespace TelreRen.Agent.Core;

/// <summary>How an effective rule set's verdict was reached.</summary>
/// <remarks>
/// Underlying numbers follow declaration order, so reordering or inserting members changes any
/// stored or transmitted integer values.
/// </remarks>
public enum DomainDecision
{
    ExplicitAllow,
    TemporaryAllow,
    ExplicitBlock,
    PlatformBlock,
    CategoryBlock,
    CategoryAlert,
    SafeSearchRedirect,
    RestrictedModeRedirect,
    EncryptedDnsBlock,
    DefaultAllow,
    NotOnAllowlist,
}

/// <summary>What the resolver does with the query.</summary>
public enum DomainAction
{
    Allow,
    Block,
    Rewrite,
}

/// <summary>
/// Domain rules for one device, in already-resolved form — a snapshot with category
/// ids expanded into domains and the policy/profile overrides merged in.
/// Plain sets so resolution is a few hash lookups.
/// </summary>
public sealed record DomainRules
{
    public IReadOnlySet<string> Allowed { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> TemporaryAllowed { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> Blocked { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> PlatformBlocked { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> BlockedCategories { get; init; } = [];
    public IReadOnlyList<string> AlertCategories { get; init; } = [];
    public bool SafeSearch { get; init; }

    public string YouTube { get; init; } = "off";

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// When global mode is "allowlist", only these (plus <see cref="Essential"/>)
    /// resolve — the strict posture for a hostile network.
    /// </summary>
    public bool AllowlistOnly { get; init; }

    public IReadOnlySet<string> Essential { get; init; } = new HashSet<string>();
    public bool? BlockPrivateBrowsing { get; init; }
    public int? DatasetVersion { get; init; }
}

/// <summary>The decision for one query, ready to answer it.</summary>
public sealed record DomainVerdict(
    DomainAction Action,
    DomainDecision Reason,
    string? Matched = null,
    string? Target = null,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? AlertCategories = null)
{
    public IReadOnlyList<string> CategoryList => Categories ?? [];
    public IReadOnlyList<string> AlertList => AlertCategories ?? [];
    public bool Alerted => AlertList.Count > 0;
}

/// <summary>
/// Pure domain resolution — no DNS packets, no sockets, no I/O. Mirrors
/// <c>telreren_agent.policy.DomainPolicy</c> exactly; both implementations
/// evaluate the vendored conformance fixture, so a change here updates the spec.
///
/// Order of precedence: explicit allow, then temporary allow, then the two block
/// layers (platform before policy), then category blocks, the encrypted-DNS
/// bypass block, allowlist-only mode, the YouTube and safe-search rewrites,
/// finally alert-only categories and the default allow.
/// </summary>
public static class DomainPolicy
{
    public const string GoogleSafeSearch = "forcesafesearch.google.com";
    public const string BingSafeSearch = "strict.bing.com";
    public const string DuckDuckGoSafeSearch = "safe.duckduckgo.com";
    public const string YouTubeStrict = "restrict.youtube.com";
    public const string YouTubeModerate = "restrictmoderate.youtube.com";

    /// <summary>
    /// DNS-encrypting apps bypassing the resolver — the std "DoH providers" ids
    /// (categories.json).
    /// </summary>
    public static readonly IReadOnlySet<string> EncryptedDnsHosts = new HashSet<string>(StringComparer.Ordinal)
    {
        "use-application-dns.net",
        "dns.google", "dns.google.com",
        "cloudflare-dns.com", "one.one.one.one",
        "dns.quad9.net", "dns9.quad9.net", "dns10.quad9.net", "dns11.quad9.net",
        "doh.opendns.com",
        "dns.nextdns.io",
        "dns.adguard.com", "dns.adguard-dns.com",
        "doh.cleanbrowsing.org",
        "dns.mullvad.net", "doh.mullvad.net",
        "dns.controld.com", "freedns.controld.com",
    };

    private static readonly HashSet<string> YouTubeHosts = new(StringComparer.Ordinal)
    {
        "youtube.com", "www.youtube.com", "m.youtube.com",
        "youtubei.googleapis.com", "youtube.googleapis.com",
        "www.youtube-nocookie.com",
    };

    /// <summary>
    /// Every category id -> its bit in the aggregate mask the agent reports.
    /// The order mirrors the std category catalogue — adding a category extends
    /// the contracts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> CategoryBits =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["adult"] = 0, ["gambling"] = 1, ["drugs"] = 2, ["violence"] = 3,
            ["malware"] = 4, ["phishing"] = 5, ["social_media"] = 6, ["gaming"] = 7,
            ["streaming"] = 8, ["dating"] = 9, ["weapons"] = 10, ["proxy_vpn"] = 11,
            ["file_sharing"] = 12, ["ads_trackers"] = 13,
        };

    /// <summary>Bitmask of the given category ids; unknown ids contribute nothing.</summary>
    public static long MaskFor(IEnumerable<string> categoryIds)
    {
        long mask = 0;
        foreach (var id in categoryIds)
        {
            if (CategoryBits.TryGetValue(id, out var bit))
            {
                mask |= 1L << bit;
            }
        }
        return mask;
    }

    /// <summary>The ids in <paramref name="categoryIds"/> whose bit is set in <paramref name="mask"/>, in their order.</summary>
    private static IReadOnlyList<string> CategoriesIn(long mask, IReadOnlyList<string> categoryIds)
    {
        if (mask == 0 || categoryIds.Count == 0)
        {
            return [];
        }
        return categoryIds
            .Where(id => CategoryBits.TryGetValue(id, out var bit) && (mask & (1L << bit)) != 0)
            .ToArray();
    }

    private static bool IsYouTubeHost(string host) => YouTubeHosts.Contains(host);

    /// <summary>
    /// True for bare ccTLD google search hosts (google.co.uk, google.com.br, …) —
    /// any google.X host with at most two more labels, none longer than the 3-letter
    /// country/'com' segment. google.maps.fr is two more labels but a 4-letter
    /// segment, so it stays out.
    /// </summary>
    private static bool IsGoogleSearchHost(string host)
    {
        if (!host.StartsWith("google.", StringComparison.Ordinal))
        {
            return false;
        }
        var labels = host.Split('.');
        return labels.Length >= 2 && labels.Length <= 4 && labels.Skip(1).All(label => label.Length <= 3);
    }

    public static DomainVerdict Evaluate(string host, DomainRules rules, long categoryMask = 0)
    {
        string normalized = DomainNames.Normalise(host) ??
            (host ?? string.Empty).Trim().Trim('.').ToLowerInvariant();

        if (!rules.Enabled || normalized.Length == 0)
        {
            return new DomainVerdict(DomainAction.Allow, DomainDecision.DefaultAllow);
        }

        string? hit = DomainNames.Match(normalized, rules.Allowed);
        if (hit is not null)
        {
            return new DomainVerdict(DomainAction.Allow, DomainDecision.ExplicitAllow, Matched: hit);
        }

        hit = DomainNames.Match(normalized, rules.TemporaryAllowed);
        if (hit is not null)
        {
            return new DomainVerdict(DomainAction.Allow, DomainDecision.TemporaryAllow, Matched: hit);
        }

        // Computed once: attached to the rewrites and to the alert-only verdict.
        var alertCategories = CategoriesIn(categoryMask, rules.AlertCategories);

        hit = DomainNames.Match(normalized, rules.PlatformBlocked);
        if (hit is not null)
        {
            return new DomainVerdict(DomainAction.Block, DomainDecision.PlatformBlock, Matched: hit);
        }

        hit = DomainNames.Match(normalized, rules.Blocked);
        if (hit is not null)
        {
            return new DomainVerdict(DomainAction.Block, DomainDecision.ExplicitBlock, Matched: hit);
        }

        if (categoryMask != 0 && rules.BlockedCategories.Count > 0)
        {
            long triggered = categoryMask & MaskFor(rules.BlockedCategories);
            if (triggered != 0)
            {
                var categories = CategoriesIn(triggered, rules.BlockedCategories);
                var first = categories.Count > 0 ? categories[0] : null;
                return new DomainVerdict(
                    DomainAction.Block, DomainDecision.CategoryBlock,
                    Matched: first, Categories: categories);
            }
        }

        // Encrypted DNS bypasses the resolver — after the category check so a
        // DoH provider still files under its category, before allowlist-only
        // mode.
        if (EncryptedDnsHosts.Contains(normalized)
            || DomainNames.Match(normalized, EncryptedDnsHosts) is not null)
        {
            return new DomainVerdict(
                DomainAction.Block, DomainDecision.EncryptedDnsBlock, Matched: normalized);
        }

        // Strict posture: with the allowlist active, anything not explicitly
        // named — blocks above already won — does not resolve; the essential set
        // keeps platform domains reachable.
        if (rules.AllowlistOnly && DomainNames.Match(normalized, rules.Essential) is null)
        {
            return new DomainVerdict(
                DomainAction.Block, DomainDecision.NotOnAllowlist, Matched: normalized);
        }

        if (!string.Equals(rules.YouTube, "off", StringComparison.Ordinal) && IsYouTubeHost(normalized))
        {
            string target = string.Equals(rules.YouTube, "strict", StringComparison.Ordinal)
                ? YouTubeStrict : YouTubeModerate;
            return new DomainVerdict(
                DomainAction.Rewrite, DomainDecision.RestrictedModeRedirect,
                Matched: normalized, Target: target, AlertCategories: alertCategories);
        }

        if (rules.SafeSearch)
        {
            string? target = null;
            if (IsGoogleSearchHost(normalized))
            {
                target = GoogleSafeSearch;
            }
            else if (string.Equals(normalized, "bing.com", StringComparison.Ordinal))
            {
                target = BingSafeSearch;
            }
            else if (string.Equals(normalized, "duckduckgo.com", StringComparison.Ordinal))
            {
                target = DuckDuckGoSafeSearch;
            }
            if (target is not null)
            {
                return new DomainVerdict(
                    DomainAction.Rewrite, DomainDecision.SafeSearchRedirect,
                    Matched: normalized, Target: target, AlertCategories: alertCategories);
            }
        }

        if (alertCategories.Count > 0)
        {
            return new DomainVerdict(
                DomainAction.Allow, DomainDecision.CategoryAlert,
                Matched: alertCategories[0], Categories: alertCategories,
                AlertCategories: alertCategories);
        }

        return new DomainVerdict(DomainAction.Allow, DomainDecision.DefaultAllow);
    }

    /// <summary>
    /// Wire form for logging — the snake_case decision name the contract mirrors
    /// and the Python agent logs.
    /// </summary>
    public static string ToWire(this DomainDecision decision) => decision switch
    {
        DomainDecision.ExplicitAllow => "explicit_allow",
        DomainDecision.TemporaryAllow => "temporary_allow",
        DomainDecision.ExplicitBlock => "explicit_block",
        DomainDecision.PlatformBlock => "platform_block",
        DomainDecision.CategoryBlock => "category_block",
        DomainDecision.CategoryAlert => "category_alert",
        DomainDecision.SafeSearchRedirect => "safe_search_redirect",
        DomainDecision.RestrictedModeRedirect => "restricted_mode_redirect",
        DomainDecision.EncryptedDnsBlock => "encrypted_dns_block",
        DomainDecision.DefaultAllow => "default_allow",
        DomainDecision.NotOnAllowlist => "not_on_allowlist",
        _ => throw new ArgumentOutOfRangeException(nameof(decision), decision, "unknown decision"),
    };

    public static string ToWire(this DomainAction action) => action switch
    {
        DomainAction.Allow => "allow",
        DomainAction.Block => "block",
        DomainAction.Rewrite => "rewrite",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "unknown action"),
    };
}
