using System.Security.Cryptography;
using System.Text.Json;

namespace TelreRen.Agent.Core;

/// <summary>
/// Which part of the uploads library has already been uploaded and the checkpoint
/// for the traversal still to do.
/// <para>
/// The library outgrows the old flat walk's budget, and re-listing a
/// deliberately-deleted file every cycle is the wrong defence. A path or a modified
/// time under-identified a photo after a move or an import, so this remembers what
/// was SUCCESSFULLY UPLOADED by a hash that survives both, and resumes the bounded
/// traversal where the last window stopped. Kept per scope: a folder owns it only
/// while syncing that folder, and a change of scope starts a fresh pass rather than
/// inheriting another folder's history.
/// </para>
/// </summary>
public sealed class MediaScanState
{
    // Each entry is a 64-character lowercase SHA-256, so this holds the history in
    // a few MB while still covering the part of the library the scheduled sync
    // actually walks. It is no longer the whole library's record — the
    // checkpoint is — so the set can stay an LRU rather than an all-time ledger.
    public const int MaxRemembered = 50_000;

    public bool HasSeen(string contentHash)
    {
        lock (_gate)
        {
            return _seen.ContainsKey(contentHash);
        }
    }

    public void Remember(string contentHash, DateTime modifiedUtc)
    {
        lock (_gate)
        {
            if (!_seen.ContainsKey(contentHash))
            {
                _seen[contentHash] = _order.AddLast(contentHash);
                ScannedTotal++;
            }

            // Evict from the front while over budget. A fresh upload joins the back
            // and so is the last to age out; an over-long run cannot grow this
            // without bound, which is the point of keeping it an LRU.
            while (_order.Count > MaxRemembered)
            {
                var oldest = _order.First;
                if (oldest is null) break;
                _seen.Remove(oldest.Value);
                _order.RemoveFirst();
            }
        }
    }

    /// <summary>The sweep, position and entry digest the traversal stopped at — the position the next window resumes from.</summary>
    public TraversalCheckpoint Checkpoint { get; private set; } = TraversalCheckpoint.Start;

    /// <summary>
    /// The folder the checkpoint and the set belong to. Empty when no folder is
    /// taking part. A change of scope invalidates both, because a fresh pass from
    /// the other folder's position could silently skip the first folder's
    /// whole remainder — the two libraries are disjoint, not repeats of one list.
    /// </summary>
    public string Scope { get; private set; } = string.Empty;

    public void Advance(TraversalCheckpoint next)
    {
        lock (_gate)
        {
            Checkpoint = next;
        }
    }

    /// <summary>
    /// Records what this folder walk is about to cover. A different folder than the
    /// last one invalidates every remembered upload and the checkpoint: resuming
    /// another folder's traversal from here could skip this folder's whole
    /// remainder, and reporting this folder as already uploaded would stop its new
    /// photos ever appearing. Returns true when that invalidation happened.
    /// </summary>
    public bool UseScope(string scope)
    {
        lock (_gate)
        {
            if (Scope == scope) return false;
            _seen.Clear();
            _order.Clear();
            Checkpoint = TraversalCheckpoint.Start;
            ScannedTotal = 0;
            LastCompletedUtc = null;
            Scope = scope;
            return true;
        }
    }

    public void Completed(DateTime whenUtc)
    {
        lock (_gate)
        {
            LastCompletedUtc = whenUtc;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _seen.Clear();
            _order.Clear();
            Checkpoint = TraversalCheckpoint.Start;
            LastCompletedUtc = null;
            ScannedTotal = 0;
            Scope = string.Empty;
        }
    }

    public DateTime? LastCompletedUtc { get; private set; }

    public long ScannedTotal { get; private set; }

    /// <summary>
    /// Content hash of a file, for matching it to an already-uploaded record that
    /// survived a move or an import. Null when it cannot be read.
    /// </summary>
    public static string? HashFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string path)
    {
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Oldest first, so a round trip preserves the eviction order.
                var doc = new
                {
                    sweep = Checkpoint.Sweep,
                    checkpoint_index = Checkpoint.Index,
                    checkpoint_digest = Checkpoint.EntryDigest,
                    scope = Scope,
                    last_completed = LastCompletedUtc,
                    scanned_total = ScannedTotal,
                    seen = _order.ToArray(),
                };
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(doc));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Losing this only costs the next launch a re-check of the library;
                // never fail the sync over that.
            }
        }
    }

    public static MediaScanState Load(string path)
    {
        var state = new MediaScanState();
        if (!File.Exists(path)) return state;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var sweep = root.TryGetProperty("sweep", out var s) && s.TryGetInt32(out var sv) ? sv : 0;
            var index = root.TryGetProperty("checkpoint_index", out var idx) && idx.TryGetInt32(out var iv) ? iv : 0;
            var digest = root.TryGetProperty("checkpoint_digest", out var cd) && cd.ValueKind == JsonValueKind.String
                ? cd.GetString()
                : null;
            state.Checkpoint = new TraversalCheckpoint(sweep, index, digest);
            if (root.TryGetProperty("scope", out var folder) && folder.ValueKind == JsonValueKind.String)
            {
                state.Scope = folder.GetString() ?? string.Empty;
            }
            if (root.TryGetProperty("last_completed", out var last)
                && last.ValueKind == JsonValueKind.String
                && last.TryGetDateTime(out var when))
            {
                state.LastCompletedUtc = when;
            }
            if (root.TryGetProperty("scanned_total", out var total) && total.TryGetInt64(out var tv))
            {
                state.ScannedTotal = tv;
            }
            if (root.TryGetProperty("seen", out var seen) && seen.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in seen.EnumerateArray())
                {
                    var hash = element.GetString();
                    if (!string.IsNullOrEmpty(hash) && !state._seen.ContainsKey(hash))
                    {
                        state._seen[hash] = state._order.AddLast(hash);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new MediaScanState();
        }
        return state;
    }

    // Insertion order doubles as the LRU queue: a second genuine copy of a hash
    // already being tracked is still the same fact — the library holds that
    // content — so it neither grows the set nor refreshes the entry ageing out.
    private readonly LinkedList<string> _order = new();
    private readonly Dictionary<string, LinkedListNode<string>> _seen =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();
}
