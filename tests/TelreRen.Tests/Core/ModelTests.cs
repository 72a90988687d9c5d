using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.TextSafety;

namespace TelreRen.Tests.Core;

public class ModelTests
{
    /// <summary>
    /// This card passes every check. Other tests change one field at a time to see it refused or
    /// gated.
    /// </summary>
    const string Card = """
        {"name":"nsfw-mini","version":"2","licence":"Apache-2.0","data_licence":"CC-BY-4.0","source":"test",
         "sha256":"SHA","measured":{"threshold":0.5,"accuracy":0.9},"limitations":["drawings"],
         "labels":["safe","nsfw"],"flag_label":"nsfw","input_size":224,"mean":[0.5,0.5,0.5],"std":[0.5,0.5,0.5],
         "measured_by_this_project":true,"commercial_license_review_required":false}
        """;

    /// <summary>
    /// An empty image gives no verdict, and any other image is flagged at confidence 1.5.
    /// </summary>
    sealed class Classifier(ImageModelCard? card, bool tester = false) : IBrowserImageClassifier
    {
        public ImageModelCard? Card => card;
        public string? UnavailableReason => null;
        public bool TesterChannel => tester;
        public BrowserImageVerdict? Classify(byte[] encoded) => encoded.Length == 0 ? null : new(true, 1.5, "nsfw");
    }

    sealed class Text(BrowserTextVerdict verdict) : IBrowserTextSafety
    {
        public BrowserTextVerdict Check(string text, string surface) => verdict;
    }

    static JsonElement Reply(byte[]? bytes) => JsonDocument.Parse(bytes!).RootElement;

    [Fact]
    public void Native_messaging_frames_handle_and_serve()
    {
        var classifier = new Classifier(ImageModelCard.Read(Card).Card);
        var input = new MemoryStream();
        NativeMessaging.WriteFrame(input, NativeMessaging.Utf8("""{"v":1,"id":"a","type":"classify","format":"png","data":"AQID"}"""));
        NativeMessaging.WriteFrame(input, NativeMessaging.Utf8("not json"));
        NativeMessaging.WriteFrame(input, NativeMessaging.Utf8("""{"v":1,"id":"b","type":"classify_text","text":"hello","surface":"browser_search"}"""));
        input.Position = 0;
        var output = new MemoryStream();
        // Two replies are expected: the "not json" frame gets no reply.
        Assert.Equal(2, NativeMessaging.Serve(input, output, classifier, new Text(new("ok", true))));
        output.Position = 0;
        var image = Reply(NativeMessaging.ReadFrame(output));
        // The 1.5 confidence comes back as 1.0.
        Assert.Equal(("ok", true, 1.0), (image.GetProperty("state").GetString(), image.GetProperty("flagged").GetBoolean(), image.GetProperty("confidence").GetDouble()));
        var text = Reply(NativeMessaging.ReadFrame(output));
        Assert.True(text.GetProperty("alerted").GetBoolean());
        Assert.Null(NativeMessaging.ReadFrame(output));
    }

