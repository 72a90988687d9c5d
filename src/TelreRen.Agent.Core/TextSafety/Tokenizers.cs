using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TelreRen.Agent.Core.TextSafety;

/// <summary>
/// Byte-level BPE tokenizer reading a HuggingFace <c>tokenizer.json</c> file directly - the format the
/// RoBERTa family ships natively.
///
/// The algorithm is the canonical GPT-2 / RoBERTa one: GPT-2 pre-tokenization, then the 256-entry
/// byte-to-unicode alphabet, then greedy merging by rank. Because it is a pure vocabulary lookup it produces
/// the same token ids on every platform.
/// </summary>
public sealed class ByteLevelBpeTokenizer
{
    public int ClsId { get; }
    public int SepId { get; }

    /// <summary>Loads the file - or the <see cref="Stream"/> it comes from, for callers that hold an embedded
    /// resource rather than a file.</summary>
    public static ByteLevelBpeTokenizer Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Load(stream);
    }

    public static ByteLevelBpeTokenizer Load(Stream stream)
    {
        using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        JsonElement root = document.RootElement;
        JsonElement model = root.GetProperty("model");
        if (model.GetProperty("type").GetString() != "BPE") throw new InvalidDataException("not a BPE tokenizer");

        var vocab = new Dictionary<string, int>(StringComparer.Ordinal);
        // A repeated token keeps the last id.
        foreach (JsonProperty entry in model.GetProperty("vocab").EnumerateObject())
            vocab[entry.Name] = entry.Value.GetInt32();

        // Newer files write a merge as ["token", "token"], RoBERTa writes "token token" - handle both.
        var ranks = new Dictionary<(string, string), int>();
        int rank = 0;
        foreach (JsonElement merge in model.GetProperty("merges").EnumerateArray())
        {
            string left, right;
            if (merge.ValueKind == JsonValueKind.Array)
            {
                left = merge[0].GetString()!;
                right = merge[1].GetString()!;
            }
            else
            {
                string text = merge.GetString()!;
                // The byte alphabet maps the space byte 0x20 to a shifted character, so merge
                // tokens hold no literal space and the first space is the separator.
                int split = text.IndexOf(' ', StringComparison.Ordinal);
                left = text[..split];
                right = text[(split + 1)..];
            }

            // TryAdd keeps the first, lowest rank of a repeated pair, yet rank still counts the
            // repeat, so later merges keep their file positions.
            ranks.TryAdd((left, right), rank++);
        }

        // The post-processor names the leading and trailing special tokens as "cls" and "sep", each written
        // as [surface, id]; without one, 0 and 2 are used.
        int clsId = 0;
        int sepId = 2;
        // A null post_processor counts as absent and leaves the defaults.
        if (root.TryGetProperty("post_processor", out JsonElement post) && post.ValueKind == JsonValueKind.Object)
        {
            // Each entry is [surface, id], so element 1 is the id.
            if (post.TryGetProperty("cls", out JsonElement cls)) clsId = cls[1].GetInt32();
            if (post.TryGetProperty("sep", out JsonElement sep)) sepId = sep[1].GetInt32();
        }

        return new ByteLevelBpeTokenizer(vocab, ranks, AddedTokens.Read(root), clsId, sepId);
    }

    /// <summary>Token ids without the two sentence-ends - for a classifier head that supplies its own separators.</summary>
    public List<int> Tokenize(string text)
    {
        var ids = new List<int>();
        // Split on empty text yields no pieces, so empty input tokenizes to nothing and Encode
        // returns just the two wrap ids.
        foreach (Piece piece in _added.Split(text))
        {
            if (piece.Id is { } special) { ids.Add(special); continue; }

            foreach (string word in PreTokenize(piece.Text))
            {
                // GPT-2 style: shift every UTF-8 byte into a printable stand-in, then merge.
                byte[] utf8 = Encoding.UTF8.GetBytes(word);
                StringBuilder mapped = new(utf8.Length);
                foreach (byte b in utf8) mapped.Append(ByteToChar[b]);
                foreach (string part in Merge(mapped.ToString()))
                    // No unknown-token fallback: the byte alphabet covers every input, so a miss means
                    // malformed vocab rather than something safe to paper over.
                    if (_vocab.TryGetValue(part, out int id)) ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// The full token id sequence for a single-sentence classifier, wrapped in the special tokens.
    /// The body is capped at <paramref name="maxTokens"/> - 2 BEFORE the wrap, so an abusively long input can
    /// never exceed the sequence length the model was exported for; truncating the finished sequence would instead
    /// strip the closing <c>&lt;/s&gt;</c>.
    /// </summary>
    public List<int> Encode(string text, int maxTokens = int.MaxValue)
    {
        List<int> body = Tokenize(text);
        // Example: maxTokens 512 leaves 510 body ids; below 2 the body is emptied but both wrap
        // ids are still added, so the result is 2 long.
        int budget = Math.Max(0, maxTokens - 2);
        if (body.Count > budget) body.RemoveRange(budget, body.Count - budget);

        var ids = new List<int>(body.Count + 2) { ClsId };
        ids.AddRange(body);
        ids.Add(SepId);
        return ids;
    }

    // --- GPT-2 / RoBERTa pre-tokenization ------------------------------------
    // Splits text into the chunks BPE then runs inside, so merges never cross a space or a letter/digit
    // boundary. This is a hand-port of the GPT-2 regex
    //     's|'t|'re|'ve|'m|'ll|'d| ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+(?!\S)|\s+
    // scanned branch by branch in order, as a backtracking engine does.

    private static readonly string[] Contractions = ["s", "t", "re", "ve", "m", "ll", "d"];

    internal static List<string> PreTokenize(string text)
    {
        // EnumerateRunes yields U+FFFD for an ill-formed surrogate, so every chunk is well-formed
        // text for the UTF-8 step.
        Rune[] runes = text.EnumerateRunes().ToArray();
        var chunks = new List<string>();
        int at = 0;
        while (at < runes.Length)
        {
            int end = MatchAt(runes, at);
            var chunk = new StringBuilder();
            for (int i = at; i < end; i++) chunk.Append(runes[i]);
            chunks.Add(chunk.ToString());
            at = end;
        }

        return chunks;
    }

    // One step of the GPT-2 scan at a rune boundary: try each branch IN ORDER and return the end of the first
    // that matches, exactly as the backtracking engine does.
    private static int MatchAt(Rune[] runes, int at)
    {
        int end = runes.Length;

        // `'` then one of "s|t|re|ve|m|ll|d" - an apostrophe followed by anything else is just an apostrophe.
        if (runes[at].Value == '\'')
            foreach (string contraction in Contractions)
                if (at + contraction.Length < end)
                {
                    bool match = true;
                    for (int i = 0; match && i < contraction.Length; i++)
                        match = runes[at + 1 + i].Value == contraction[i];
                    // Returns the end after the apostrophe and the contraction, e.g. "'re" at rune
                    // 4 ends at 7; the bounds test above keeps every compared rune inside the
                    // text.
                    if (match) return at + 1 + contraction.Length;
                }

        // ` ?\p{L}+`, ` ?\p{N}+` and ` ?[^\s\p{L}\p{N}]+` - one optional space, then a run of one class.
        // A space followed by whitespace yields no match here and falls through to the rules below.
        int body = runes[at].Value == ' ' && at + 1 < end ? at + 1 : at;
        // body moves past a space only when another rune follows it; a lone trailing space, or a
        // space before more whitespace, fails all three classes and is handled by the whitespace
        // rules below.
        if (IsLetter(runes[body])) return Run(runes, body, IsLetter);
        if (IsNumber(runes[body])) return Run(runes, body, IsNumber);
        if (IsOther(runes[body])) return Run(runes, body, IsOther);

        // `\s+(?!\S)|\s+` - a run of spaces that reaches the end of the text takes all of it; one that stops
        // because a word begins leaves its LAST space behind, unless that space is the only one.
        int whitespace = Run(runes, at, rune => Rune.IsWhiteSpace(rune));
        // Keeps every step at least one rune long, so PreTokenize's loop always advances.
        if (whitespace == at) return at + 1;
        if (whitespace == end) return whitespace;
        // Example: "a   b" has spaces at runes 1-3, so whitespace is 4 and this returns 3; the
        // third space is left to the next step, where it starts the " b" chunk.
        return whitespace - at < 2 ? whitespace : whitespace - 1;
    }

    private static int Run(Rune[] runes, int from, Func<Rune, bool> predicate)
    {
        int position = from;
        while (position < runes.Length && predicate(runes[position])) position++;
        return position;
    }

    // Category-based stand-ins for the regex classes (\p{L} \p{N} \s and their complements). Marks
    // (Mn/Mc/Me) are not letters here and fall to the remaining class.
    private static bool IsLetter(Rune rune)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        // UppercaseLetter and LowercaseLetter are the first two enum values, 0 and 1, so "<=
        // LowercaseLetter" covers both.
        return category is <= UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter;
    }

    private static bool IsNumber(Rune rune)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }

    private static bool IsOther(Rune rune)
        => !Rune.IsWhiteSpace(rune) && !IsLetter(rune) && !IsNumber(rune);

    /// <summary>
    /// The standard lowest-rank-first merge over the characters, over and over, until no adjacent pair
    /// has a rank. Quadratic per word, which is irrelevant for the short words this tokenizer sees.
    /// </summary>
    private List<string> Merge(string word)
    {
        var parts = new List<string>(word.Length);
        foreach (char c in word) parts.Add(c.ToString());

        for (;;)
        {
            int best = int.MaxValue;
            (string Left, string Right) bestPair = default;
            for (int i = 0; i < parts.Count - 1; i++)
                if (_ranks.TryGetValue((parts[i], parts[i + 1]), out int rank) && rank < best)
                {
                    best = rank;
                    bestPair = (parts[i], parts[i + 1]);
                }

            // No ranked pair is left; an empty word also ends here, with no parts.
            if (best == int.MaxValue) break;

            var merged = new List<string>(parts.Count);
            for (int i = 0; i < parts.Count; i++)
            {
                if (i < parts.Count - 1 && parts[i] == bestPair.Left && parts[i + 1] == bestPair.Right)
                {
                    merged.Add(bestPair.Left + bestPair.Right);
                    // Skipping the right half merges overlapping occurrences left-first: parts
                    // "a","a","a" with pair (a,a) become "aa","a".
                    i++;
                }
                else merged.Add(parts[i]);
            }

            parts = merged;
            // A single part has no pair to rank, so the next scan is skipped.
            if (parts.Count == 1) break;
        }

        return parts;
    }

    private readonly Dictionary<string, int> _vocab;
    private readonly Dictionary<(string, string), int> _ranks;
    private readonly AddedTokens _added;

    private ByteLevelBpeTokenizer(Dictionary<string, int> vocab, Dictionary<(string, string), int> ranks, AddedTokens added, int clsId, int sepId)
    {
        _vocab = vocab;
        _ranks = ranks;
        _added = added;
        ClsId = clsId;
        SepId = sepId;
    }

    // GPT-2's byte-to-unicode table: every printable byte keeps its own character, the rest are shifted up past
    // 255 so the round trip through UTF-8 stays printable and bijective.
    private static readonly string[] ByteToChar = BuildByteAlphabet();

    private static string[] BuildByteAlphabet()
    {
        var bytes = new string[256];
        var keep = new List<int>();
        for (int i = '!'; i <= '~'; i++) keep.Add(i);
        for (int i = 0xA1; i <= 0xAC; i++) keep.Add(i);
        for (int i = 0xAE; i <= 0xFF; i++) keep.Add(i);

        int shift = 0;
        for (int b = 0; b < 256; b++)
            bytes[b] = keep.Contains(b) ? ((char)b).ToString() : ((char)(256 + shift++)).ToString();

        return bytes;
    }
}

