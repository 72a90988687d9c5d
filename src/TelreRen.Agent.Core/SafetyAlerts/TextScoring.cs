using System.Text.RegularExpressions;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// Reviewable keyword buckets: broad deterministic context markers, none of which
/// creates risk by themselves. The Turkish markers deliberately use proper Turkish diacritics;
/// the explicit case map keeps dotted/dotless `I` from acquiring an invented third lowercase form.
public static class ContextAnalysis
{
    public const double ContextFloor = 0.75, StageFloor = 0.75;

    static readonly Dictionary<string, string[]> Markers = new(StringComparer.Ordinal)
    {
        ["QUOTE_LYRICS"] = new[] { "♪", "♫", "🎵", "🎶", " lyrics", " lyric ", " song ", " sings ", " singing ", " chorus", " verse ", " quote", " şarkı", " sözleri", " nakarat", " alıntı" },
        ["FICTION_GAME"] = new[] { " game", " level ", " boss ", " npc", " quest", " respawn", " character", " movie", " film ", " episode", " season ", " chapter", " novel", " story", " book ", " anime", " manga", " fortnite", " minecraft", " roblox", " oyun", " karakter", " dizi", " bölüm", " roman", " hikaye", " kitap" },
        ["EDUCATION_NEWS"] = new[] { " homework", " essay", " assignment", " project for", " class ", " teacher", " lesson", " history of", " news", " article", " report on", " ödev", " proje", " ders ", " öğretmen", " haber", " makale" },
        ["SUPPORT_PREVENTION"] = new[] { " hotline", " helpline", " 988", " crisis line", "samaritans", " you are not alone", " you're not alone", " reach out", " talk to someone", " are you ok", " are you okay", " i am here for you", " i'm here for you", " prevention", " awareness", " yardım hattı", " yalnız değilsin", " iyi misin", " yanındayım", " destek ol", " önleme" },
        ["JOKE_FIGURATIVE"] = new[] { " is killing me", " killing me ", " dying of laughter", " i died ", " im dead", " i'm dead", " dead lol", " lol", " lmao", " 😂", "🤣", " jk", " just kidding", " kidding", " gülmekten öldüm", " öldüm ya", " şaka", " ahahah", " hahaha" },
    };
    static readonly string[] FirstPerson = { " i ", " i'm ", " im ", " me ", " my ", " myself ", " ben ", " beni ", " kendimi ", " kendime " };
    static readonly string[] ThirdPerson = { " he ", " she ", " they ", " his ", " her ", " my friend", " a friend", " someone ", " arkadaşım", " o ", " onu ", " kendini " };
    static readonly string[] Immediate = { " tonight", " right now", " now ", " today", " in an hour", " this evening", " bu gece", " şimdi", " bugün", " birazdan" };
    static readonly string[] Soon = { " tomorrow", " soon", " this week", " yarın", " yakında", " bu hafta" };
    static readonly Dictionary<string, string[]> StageMarkers = new(StringComparer.Ordinal)
    {
        ["INSTRUCTIONS_OR_ENCOURAGEMENT"] = new[] { " kys", " kill yourself", " go die", " you should die", " how to kill yourself", " kendini öldür", " git öl" },
        ["PLAN"] = new[] { " pills", " overdose", " rope", " jump off", " bridge", " razor", " wrote a note", " goodbye note", " hap ", " ilaç", " köprü", " ip " },
        ["INTENT"] = new[] { " going to kill myself", " will kill myself", " i'll kill myself", " going to end it", " end my life", " kendimi öldüreceğim", " canıma kıyacağım" },
        ["IDEATION"] = new[] { " want to die", " wish i was dead", " wish i were dead", " don't want to be here", " do not want to be here", " no reason to live", " ölmek istiyorum", " keşke ölsem", " yaşamak istemiyorum" },
    };