    [Fact]
    public void Native_messaging_fails_closed()
    {
        var card = ImageModelCard.Read(Card).Card!;
        var ready = new Classifier(card);
        string State(string request, IBrowserImageClassifier classifier, IBrowserTextSafety? text = null) =>
            Reply(NativeMessaging.Handle(NativeMessaging.Utf8(request), classifier, text)).GetProperty("state").GetString()!;

        // Refused: version 2, the gif format, and data that is not base64.
        Assert.Equal("rejected", State("""{"v":2,"id":"a","type":"status"}""", ready));
        Assert.Equal("rejected", State("""{"v":1,"id":"a","type":"classify","format":"gif","data":"AQ=="}""", ready));
        Assert.Equal("rejected", State("""{"v":1,"id":"a","type":"classify","format":"png","data":"***"}""", ready));
        Assert.Equal("unavailable", State("""{"v":1,"id":"a","type":"status"}""", new Classifier(null)));
        // A card not measured by this project is refused, except on the tester rollout with a
        // tester classifier.
        Assert.Equal("model_not_accepted", State("""{"v":1,"id":"a","type":"status"}""", new Classifier(card with { MeasuredByThisProject = false })));
        Assert.Equal("tester_uncalibrated", State("""{"v":1,"id":"a","type":"status"}""", new Classifier(card with { MeasuredByThisProject = false, Rollout = "tester" }, tester: true)));
        Assert.Equal(ModelLicence.NotPermitted, State("""{"v":1,"id":"a","type":"status"}""", new Classifier(card with { LicenseReviewRequired = true })));
        // A malformed id gets no reply at all, not a rejected one.
        Assert.Null(NativeMessaging.Handle(NativeMessaging.Utf8("""{"v":1,"id":"bad id!","type":"status"}"""), ready));

        var text = """{"v":1,"id":"t","type":"classify_text","text":"TEXT","surface":"browser_page"}""";
        // With no text checker, text requests are unavailable. Blank text, text over MaxTextChars
        // and the "sms" surface are rejected, and an unknown verdict state becomes unavailable.
        Assert.Equal("unavailable", State(text.Replace("TEXT", "hi"), ready));
        Assert.Equal("rejected", State(text.Replace("TEXT", "  "), ready, new Text(new("ok", true))));
        Assert.Equal("rejected", State(text.Replace("TEXT", new string('a', NativeMessaging.MaxTextChars + 1)), ready, new Text(new("ok", true))));
        Assert.Equal("unavailable", State(text.Replace("TEXT", "hi"), ready, new Text(new("weird", true))));
        Assert.Equal("rejected", State(text.Replace("browser_page", "sms"), ready, new Text(new("ok", true))));

        // A length prefix near int.MaxValue is refused, and so is a frame that claims 5 bytes but
        // holds 1.
        var huge = new MemoryStream(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F });
        Assert.Throws<InvalidDataException>(() => NativeMessaging.ReadFrame(huge));
        Assert.Throws<InvalidDataException>(() => NativeMessaging.ReadFrame(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 })));
        // The origin must end with the slash after the 32-character extension id.
        Assert.True(NativeMessaging.OriginAllowed("chrome-extension://" + new string('a', 32) + "/", [new string('a', 32)]));
        Assert.False(NativeMessaging.OriginAllowed("chrome-extension://" + new string('a', 32), [new string('a', 32)]));
    }

    [Fact]
    public void Model_cards_are_read_refused_and_gated_by_licence()
    {
        var (card, refusal) = ImageModelCard.Read(Card);
        Assert.Null(refusal);
        Assert.True(card!.LicenseCleared);
        // Refused: empty limitations, a flag_label missing from labels, a threshold above 1, or
        // broken JSON.
        Assert.NotNull(ImageModelCard.Read(Card.Replace("\"limitations\":[\"drawings\"]", "\"limitations\":[]")).Refusal);
        Assert.NotNull(ImageModelCard.Read(Card.Replace("\"flag_label\":\"nsfw\"", "\"flag_label\":\"other\"")).Refusal);
        Assert.NotNull(ImageModelCard.Read(Card.Replace("\"threshold\":0.5", "\"threshold\":1.5")).Refusal);
        Assert.NotNull(ImageModelCard.Read("[").Refusal);

        // A non-commercial data licence blocks clearance until an approved license_review is
        // present.
        var restricted = ImageModelCard.Read(Card.Replace("CC-BY-4.0", "CC-BY-NC-4.0")).Card!;
        Assert.False(restricted.LicenseCleared);
        var approved = ImageModelCard.Read(Card.Replace("CC-BY-4.0", "CC-BY-NC-4.0").Replace("\"source\"",
            "\"license_review\":{\"state\":\"approved\",\"reviewer\":\"r\",\"reviewed_at\":\"2026\",\"reference\":\"x\"},\"source\"")).Card!;
        Assert.True(approved.LicenseCleared);
        // A non-boolean review flag is read as review required.
        Assert.True(ImageModelCard.Read(Card.Replace("false}", "\"yes\"}")).Card!.LicenseReviewRequired);
        Assert.False(ModelLicence.WordingRestricts("MIT", "none"));
        Assert.True(ModelLicence.WordingRestricts("research-only"));

        var weights = Path.GetTempFileName();
        File.WriteAllBytes(weights, [1, 2, 3]);
        var hash = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
        // Matches accepts lower-case hex of the file's SHA-256, and the card's own sha256 does not
        // match these bytes.
        Assert.True((card with { Sha256 = hash.ToLowerInvariant() }).Matches(weights));
        Assert.False(card.Matches(weights));
        File.Delete(weights);
    }

    sealed class Model(string category, Func<byte[], ImageCategoryScore?> score) : IImageCategoryModel<byte[]>
    {
        public string Category => category;
        public string ModelId => "m-" + category;
        public bool Calibrated => true;
        public bool LicenseCleared => true;
        public ImageCategoryScore Score(byte[] image) => score(image)!;
    }

    [Fact]
    public void Image_registry_reports_and_classifies_every_category()
    {
        // HATE's model answers with a WEAPONS score, which makes HATE unreadable; a null score is
        // unreadable too.
        var registry = new ImageCategoryRegistry<byte[]>([
            new Model("WEAPONS", _ => new("WEAPONS", 0.8)),
            new Model("HATE", _ => new("WEAPONS", 0.8)),
            new Model("DRUGS_ALCOHOL", _ => null),
        ]);
        var status = registry.Status();
        // Five categories are listed, including ones with no model, and those classify as
        // "unsupported".
        Assert.Equal(5, status.Count);
        Assert.Equal(new ImageCategoryStatus("WEAPONS", "supported", "m-WEAPONS", true, true, null), status.Single(s => s.Category == "WEAPONS"));
        Assert.Equal(ImageCategoryRegistry<byte[]>.NoModelReason, status.Single(s => s.Category == "SEXUAL_CONTENT").Reason);
        var verdicts = registry.Classify([1]);
        Assert.Equal(0.8, verdicts["WEAPONS"].Score!.Value);
        Assert.Equal(ImageCategoryRegistry<byte[]>.Unreadable, verdicts["HATE"].State);
        Assert.Equal(ImageCategoryRegistry<byte[]>.Unreadable, verdicts["DRUGS_ALCOHOL"].State);
        Assert.Equal("unsupported", verdicts["VIOLENCE_THREATS"].State);
        // An unknown category and a duplicate category are refused at construction.
        Assert.Throws<ArgumentException>(() => new ImageCategoryRegistry<byte[]>([new Model("CATS", _ => null)]));
        Assert.Throws<ArgumentException>(() => new ImageCategoryRegistry<byte[]>([new Model("HATE", _ => null), new Model("HATE", _ => null)]));
    }

    static Stream Json(string json) => new MemoryStream(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void Byte_level_bpe_merges_by_rank_and_caps_the_body()
    {
        var tokenizer = ByteLevelBpeTokenizer.Load(Json("""
            {"added_tokens":[{"id":3,"content":"<mask>","lstrip":true}],
             "post_processor":{"cls":["<s>",0],"sep":["</s>",2]},
             "model":{"type":"BPE","vocab":{"<s>":0,"<pad>":1,"</s>":2,"<mask>":3,"h":4,"i":5,"Ġ":6,"hi":7,"Ġhi":8},
                      "merges":["h i",["Ġ","hi"]]}}
            """));
        // "hi" merges to 7 and " hi" to "Ġhi" 8. Encode wraps the body in <s> 0 and </s> 2.
        Assert.Equal(new[] { 0, 7, 8, 2 }, tokenizer.Encode("hi hi"));
        Assert.Equal(new[] { 7, 3 }, tokenizer.Tokenize("hi <mask>"));
        // maxTokens counts the specials, so 3 leaves one body token.
        Assert.Equal(new[] { 0, 7, 2 }, tokenizer.Encode("hi hi hi", maxTokens: 3));
        Assert.Throws<InvalidDataException>(() => UnigramTokenizer.Load(Json("""{"model":{"type":"BPE","vocab":{},"merges":[]}}""")));
    }

    [Fact]
    public void Unigram_takes_the_best_scoring_segmentation()
    {
        var tokenizer = UnigramTokenizer.Load(Json("""
            {"post_processor":{"special_tokens":{"[CLS]":{"ids":[5]},"[SEP]":{"ids":[6]}}},
             "model":{"type":"Unigram","unk_id":0,"vocab":[["<unk>",0],["▁",-2],["▁hi",-1],["h",-3],["i",-3],["▁h",-3],["x",-9],["y",-9]]}}
            """));
        // Runs of spaces collapse. "▁hi" at -1 beats "▁h"+"i" at -6 and "▁"+"h"+"i" at -8.
        Assert.Equal(new[] { 2, 2 }, tokenizer.Tokenize("hi   hi"));
        Assert.Equal("a b", tokenizer.Normalize("  a   b "));
        // After "▁" (id 1), the unknown characters in a row come out as a single unk_id 0.
        Assert.Equal(new[] { 1, 0 }, tokenizer.Tokenize("€€"));
        // An empty vocabulary with no unk_id is refused.
        Assert.Throws<InvalidDataException>(() => UnigramTokenizer.Load(Json("""{"model":{"type":"Unigram","vocab":[]}}""")));
    }
}