/// <summary>
/// SentencePiece-style Unigram tokenizer: the precompiled normalizer, Metaspace splitting with whitespace
/// marked by U+2581, then a Viterbi search for the segmentation with the highest total score over a
/// vocabulary of scored pieces.
/// </summary>
public sealed class UnigramTokenizer
{
    public int ClsId { get; }
    public int SepId { get; }

    public static UnigramTokenizer Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Load(stream);
    }

    public static UnigramTokenizer Load(Stream stream)
    {
        using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        JsonElement root = document.RootElement;
        JsonElement model = root.GetProperty("model");
        if (model.GetProperty("type").GetString() != "Unigram") throw new InvalidDataException("not a Unigram tokenizer");
        // Viterbi emits this id for every unmatched character, so a file without one is rejected
        // at load.
        if (!model.TryGetProperty("unk_id", out JsonElement unkElement) || unkElement.ValueKind != JsonValueKind.Number)
            throw new InvalidDataException("the Unigram model has no unk_id");
        int unknownId = unkElement.GetInt32();

        JsonElement vocabulary = model.GetProperty("vocab");
        var ids = new Dictionary<string, int>(vocabulary.GetArrayLength(), StringComparer.Ordinal);
        var scores = new double[vocabulary.GetArrayLength()];
        // Starts at 1 so Viterbi tries one-rune pieces even when every vocab entry is empty.
        int longest = 1;
        int position = 0;

        foreach (JsonElement piece in vocabulary.EnumerateArray())
        {
            string text = piece[0].GetString() ?? string.Empty;
            scores[position] = piece[1].GetDouble();
            // A repeated piece text keeps its last index; every entry still gets its own score
            // slot.
            ids[text] = position;
            longest = Math.Max(longest, RuneCount(text));
            position++;
        }

        PrecompiledCharsMap? charsMap = null;
        if (root.TryGetProperty("normalizer", out JsonElement normalizer) && normalizer.ValueKind == JsonValueKind.Object)
            charsMap = FindCharsMap(normalizer);
        // Without an entry under special_tokens the leading id is 1 and the trailing id 2.
        int cls = SpecialId(root, "[CLS]") ?? 1;
        int sep = SpecialId(root, "[SEP]") ?? 2;

        return new UnigramTokenizer(ids, scores, unknownId, longest, charsMap, AddedTokens.Read(root), cls, sep);
    }

    private UnigramTokenizer(Dictionary<string, int> ids, double[] scores, int unknownId, int longestPiece, PrecompiledCharsMap? charsMap, AddedTokens added, int clsId, int sepId)
    {
        _ids = ids;
        _scores = scores;
        _unknownId = unknownId;
        // Example: a lowest piece score of -15.2 gives -25.2; an empty vocabulary gives -10.
        _unknownScore = (scores.Length == 0 ? 0 : scores.Min()) - UnknownPenalty;
        _longestPiece = longestPiece;
        _charsMap = charsMap;
        _added = added;
        ClsId = clsId;
        SepId = sepId;
    }

    // sentencepiece's kUnkPenalty - an unknown character costs the score of the worst piece, minus this.
    private const double UnknownPenalty = 10.0;
    private const char Replacement = '▁';
    private static readonly System.Text.RegularExpressions.Regex RepeatedSpaces =
        new(" {2,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly Dictionary<string, int> _ids;
    private readonly double[] _scores;
    private readonly int _unknownId;
    private readonly double _unknownScore;
    private readonly int _longestPiece;
    private readonly PrecompiledCharsMap? _charsMap;
    private readonly AddedTokens _added;

    /// <summary>The normalizer alone: trim, the precompiled map, then runs of spaces collapsed to one.</summary>
    public string Normalize(string text)
    {
        string trimmed = text.Trim();
        string mapped = _charsMap is null ? trimmed : _charsMap.Normalize(trimmed);
        // Collapsing after the map also folds any spaces the map produces; only runs of U+0020 are
        // collapsed.
        return RepeatedSpaces.Replace(mapped, " ");
    }

    /// <summary>Ids without the sentence-ends.</summary>
    public List<int> Tokenize(string text)
    {
        var ids = new List<int>();
        foreach (Piece piece in _added.Split(text))
        {
            if (piece.Id is { } special) { ids.Add(special); continue; }

            string normal = Normalize(piece.Text);
            // Metaspace reads marked[0], so an empty normalized string must not reach it; text
            // that trims away entirely adds no ids.
            if (normal.Length == 0) continue;
            foreach (string word in Metaspace(normal)) Viterbi(word, ids);
        }

        return ids;
    }

    /// <summary>
    /// The full token id sequence for a single-sentence classifier, wrapped in the special tokens: the leading
    /// id, the pieces, then the trailing id.
    /// </summary>
    public List<int> Encode(string text)
    {
        var ids = new List<int> { ClsId };
        ids.AddRange(Tokenize(text));
        ids.Add(SepId);
        return ids;
    }

    /// <summary>
    /// The premise and hypothesis as a single <c>&lt;s&gt; premise &lt;/s&gt; hypothesis &lt;/s&gt;</c> sequence,
    /// with the premise capped at <paramref name="maxPremiseTokens"/> first.
    /// </summary>
    public List<int> EncodePair(string premise, string hypothesis, int maxPremiseTokens = int.MaxValue)
    {
        List<int> first = Tokenize(premise);
        // Only the premise is capped, and before the separators are added, so both separators
        // always remain; the hypothesis is kept whole.
        if (first.Count > maxPremiseTokens) first.RemoveRange(maxPremiseTokens, first.Count - maxPremiseTokens);

        var ids = new List<int>(first.Count + 32) { ClsId };
        ids.AddRange(first);
        ids.Add(SepId);
        ids.AddRange(Tokenize(hypothesis));
        ids.Add(SepId);
        return ids;
    }

    // --- Metaspace pre-tokenization ------------------------------------
    // Every ' ' becomes U+2581 and one is prepended when the text does not already start with it; the text is
    // then split before every marker, so each run starts with its own marker.
    private static IEnumerable<string> Metaspace(string normalized)
    {
        string marked = normalized.Replace(' ', Replacement);
        if (marked[0] != Replacement) marked = Replacement + marked;

        // Example: "a b" becomes "▁a▁b" and splits into "▁a" and "▁b"; scanning from index 1 keeps
        // the leading marker from yielding an empty run.
        int start = 0;
        for (int index = 1; index < marked.Length; index++)
            if (marked[index] == Replacement)
            {
                yield return marked[start..index];
                start = index;
            }

        yield return marked[start..];
    }

    /// <summary>
    /// sentencepiece's Viterbi with <c>fuse_unk_</c> (the default): the best-scoring segmentation of a word
    /// into pieces, an unknown character costing the worst piece's score minus
    /// <see cref="UnknownPenalty"/>, and a run of unknown characters joined back into one unknown token.
    /// </summary>
    private void Viterbi(string word, List<int> output)
    {
        var runeStarts = new List<int> { 0 };
        int offset = 0;
        // Offsets are in UTF-16 units; a surrogate pair counts as one rune so no piece splits it,
        // while a lone surrogate counts as one unit.
        while (offset < word.Length) { offset += char.IsSurrogatePair(word, offset) ? 2 : 1; runeStarts.Add(offset); }

        int runes = runeStarts.Count - 1;
        var best = new double[runes + 1];
        var previous = new int[runes + 1];
        var pieceId = new int[runes + 1];
        var reachable = new bool[runes + 1];
        reachable[0] = true;

        for (int end = 0; end < runes; end++)
        {
            if (!reachable[end]) continue;
            double baseScore = best[end];
            bool matched = false;

            // _longestPiece is at least 1, so the one-rune piece is always tried and matched can
            // be set.
            for (int length = 1; length <= Math.Min(_longestPiece, runes - end); length++)
            {
                string piece = word[runeStarts[end]..runeStarts[end + length]];
                if (!_ids.TryGetValue(piece, out int id)) continue;

                double total = baseScore + _scores[id];
                int next = end + length;
                // Strict greater-than: on equal totals the first candidate found is kept, which is
                // the one from the earliest start.
                if (!reachable[next] || total > best[next])
                {
                    best[next] = total;
                    previous[next] = end;
                    pieceId[next] = id;
                    reachable[next] = true;
                }

                if (length == 1) matched = true;
            }

            // An unknown character is a piece of its own when no single-character piece matches it.
            if (!matched)
            {
                // An unknown step is always one rune long; runs of unknowns are joined only on the
                // walk back.
                int unkEnd = end + 1;
                double unkScore = baseScore + _unknownScore;
                if (!reachable[unkEnd] || unkScore > best[unkEnd])
                {
                    best[unkEnd] = unkScore;
                    previous[unkEnd] = end;
                    pieceId[unkEnd] = _unknownId;
                    reachable[unkEnd] = true;
                }
            }
        }

        // Walk back, joining every run of unknown pieces into one and emitting known pieces in order.
        var reversed = new List<string>();
        var unknown = new StringBuilder();
        // Each reachable position reaches the next by a one-rune piece or an unknown, so every
        // position is reachable and the walk back from the end always lands on 0.
        for (int end = runes; end > 0; end = previous[end])
        {
            string piece = word[runeStarts[previous[end]]..runeStarts[end]];
            if (pieceId[end] == _unknownId)
            {
                unknown.Insert(0, piece);
                continue;
            }

            if (unknown.Length > 0) { reversed.Add(unknown.ToString()); unknown.Clear(); }
            reversed.Add(piece);
        }

        if (unknown.Length > 0) reversed.Add(unknown.ToString());

        for (int i = reversed.Count - 1; i >= 0; i--)
            output.Add(_ids.TryGetValue(reversed[i], out int id) ? id : _unknownId);
    }

    // The SentencePiece blob sits on a bare "Precompiled" normalizer or among a "Sequence"'s children;
    // when none is found the result is null, meaning identity.
    private static PrecompiledCharsMap? FindCharsMap(JsonElement normalizer)
    {
        string? type = normalizer.TryGetProperty("type", out JsonElement typeElement) ? typeElement.GetString() : null;
        if (type == "Precompiled")
        {
            string? blob = normalizer.GetProperty("precompiled_charsmap").GetString();
            // An empty blob counts as no map, leaving text unmapped.
            return string.IsNullOrEmpty(blob) ? null : new PrecompiledCharsMap(Convert.FromBase64String(blob));
        }

        if (type == "Sequence" && normalizer.TryGetProperty("normalizers", out JsonElement children))
            foreach (JsonElement child in children.EnumerateArray())
            {
                PrecompiledCharsMap? found = FindCharsMap(child);
                // The first Precompiled blob found depth-first among the children wins.
                if (found is not null) return found;
            }

        return null;
    }

    // The id of a special token listed under the post-processor's "special_tokens", or null when absent.
    private static int? SpecialId(JsonElement root, string token)
    {
        if (root.TryGetProperty("post_processor", out JsonElement post) && post.ValueKind == JsonValueKind.Object &&
            post.TryGetProperty("special_tokens", out JsonElement specials) && specials.TryGetProperty(token, out JsonElement value) &&
            value.TryGetProperty("ids", out JsonElement ids) && ids.GetArrayLength() > 0)
            return ids[0].GetInt32();
        return null;
    }

    private static int RuneCount(string text)
    {
        int count = 0;
        foreach (Rune _ in text.EnumerateRunes()) count++;
        return count;
    }
}