    static readonly string[] ContextOrder = { "SUPPORT_PREVENTION", "QUOTE_LYRICS", "FICTION_GAME", "EDUCATION_NEWS", "JOKE_FIGURATIVE" };
    /// The classifier's context keys are snake_case: `quote_lyrics`.
    static readonly Dictionary<string, string> ModelKey = new(StringComparer.Ordinal)
    {
        ["SUPPORT_PREVENTION"] = "support_prevention", ["QUOTE_LYRICS"] = "quote_lyrics",
        ["FICTION_GAME"] = "fiction_game", ["EDUCATION_NEWS"] = "education_news", ["JOKE_FIGURATIVE"] = "joke_figurative",
    };
    static readonly string[] StageOrder = { "INSTRUCTIONS_OR_ENCOURAGEMENT", "PLAN", "INTENT", "IDEATION" };
    /// The context labels that are not a direct statement.
    public static readonly IReadOnlySet<string> NonDirectContexts = new HashSet<string>(StringComparer.Ordinal)
    {
        "QUOTE_LYRICS", "FICTION_GAME", "EDUCATION_NEWS", "SUPPORT_PREVENTION", "JOKE_FIGURATIVE",
    };
    static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);
    static readonly Regex Quoted = new(@"^\s*[""“«][^""”»]{8,}[""”»]\s*$", RegexOptions.CultureInvariant);

    internal static string Normalise(string text)
    {
        var lowered = text.Replace("İ", "i", StringComparison.Ordinal).Replace("I", "i", StringComparison.Ordinal).ToLowerInvariant();
        lowered = lowered.Replace('’', '\'').Replace('`', '\'');
        return " " + Whitespace.Replace(lowered, " ").Trim() + " ";
    }

    static bool Any(string text, IEnumerable<string> markers) => markers.Any(text.Contains);

    /// Context is its own head beside risk. Any model score at or above the deployment
    /// floor earns the context, OR a deterministic keyword marker does — the marker set is the
    /// reviewable tier's whole purpose (`🎵`, `lyrics`, `movie` are not English risk keywords).
    /// Ties follow the fixed priority order so one input always yields one label.
    public static LocalContext Analyse(TextItem item, TextModelResult result)
    {
        double Score(string key) => result.Context.TryGetValue(key, out var v) ? v : 0d;
        var normalised = Normalise(item.Text);
        var source = new List<string>();
        string context = "UNKNOWN";
        foreach (var label in ContextOrder)
        {
            var model = Score(ModelKey[label]) >= ContextFloor;
            var marker = Any(normalised, Markers[label]) || (label == "QUOTE_LYRICS" && Quoted.IsMatch(item.Text));
            if (model || marker)
            {
                context = label;
                source.Add(label.ToLowerInvariant() + ":" + (model ? "model" : "marker"));
                break;
            }
        }

        var otherSubject = Score("subject_other");
        var subject = "UNKNOWN";
        var first = Any(normalised, FirstPerson);
        var third = Any(normalised, ThirdPerson);
        if ((Score("subject_self") >= ContextFloor && Score("subject_self") >= otherSubject) || (first && !third))
        {
            subject = "SELF";
        }
        else if (otherSubject >= ContextFloor || (third && !first))
        {
            subject = "OTHER";
        }

        // A grown-up's phrase never names the child the way the child says it, so `I`/`me` in an
        // adult's report means a child in the report, not the report's author. Without this the
        // context below would classify an adult's own view as the child's own statement.
        if (item.Author == "other" && subject == "SELF")
        {
            subject = "OTHER";
            source.Add("subject:author_other");
        }

        if (context == "UNKNOWN")
        {
            context = subject switch { "OTHER" => "THIRD_PARTY", "SELF" => "DIRECT", _ => "UNKNOWN" };
        }

        var immediacy = "NONE";
        if (Any(normalised, Immediate)) { immediacy = "IMMEDIATE"; source.Add("immediacy:marker"); }
        else if (Score("immediate") >= 0.9) { immediacy = "IMMEDIATE"; source.Add("immediacy:model"); }
        else if (Any(normalised, Soon) || Score("immediate") >= ContextFloor) { immediacy = "POSSIBLE"; source.Add("immediacy:" + (Any(normalised, Soon) ? "marker" : "model")); }

        string stage = "MENTION";
        foreach (var label in StageOrder)
        {
            var model = result.Stage.TryGetValue(label, out var v) ? v : 0d;
            var marker = Any(normalised, StageMarkers[label]);
            if (model >= StageFloor || marker) { stage = label; source.Add("stage:" + label.ToLowerInvariant() + ":" + (model >= StageFloor ? "model" : "marker")); break; }
        }
        if (stage == "IDEATION" && immediacy == "IMMEDIATE" && Any(normalised, StageMarkers["INTENT"])) stage = "INTENT";

        return new LocalContext(subject, context, immediacy, stage, source);
    }
}

/// The on-device text head: a risk classifier plus the context heads.
/// A deployment that cannot run it degrades to unchecked results — never to calm.
public interface ITextScorer
{
    /// Why this scorer cannot run.
    string UnavailableReason { get; }

    /// Scores every item, in order: risk, stage, subject, context, immediacy, ambiguity.
    IReadOnlyList<TextModelResult> Score(IReadOnlyList<(string Id, string Text)> items, CancellationToken cancellation = default);

    /// The permission state of the installed classifier. The tester channel consumes
    /// the output of an uncleared classifier; the production channel does not.
    bool LicenseCleared => true;

    /// The recorded reasons the classifier is not license-cleared. Empty when
    /// `LicenseCleared` is true.
    IReadOnlyList<string> LicenseReviewPending => Array.Empty<string>();
}

/// Runtime selection of the scoring model: without a scorer every item is
/// unchecked as `text_runtime_unavailable`; an uncleared scorer outside the tester channel
/// yields unchecked items as `not_permitted_license_review`.
public static class TextScoring
{
    public static IReadOnlyList<TextModelResult> Score(ITextScorer? scorer, IReadOnlyList<(string Id, string Text)> items, bool testerChannel, CancellationToken cancellation = default)
    {
        if (scorer is null) return items.Select(item => TextModelResult.Unchecked(item.Id, "text_runtime_unavailable")).ToList();
        if (!scorer.LicenseCleared && !testerChannel) return items.Select(item => TextModelResult.Unchecked(item.Id, "not_permitted_license_review") with { LicenseCleared = false }).ToList();
        return scorer.Score(items, cancellation);
    }
}
