using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>
/// On-device store for alerting, in one sealed file. Two roles, both local-only:
/// </summary>
/// <remarks>
/// <para><b>Context</b>: the small window of conversation an alert was issued on, purged
/// past its deadline. <b>Low</b>: the low-alert count, keyed by week and category.
/// Missing or tampered reads as empty.</para>
/// </remarks>
public sealed class SealedAlertStore : ILocalAlertStore
{
    /// <summary>How many alerts keep their context at once, soonest to expire first out. A
    /// store that only purges on ingest grows without bound if ingest stalls.</summary>
    public const int MaxContexts = 200;

    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    /// <summary>
    /// This lock serialises read-modify-write only within this instance. Two stores on the same
    /// path are not coordinated.
    /// </summary>
    private readonly object _gate = new();

    public SealedAlertStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    public IReadOnlyDictionary<string, int> LowCounts
    {
        // Every access re-reads and unseals the whole file, and it returns a dictionary detached
        // from the file.
        get { lock (_gate) { return Read().Low; } }
    }

    public void SaveContext(string eventId, IReadOnlyList<TextItem> conversation, string flaggedId,
        long expiresAt, string? area = null)
    {
        lock (_gate)
        {
            var contents = Read();
            contents.Contexts[eventId] = new HeldContext(
                conversation.ToList(), flaggedId, expiresAt, area);
            // Bounded rather than grown on trust in the caller: an ingest that stalls leaves
            // tokenised text held indefinitely otherwise. Drop the soonest out, so a fresh
            // alert is never the one discarded.
            while (contents.Contexts.Count > MaxContexts)
            {
                // Each pass scans every entry. With the cap reached and one entry added per call,
                // this loop normally removes a single entry.
                var soonest = contents.Contexts.MinBy(pair => pair.Value.ExpiresAt).Key;
                contents.Contexts.Remove(soonest);
            }
            Write(contents);
        }
    }

    public HeldContext? LoadContext(string eventId)
    {
        lock (_gate) { return Read().Contexts.GetValueOrDefault(eventId); }
    }

    public int PurgeExpired(long now)
    {
        lock (_gate)
        {
            var contents = Read();
            // The comparison is strict, so an entry expiring exactly at now survives this pass.
            var lapsed = contents.Contexts.Where(pair => pair.Value.ExpiresAt < now)
                .Select(pair => pair.Key).ToList();
            foreach (var id in lapsed) contents.Contexts.Remove(id);

            // Only the current and previous calendar year, matched by key prefix.
            var currentYear = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime.Year;
            // A key whose leading part is not a year prefix is always dropped here. For year Y,
            // only keys starting "Y-" or "(Y-1)-" remain.
            var stale = contents.Low.Keys
                .Where(key => !key.StartsWith($"{currentYear}-", StringComparison.Ordinal)
                           && !key.StartsWith($"{currentYear - 1}-", StringComparison.Ordinal))
                .ToList();
            foreach (var key in stale) contents.Low.Remove(key);

            // The file is only rewritten when something changed, so a purge with nothing to remove
            // does no sealing.
            if (lapsed.Count > 0 || stale.Count > 0) Write(contents);
            // Only removed contexts are counted; dropped low-count keys are not included.
            return lapsed.Count;
        }
    }

    public void CountLow(string category, string weekKey)
    {
        lock (_gate)
        {
            var contents = Read();
            // The key is weekKey, then "|", then category. PurgeExpired drops it unless weekKey
            // starts with the year and a hyphen.
            var key = weekKey + "|" + category;
            // A missing key reads as 0, so the first count stores 1.
            contents.Low[key] = contents.Low.GetValueOrDefault(key) + 1;
            Write(contents);
        }
    }

    /// <summary>Remove the file entirely — a reset leaves no trace to read.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            try { File.Delete(_path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private Contents Read()
    {
        try
        {
            // Any listed read failure yields empty contents, and the next Write replaces the file.
            // Unreadable data is therefore lost on the next change.
            if (!File.Exists(_path)) return new Contents();
            var json = _unprotect(File.ReadAllBytes(_path));
            // A literal JSON null deserialises to null, which also reads as empty.
            return JsonSerializer.Deserialize<Contents>(json) ?? new Contents();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or JsonException or NotSupportedException)
        {
            return new Contents();
        }
    }

    private void Write(Contents contents)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var tmp = _path + ".tmp";
            // This uses the same temp-then-move sequence, so an interrupted write keeps the prior
            // sealed file. Write failures are swallowed, and the change is simply not persisted.
            File.WriteAllBytes(tmp, _protect(JsonSerializer.SerializeToUtf8Bytes(contents)));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException) { }
    }

    // String-keyed with ordinal comparison.
    private sealed class Contents
    {
        public Dictionary<string, HeldContext> Contexts { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, int> Low { get; set; } = new(StringComparer.Ordinal);
    }
}