/// <summary>
/// sentencepiece's <c>precompiled_charsmap</c>: a double-array trie of NFKC replacements keyed by raw UTF-8
/// bytes, followed by the concatenated NUL-terminated replacement strings, laid out as in sentencepiece's
/// normalizer.
/// </summary>
public sealed class PrecompiledCharsMap
{
    private readonly uint[] _trie;
    private readonly byte[] _normalized;

    public PrecompiledCharsMap(byte[] blob)
    {
        if (blob.Length < 4) throw new InvalidDataException("precompiled charsmap is too short");

        // The trie is a little-endian uint array - ReadUInt32LittleEndian rather than a host cast, because
        // the file does not change with the architecture.
        int trieBytes = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(blob);
        // A uint size above int.MaxValue turns negative in the cast, hence the < 0 test; the size
        // must also be whole uints and fit after the 4-byte header.
        if (trieBytes < 0 || trieBytes % 4 != 0 || 4 + trieBytes > blob.Length)
            throw new InvalidDataException("precompiled charsmap trie size is out of range");

        _trie = new uint[trieBytes / 4];
        for (int i = 0; i < _trie.Length; i++)
            _trie[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(4 + i * 4, 4));
        // Everything after the trie is the block of NUL-terminated replacements that leaf values
        // index into.
        _normalized = blob[(4 + trieBytes)..];
    }

