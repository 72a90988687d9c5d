using System.Buffers.Binary;
using System.Text.Json;
using TelreRen.Agent.Core;

namespace TelreRen.Tests.Core;

public class PolicyTests
{
    /// <summary>
    /// Wraps the given object under a "web" key, because TryRead refuses a document that has no web
    /// section.
    /// </summary>
    static DomainRules Rules(string web)
    {
        using var document = JsonDocument.Parse("{\"web\":" + web + "}");
        Assert.True(PlanReader.TryRead(document.RootElement, out var rules));
        return rules;
    }

    [Fact]
    public void Domain_verdicts_follow_the_plans_web_rules()
    {
        var rules = Rules("""{"blocked_domains":["Casino.example."],"allowed_domains":["ok.casino.example"],"safe_search":true,"youtube_restriction":"moderate"}""");
        Assert.Equal(DomainDecision.ExplicitBlock, DomainPolicy.Evaluate("www.casino.example", rules).Reason);
        Assert.Equal(DomainDecision.ExplicitAllow, DomainPolicy.Evaluate("ok.casino.example", rules).Reason);
        // A country Google domain such as google.co.uk is rewritten to the safe-search host
        // without being listed.
        var google = DomainPolicy.Evaluate("google.co.uk", rules);
        Assert.Equal((DomainAction.Rewrite, DomainPolicy.GoogleSafeSearch), (google.Action, google.Target));
        Assert.Equal(DomainPolicy.YouTubeModerate, DomainPolicy.Evaluate("m.youtube.com", rules).Target);
        // dns.google is blocked as encrypted DNS even though no rule names it.
        Assert.Equal(DomainDecision.EncryptedDnsBlock, DomainPolicy.Evaluate("dns.google", rules).Reason);
        Assert.Equal(DomainAction.Allow, DomainPolicy.Evaluate("example.org", rules).Action);
    }

    [Fact]
    public void Domain_precedence_platform_categories_allowlist_and_disabled()
    {
        // bad.example is in both the platform and blocked lists, and the platform verdict wins.
        // a.fun.example shows that a temporary allow covers subdomains.
        var rules = Rules("""{"platform_domains":["bad.example"],"blocked_domains":["bad.example"],"temporary_allowed":["fun.example"],"blocked_categories":["gambling"],"alert_categories":["gaming"],"allowlist_only":true,"essential_domains":["school.example"]}""");
        Assert.Equal(DomainDecision.PlatformBlock, DomainPolicy.Evaluate("bad.example", rules).Reason);
        Assert.Equal(DomainDecision.TemporaryAllow, DomainPolicy.Evaluate("a.fun.example", rules).Reason);
        // The third argument is the looked-up domain's category mask. With both categories
        // present, the blocked one wins over the alert one and is reported as Matched.
        var category = DomainPolicy.Evaluate("bet.example", rules, DomainPolicy.MaskFor(["gambling", "gaming"]));
        Assert.Equal((DomainDecision.CategoryBlock, "gambling"), (category.Reason, category.Matched));
        Assert.Equal(DomainDecision.NotOnAllowlist, DomainPolicy.Evaluate("other.example", rules).Reason);
        // Essential domains stay reachable in allowlist-only mode, with DefaultAllow as the
        // reason.
        Assert.Equal(DomainDecision.DefaultAllow, DomainPolicy.Evaluate("school.example", rules).Reason);

        // An alert category on its own still allows the domain but sets Alerted.
        var alerting = Rules("""{"alert_categories":["gaming"]}""");
        var alert = DomainPolicy.Evaluate("game.example", alerting, DomainPolicy.MaskFor(["gaming"]));
        Assert.True(alert.Alerted && alert.Action == DomainAction.Allow);

        // "enabled": false lets everything through, listed blocks included.
        var off = Rules("""{"enabled":false,"blocked_domains":["bad.example"]}""");
        Assert.Equal(DomainAction.Allow, DomainPolicy.Evaluate("bad.example", off).Action);
        using var noWeb = JsonDocument.Parse("{}");
        Assert.False(PlanReader.TryRead(noWeb.RootElement, out _));
    }

