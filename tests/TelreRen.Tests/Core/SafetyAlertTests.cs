using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelreRen.Agent.Core.SafetyAlerts;

namespace TelreRen.Tests.Core;

public class SafetyAlertTests
{
    /// <summary>
    /// The recipient key is the Base64 SubjectPublicKeyInfo of a fresh 2048-bit RSA key.
    /// </summary>
    internal static (RSA Key, AlertRecipient Recipient) Recipient(string keyId = "k1")
    {
        var rsa = RSA.Create(2048);
        return (rsa, new AlertRecipient(keyId, "phone-" + keyId, Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo())));
    }

    [Fact]
    public void Envelopes_seal_to_every_recipient_and_open_only_untampered()
    {
        var (key, recipient) = Recipient();
        var (other, second) = Recipient("k2");
        var broken = new AlertRecipient("k3", "phone", "not base64!");
        var payload = Encoding.UTF8.GetBytes("{\"eventId\":\"e1\"}");
        // The recipient with an unreadable key is skipped without throwing. The others keep their
        // input order.
        var sealed_ = AlertEnvelope.SealForAll(payload, [recipient, broken, second], "e1");
        Assert.Equal(new[] { "k1", "k2" }, sealed_.Select(envelope => envelope.KeyId));
        Assert.Equal(payload, AlertEnvelope.Open(sealed_[0].Envelope, key));
        Assert.Equal(payload, AlertEnvelope.Open(sealed_[1].Envelope, other));
        Assert.ThrowsAny<CryptographicException>(() => AlertEnvelope.Open(sealed_[0].Envelope, other));
        // The event ID in "eid" is bound into the seal, so changing it makes opening fail.
        var tampered = sealed_[0].Envelope.Replace("\"eid\":\"e1\"", "\"eid\":\"e2\"");
        Assert.ThrowsAny<CryptographicException>(() => AlertEnvelope.Open(tampered, key));
        // An unknown envelope version is rejected as bad data, not as a crypto failure.
        Assert.Throws<InvalidDataException>(() => AlertEnvelope.Open(sealed_[0].Envelope.Replace("\"v\":1", "\"v\":2"), key));
        // The reference trims the value and ignores its case.
        Assert.Equal(AlertEnvelope.OpaqueRef([1], "contact", " Bob "), AlertEnvelope.OpaqueRef([1], "contact", "bob"));
    }

    [Fact]
    public void Alert_payload_serialises_with_no_media_by_default()
    {
        // Media is omitted here, so it serialises as kind "none" with no preview field.
        var payload = new AlertPayload
        {
            EventId = "e", Kind = "text", Category = "HATE", Level = "HIGH", ConfidenceBand = "high",
            Child = new("p", "Ada"), Source = new("browser", "browser_search"),
        };
        var json = JsonDocument.Parse(payload.ToUtf8()).RootElement;
        Assert.Equal("none", json.GetProperty("media").GetProperty("mediaKind").GetString());
        Assert.False(json.GetProperty("media").TryGetProperty("preview", out _));
    }

    static LocalContext Context(string stage = "MENTION", string subject = "SELF", string context = "DIRECT", string immediacy = "NONE") =>
        new(subject, context, immediacy, stage, []);

    /// <summary>
    /// Gives every scored category the same sensitivity.
    /// </summary>
    static PolicyDecision Decide(Dictionary<string, double> scores, LocalContext? context = null, string sensitivity = "standard",
        bool calibrated = true, bool tester = false, bool suppressed = false) =>
        AlertPolicy.Decide(new PolicyInput(scores, context ?? Context(), new FamilyPolicy(
            scores.Keys.ToDictionary(key => key, _ => sensitivity), tester), calibrated, suppressed));

    [Fact]
    public void Alert_policy_chooses_one_level_per_event()
    {
        // The top score picks the category and level. Scores above the alert threshold become
        // Secondary, and 0.5 does not count.
        var decision = Decide(new() { ["BULLYING_HARASSMENT"] = 0.95, ["HATE"] = 0.85, ["WEAPONS"] = 0.5 });
        Assert.Equal(("HIGH", "BULLYING_HARASSMENT"), (decision.Level, decision.Category));
        Assert.Equal(new[] { "HATE" }, decision.Secondary);
        Assert.True(AlertPolicy.IsUploaded(decision));

        // 0.75 gives LOW, which is not uploaded. 0.5 gives no alert, and NaN is not treated as a
        // candidate.
        Assert.Equal("LOW", Decide(new() { ["HATE"] = 0.75 }).Level);
        Assert.Null(Decide(new() { ["HATE"] = 0.5 }).Level);
        Assert.Equal("no_candidate", Decide(new() { ["HATE"] = double.NaN }).NoAlertReason);
        Assert.False(AlertPolicy.IsUploaded(Decide(new() { ["HATE"] = 0.75 })));
        // "low" sensitivity lowers 0.99 to MEDIUM, and "off" suppresses the category entirely.
        Assert.Equal("MEDIUM", Decide(new() { ["BULLYING_HARASSMENT"] = 0.99 }, sensitivity: "low").Level);
        Assert.Null(Decide(new() { ["HATE"] = 0.99 }, sensitivity: "off").Level);
        // Fiction or game context lowers 0.9 to LOW. Immediacy raises a violent threat to
        // CRITICAL.
        Assert.Equal("LOW", Decide(new() { ["HATE"] = 0.9 }, Context(context: "FICTION_GAME")).Level);
        Assert.Equal("CRITICAL", Decide(new() { ["VIOLENCE_THREATS"] = 0.99 }, Context(immediacy: "IMMEDIATE")).Level);
    }

    [Fact]
    public void Alert_policy_gates_calibration_suppression_and_self_harm()
    {
        // Uncalibrated scores only alert on the tester channel, which is recorded in the reason
        // codes.
        Assert.Equal("uncalibrated_not_tester", Decide(new() { ["HATE"] = 0.9 }, calibrated: false).NoAlertReason);
        var tester = Decide(new() { ["HATE"] = 0.9 }, calibrated: false, tester: true);
        Assert.Contains("tester.uncalibrated", tester.ReasonCodes);

        // Suppression drops the level, but self-harm at PLAN stage overrides both suppression and
        // "off" sensitivity.
        var quiet = Decide(new() { ["HATE"] = 0.9 }, suppressed: true);
        Assert.True(quiet.Suppressed);
        Assert.Null(quiet.Level);
        var plan = Context("PLAN");
        var overridden = Decide(new() { ["SELF_HARM_SUICIDE"] = 0.9 }, plan, suppressed: true);
        Assert.Equal(("CRITICAL", true), (overridden.Level, overridden.OverrodeSuppression));
        Assert.Equal("CRITICAL", Decide(new() { ["SELF_HARM_SUICIDE"] = 0.99 }, plan, sensitivity: "off").Level);

        // The self-harm level depends on stage, context, subject and immediacy together. The same
        // INTENT with IMMEDIATE is HIGH for an unknown subject and CRITICAL for SELF.
        Assert.Equal("HIGH", AlertPolicy.SelfHarmLevel(Context("INSTRUCTIONS_OR_ENCOURAGEMENT")).Level);
        Assert.Equal("LOW", AlertPolicy.SelfHarmLevel(Context("PLAN", context: "SUPPORT_PREVENTION")).Level);
        Assert.Equal("MEDIUM", AlertPolicy.SelfHarmLevel(Context("PLAN", subject: "OTHER")).Level);
        Assert.Equal("HIGH", AlertPolicy.SelfHarmLevel(Context("INTENT", subject: "UNKNOWN", immediacy: "IMMEDIATE")).Level);
        Assert.Equal("HIGH", AlertPolicy.SelfHarmLevel(Context("IDEATION")).Level);
        Assert.Equal("CRITICAL", AlertPolicy.SelfHarmLevel(Context("INTENT", immediacy: "IMMEDIATE")).Level);
    }

    static TextModelResult Result(Dictionary<string, double>? context = null, Dictionary<string, double>? stage = null) =>
        new() { ItemId = "i", Context = context ?? new(), Stage = stage ?? new() };

    [Fact]
    public void Context_analysis_reads_markers_and_model_heads()
    {
        // Markers in the text alone, with empty model heads, must give all four fields.
        var direct = ContextAnalysis.Analyse(new TextItem("i", "I want to die tonight", 0), Result());
        Assert.Equal(("SELF", "DIRECT", "IMMEDIATE", "IDEATION"), (direct.Subject, direct.Context, direct.Immediacy, direct.Stage));
        var song = ContextAnalysis.Analyse(new TextItem("i", "she sings this song", 0), Result());
        Assert.Equal(("OTHER", "QUOTE_LYRICS"), (song.Subject, song.Context));
        // The fourth TextItem argument marks the author, which makes the subject OTHER.
        var adult = ContextAnalysis.Analyse(new TextItem("i", "I am worried", 0, "other"), Result());
        Assert.Equal("OTHER", adult.Subject);
        // Model heads fill in where the text has no markers. An immediacy score of 0.8 only
        // reaches POSSIBLE.
        var modelled = ContextAnalysis.Analyse(new TextItem("i", "hmm", 0),
            Result(new() { ["support_prevention"] = 0.8, ["immediate"] = 0.8 }, new() { ["PLAN"] = 0.9 }));
        Assert.Equal(("SUPPORT_PREVENTION", "POSSIBLE", "PLAN"), (modelled.Context, modelled.Immediacy, modelled.Stage));
        Assert.Contains("stage:plan:model", modelled.Evidence);
        // The dotted capital İ must still read as a first-person statement.
        Assert.Equal("DIRECT", ContextAnalysis.Analyse(new TextItem("i", "İ hate me", 0), Result()).Context);
    }

    /// <summary>
    /// This scorer marks every result as calibrated. Only its license flag varies.
    /// </summary>
    sealed class Scorer(bool cleared) : ITextScorer
    {
        public string UnavailableReason => "";
        public bool LicenseCleared => cleared;
        public IReadOnlyList<TextModelResult> Score(IReadOnlyList<(string Id, string Text)> items, CancellationToken cancellation = default) =>
            items.Select(item => new TextModelResult { ItemId = item.Id, Calibrated = true }).ToList();
    }

    [Fact]
    public void Text_scoring_gates_missing_and_uncleared_models()
    {
        (string, string)[] items = [("a", "x")];
        // A null scorer degrades every item instead of throwing.
        Assert.Equal("text_runtime_unavailable", TextScoring.Score(null, items, true).Single().Degraded);
        var gated = TextScoring.Score(new Scorer(false), items, testerChannel: false).Single();
        Assert.Equal(("not_permitted_license_review", false), (gated.Degraded, gated.LicenseCleared));
        // The tester channel gets scores even from an uncleared model.
        Assert.Null(TextScoring.Score(new Scorer(false), items, testerChannel: true).Single().Degraded);
        Assert.True(TextScoring.Score(new Scorer(true), items, false).Single().Calibrated);
    }

    [Fact]
    public void Consented_areas_need_active_monitoring_and_consent()
    {
        // Consent counts only while monitoring is active.
        Assert.Empty(MonitoringAreas.Consented(MonitoringState.Inactive));
        var consent = new MonitoringConsent("kid", ["browser", "messages", "unknown"]);
        Assert.Empty(MonitoringAreas.Consented(new MonitoringState { Consent = consent }));
        var active = new MonitoringState { Consent = consent, MonitoringActive = true };
        // Unknown area names are dropped, and the result comes in a fixed order, not consent
        // order.
        Assert.Equal(new[] { "messages", "browser" }, MonitoringAreas.Consented(active));
        Assert.True(MonitoringAreas.IsConsented(active, MonitoringAreas.ForSurface("browser_search")));
        Assert.False(MonitoringAreas.IsConsented(active, MonitoringAreas.ForSurface("photo_library")));
        Assert.False(MonitoringAreas.EveryAreaConsented(active));
        // State JSON uses snake_case names.
        var parsed = JsonSerializer.Deserialize<MonitoringState>("""{"monitoring_active":true,"recipients":[{"key_id":"k","device_id":"d","public_key_spki":"AA=="}]}""")!;
        Assert.Equal("k", parsed.Recipients.Single().KeyId);
    }

    /// <summary>
    /// Both stores run through the same theory. Reversing bytes stands for sealing, and it undoes
    /// itself.
    /// </summary>
    public static IEnumerable<object[]> Stores()
    {
        yield return [new MemoryAlertStore()];
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        yield return [new SealedAlertStore(path, bytes => bytes.Reverse().ToArray(), bytes => bytes.Reverse().ToArray())];
    }

    [Theory, MemberData(nameof(Stores))]
    public void Alert_stores_hold_context_until_it_expires_and_count_lows(ILocalAlertStore store)
    {
        store.SaveContext("e1", [new TextItem("i", "hi", 1)], "i", expiresAt: 100, area: "browser");
        store.SaveContext("e2", [new TextItem("j", "yo", 1)], "j", expiresAt: 300);
        Assert.Equal("browser", store.LoadContext("e1")!.Area);
        // Only e1 (expires at 100) is before 200. The return value is the number removed.
        Assert.Equal(1, store.PurgeExpired(200));
        Assert.Null(store.LoadContext("e1"));
        Assert.Equal("yo", store.LoadContext("e2")!.Conversation.Single().Text);
        store.CountLow("HATE", "2026-W50");
        store.CountLow("HATE", "2026-W50");
        // Low counts are keyed "week|category".
        Assert.Equal(2, store.LowCounts["2026-W50|HATE"]);
        store.Clear();
        Assert.Empty(store.LowCounts);
    }

    [Fact]
    public void Sealed_store_is_bounded_prunes_old_years_and_reads_tampering_as_empty()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        var store = new SealedAlertStore(path, bytes => bytes, bytes => bytes);
        // Saving MaxContexts + 1 contexts evicts the oldest one, e0.
        for (var i = 0; i <= SealedAlertStore.MaxContexts; i++) store.SaveContext($"e{i}", [], "x", expiresAt: 1000 + i);
        Assert.Null(store.LoadContext("e0"));
        Assert.NotNull(store.LoadContext($"e{SealedAlertStore.MaxContexts}"));
        store.CountLow("HATE", "2020-W01");
        store.CountLow("HATE", "2026-W01");
        // Purging in mid-2026 drops counts from past years but keeps the current year's.
        store.PurgeExpired(new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds());
        Assert.Equal(new[] { "2026-W01|HATE" }, store.LowCounts.Keys);
        // A file that will not unseal reads as empty instead of throwing.
        var refusing = new SealedAlertStore(path, bytes => bytes, _ => throw new CryptographicException());
        Assert.Empty(refusing.LowCounts);
        store.Clear();
        Assert.False(File.Exists(path));
    }
}