    /// <summary>NFKC, by sentencepiece's algorithm: walk straight over an unmapped character, splice a mapped one.</summary>
    public string Normalize(string text)
    {
        if (text.Length == 0) return text;

        var output = new StringBuilder(text.Length);
        var elements = StringInfo.GetTextElementEnumerator(text);
        Span<byte> utf8 = stackalloc byte[4];

        while (elements.MoveNext())
        {
            string element = (string)elements.Current;
            int length = Encoding.UTF8.GetByteCount(element);

            // A text element shorter than six UTF-8 bytes is looked up whole first; longer ones, and those
            // without a replacement, are looked up rune by rune.
            if (length < 6)
            {
                // The whole element is tried first so a multi-rune element with its own entry maps
                // as one; without an entry its runes are mapped one at a time below.
                byte[] bytes = Encoding.UTF8.GetBytes(element);
                string? mapped = Transform(bytes);
                if (mapped is not null) { output.Append(mapped); continue; }
            }

            foreach (Rune rune in element.EnumerateRunes())
            {
                int size = rune.EncodeToUtf8(utf8);
                string? mapped = Transform(utf8[..size]);
                if (mapped is null) output.Append(rune.ToString());
                else output.Append(mapped);
            }
        }

        return output.ToString();
    }

    private string? Transform(ReadOnlySpan<byte> key)
    {
        // An empty trie maps nothing, so every character passes through unchanged.
        if (_trie.Length == 0) return null;

        int node = (int)Offset(_trie[0]);
        foreach (byte c in key)
        {
            // A zero byte ends the key, as in a NUL-terminated lookup.
            if (c == 0) break;
            node ^= c;
            if (node < 0 || node >= _trie.Length) return null;

            uint unit = _trie[node];
            if (Label(unit) != c) return null;

            node ^= (int)Offset(unit);
            if (HasLeaf(unit))
            {
                if (node < 0 || node >= _trie.Length) return null;
                // The unit after a leaf holds a byte index into _normalized, not a trie offset.
                return Replacement((int)Value(_trie[node]));
            }
        }

        return null;
    }