    /// <summary>
    /// Appends one A record of 16 bytes to the question: a 2-byte name pointer, then type, class,
    /// TTL, length and the 4-byte address. The address must be exactly 4 bytes.
    /// </summary>
    internal static byte[] UpstreamAnswer(ushort id, string name, byte[] address)
    {
        var question = DnsWire.BuildQuestion(id, name, DnsWire.TypeA);
        var reply = new byte[question.Length + 16];
        question.CopyTo(reply, 0);
        // 0x8180 sets the standard DNS flags QR, RD and RA with rcode 0. Offset 6 is ANCOUNT.
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 0x8180);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(6), 1);
        var at = question.Length;
        // 0xC0 0x0C is a compression pointer to offset 12, where the question name starts.
        reply[at] = 0xC0; reply[at + 1] = 12;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(at + 2), DnsWire.TypeA);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(at + 4), DnsWire.ClassIn);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(at + 6), 3600);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(at + 10), 4);
        address.CopyTo(reply, at + 12);
        return reply;
    }

    [Fact]
    public void Dns_replies_parse_refuse_and_rewrite_with_upstream_addresses()
    {
        // The parsed name is lowercased.
        var query = DnsWire.ParseQuery(DnsWire.BuildQuestion(0x1234, "WWW.Google.com", DnsWire.TypeA))!;
        Assert.Equal(("www.google.com", DnsWire.TypeA), (query.Question!.Name, query.Question.QType));
        Assert.True(query.IsStandardQuery && DnsWire.WantsAddress(query.Question));

        var refusal = DnsWire.BuildRefusal(query);
        Assert.Equal(0x1234, BinaryPrimitives.ReadUInt16BigEndian(refusal));
        // The low nibble of byte 3 is the DNS RCODE. The refusal keeps the query's ID and carries
        // no answers.
        Assert.Equal(DnsWire.RcodeNxDomain, refusal[3] & 0xF);
        Assert.Equal(0, BinaryPrimitives.ReadUInt16BigEndian(refusal.AsSpan(6)));

        // The upstream ID 7 differs from the query's 0x1234, so the rewrite has to take its ID
        // from the query.
        var upstream = UpstreamAnswer(7, DomainPolicy.GoogleSafeSearch, [216, 239, 38, 120]);
        var rewritten = DnsWire.BuildCnameWithAddresses(query, DomainPolicy.GoogleSafeSearch, upstream)!;
        // Two answers: the CNAME, then the upstream's address for the target name.
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(rewritten.AsSpan(6)));
        Assert.Equal(new byte[] { 216, 239, 38, 120 }, rewritten[^4..]);
        // The address record takes the rewrite's TTL when the upstream's is longer.
        Assert.Equal((uint)DnsWire.RewriteTtl, BinaryPrimitives.ReadUInt32BigEndian(rewritten.AsSpan(rewritten.Length - 10)));
        // An upstream reply too short to parse falls back to the bare CNAME.
        Assert.Equal(DnsWire.BuildCname(query, DomainPolicy.GoogleSafeSearch), DnsWire.BuildCnameWithAddresses(query, DomainPolicy.GoogleSafeSearch, new byte[3]));
        Assert.Equal(0x9999, BinaryPrimitives.ReadUInt16BigEndian(DnsWire.RewriteTransactionId(upstream, 0x9999)));
    }

    [Fact]
    public void Dns_malformed_messages_have_no_question()
    {
        // 11 bytes is shorter than the 12-byte header, so there is no message at all.
        Assert.Null(DnsWire.ParseQuery(new byte[11]));
        var twoQuestions = DnsWire.BuildQuestion(1, "a.example", DnsWire.TypeA);
        // Byte 5 is the low byte of QDCOUNT. With two questions the header still parses, but
        // Question is null.
        twoQuestions[5] = 2;
        var parsed = DnsWire.ParseQuery(twoQuestions)!;
        Assert.Null(parsed.Question);
        Assert.Null(DnsWire.BuildCname(parsed, "x.example"));
        // With no question to echo, the refusal is the 12-byte header alone.
        Assert.Equal(12, DnsWire.BuildRefusal(parsed, DnsWire.RcodeFormErr).Length);
        var pointer = DnsWire.BuildQuestion(1, "a.example", DnsWire.TypeA);
        // Byte 12 is the first label length. 0xC0 turns it into a compression pointer, which a
        // query's question may not use.
        pointer[12] = 0xC0;
        Assert.Null(DnsWire.ParseQuery(pointer)!.Question);
        var response = DnsWire.BuildQuestion(1, "a.example", DnsWire.TypeA);
        // The top bit of byte 2 is QR, which marks a response rather than a query.
        response[2] |= 0x80;
        Assert.False(DnsWire.ParseQuery(response)!.IsStandardQuery);
    }

    static EnforcementPlan Plan(string json)
    {
        using var document = JsonDocument.Parse(json);
        return EnforcementPlan.Parse(document.RootElement);
    }

    [Fact]
    public void App_decisions_come_from_the_parsed_plan()
    {
        // The limit of 60 plus the unexpired grant of 15 gives 75 minutes. After 70 used, 5
        // remain, and at 75 the limit is reached. Package names match case-insensitively.
        var plan = Plan("""{"default_app_action":"allow","app_rules":[{"package_name":"game.exe","action":"limited","daily_limit_minutes":60},{"package_name":"torrent.exe","action":"block"}],"time_grants":[{"package_name":"game.exe","minutes":15,"expires_at_ms":9999999999999}]}""");
        var limited = EnforcementEngine.Decide(plan, "GAME.exe", 70);
        Assert.Equal((true, 75, 5), (limited.Allowed, limited.MinutesAllowed, limited.MinutesRemaining));
        var spent = EnforcementEngine.Decide(plan, "game.exe", 75);
        Assert.Equal(EnforcementReason.LimitReached, spent.Reason);
        Assert.Contains("75 minutes for Game", EnforcementEngine.Explain(spent, "Game"));
        var blocked = EnforcementEngine.Decide(plan, "torrent.exe");
        Assert.False(blocked.Allowed);
        Assert.Equal("Torrent is blocked. Your family decided this one.", EnforcementEngine.Explain(blocked, "Torrent"));
        // An app with no rule takes default_app_action, here allow.
        Assert.True(EnforcementEngine.Decide(plan, "notepad.exe").Allowed);
    }

    [Fact]
    public void App_rules_order_exceptions_pause_and_schedules()
    {
        // 21:00 at zero offset is minute 1260. The bedtime window runs from 1200 to 420, wrapping
        // past midnight.
        var now = new DateTimeOffset(2026, 12, 14, 21, 0, 0, TimeSpan.Zero); // a Monday
        var plan = Plan("""{"default_app_action":"pending_review","app_rules":[{"package_name":"school.exe","action":"allow","always_allowed":true},{"package_name":"game.exe","action":"allow"}],"app_exceptions":[{"package_name":"new.exe","expires_at_ms":9999999999999},{"package_name":"old.exe","expires_at_ms":1}],"schedules":[{"id":"n","label":"bedtime","days":[1],"start_minute":1200,"end_minute":420}]}""");
        // always_allowed beats the schedule that is active at this time.
        Assert.Equal(EnforcementReason.AlwaysAllowed, EnforcementEngine.Decide(plan, "school.exe", now: now).Reason);
        Assert.Equal(EnforcementReason.TemporaryException, EnforcementEngine.Decide(plan, "new.exe", now: now).Reason);
        // The expired exception counts as absent, so the pending_review default applies.
        Assert.Equal(EnforcementReason.PendingReview, EnforcementEngine.Decide(plan, "old.exe", now: now).Reason);
        var night = EnforcementEngine.Decide(plan, "game.exe", now: now);
        Assert.Equal((EnforcementReason.Scheduled, "bedtime"), (night.Reason, night.Label));
        // Ten hours earlier is 11:00, outside the window.
        Assert.True(EnforcementEngine.Decide(plan, "game.exe", now: now.AddHours(-10)).Allowed);

        var paused = Plan("""{"pause":{"active":true,"until_ms":9999999999999}}""");
        Assert.Equal(EnforcementReason.Paused, EnforcementEngine.Decide(paused, "game.exe").Reason);
        // A blank app name is allowed even while paused.
        Assert.True(EnforcementEngine.Decide(paused, " ").Allowed);
    }

    [Fact]
    public void Api_base_must_be_https_or_a_loopback_http_server()
    {
        // Null means valid. Any other result is an error message.
        Assert.Null(AgentDefaults.ValidateApiBase(AgentDefaults.ProductionApiBase));
        Assert.Null(AgentDefaults.ValidateApiBase("http://127.0.0.1:5080"));
        Assert.NotNull(AgentDefaults.ValidateApiBase("http://api.example"));
        Assert.NotNull(AgentDefaults.ValidateApiBase(" "));
        Assert.NotNull(AgentDefaults.ValidateApiBase("api.example"));
    }
}