    // Empty replacements are legal - sentencepiece maps most ignorable characters to nothing.
    private string Replacement(int start)
    {
        // An index outside the replacement block yields an empty replacement, the same as a
        // deliberately empty one.
        if (start < 0 || start >= _normalized.Length) return string.Empty;
        int end = start;
        while (end < _normalized.Length && _normalized[end] != 0) end++;
        return Encoding.UTF8.GetString(_normalized, start, end - start);
    }

    // The trie's unit layout, as sentencepiece's Darts port packs it:
    //   bit  8       has_leaf
    //   bits 10-30   offset, in units; shifted left 8 more when bit 9 (extended) is set
    //   bits 31, 0-7 label
    // A leaf's unit holds the INDEX of its first replacement byte in the other half of the blob.
    private static bool HasLeaf(uint unit) => (unit >> 8 & 1) == 1;
    private static uint Value(uint unit) => unit & 0x7FFFFFFF;
    /// <summary>
    /// Bit 31 stays in the label, so a unit with it set never equals any single byte and fails the
    /// label test in Transform.
    /// </summary>
    private static uint Label(uint unit) => unit & 0x800000FF;
    /// <summary>
    /// Bit 9 is 512, and 512 &gt;&gt;&gt; 6 is 8, so an extended unit's offset is shifted 8 bits
    /// further: offset bits holding 3 give 3, or 768 when bit 9 is set.
    /// </summary>
    private static uint Offset(uint unit) => unit >> 10 << (((int)unit & 512) >>> 6);
}

/// <summary>
/// Surfaces with ids reserved ahead of the model vocab - RoBERTa's <c>&lt;mask&gt;</c> in particular. Without
/// this the literal text <c>&lt;/s&gt;</c> is byte-pair-encoded as ordinary text, changing both the id
/// sequence and how much of the input fits in the maximum length.
/// </summary>
internal readonly record struct Piece(string Text, int? Id);

internal sealed class AddedTokens
{
    private readonly List<(string Surface, int Id, bool LStrip, bool RStrip)> _tokens = [];

    public static AddedTokens Read(JsonElement root)
    {
        var added = new AddedTokens();
        if (root.TryGetProperty("added_tokens", out JsonElement entries) && entries.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in entries.EnumerateArray())
            {
                string? surface = entry.GetProperty("content").GetString();
                if (string.IsNullOrEmpty(surface)) continue;
                added._tokens.Add((surface, entry.GetProperty("id").GetInt32(),
                    entry.TryGetProperty("lstrip", out JsonElement lstrip) && lstrip.ValueKind == JsonValueKind.True,
                    entry.TryGetProperty("rstrip", out JsonElement rstrip) && rstrip.ValueKind == JsonValueKind.True));
            }

        return added;
    }

    /// <summary>
    /// Splits the text so each added token is emitted as its id and everything else goes on to the model -
    /// with surrounding whitespace swallowed by the token when <c>lstrip</c> or <c>rstrip</c> is set.
    /// Matching is textual and prefers the longest surface, so a straggling <c>&lt;</c> or <c>&gt;</c> that
    /// is not a full token is left to the model's own tokenization.
    /// </summary>
    public List<Piece> Split(string text)
    {
        var pieces = new List<Piece>();
        int textBegin = 0;
        int position = 0;
        while (position < text.Length)
        {
            int matched = -1;
            int matchedLength = 0;

            for (int i = 0; i < _tokens.Count; i++)
            {
                string surface = _tokens[i].Surface;
                // Strict greater-than keeps the first listed surface when two of equal length
                // match at this position.
                if (surface.Length > matchedLength && string.CompareOrdinal(text, position, surface, 0, surface.Length) == 0)
                {
                    matched = i;
                    matchedLength = surface.Length;
                }
            }

            // Advances one UTF-16 unit at a time, so every char offset is a candidate start.
            if (matched < 0) { position++; continue; }

            (_, int id, bool lstrip, bool rstrip) = _tokens[matched];
            int tokenStart = position;
            int tokenEnd = position + matchedLength;
            // lstrip stops at textBegin, so it never reaches back into text already claimed by the
            // previous token.
            if (lstrip) while (tokenStart > textBegin && char.IsWhiteSpace(text[tokenStart - 1])) tokenStart--;
            if (rstrip) while (tokenEnd < text.Length && char.IsWhiteSpace(text[tokenEnd])) tokenEnd++;

            if (tokenStart > textBegin) pieces.Add(new Piece(text[textBegin..tokenStart], null));
            // Whitespace taken by lstrip or rstrip is dropped; the token's id alone stands for the
            // whole span.
            pieces.Add(new Piece(_tokens[matched].Surface, id));

            textBegin = tokenEnd;
            position = tokenEnd;
        }

        if (textBegin < text.Length) pieces.Add(new Piece(text[textBegin..], null));
        return pieces;
    }
}
