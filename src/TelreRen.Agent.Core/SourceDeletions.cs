using System.Text.Json;

namespace TelreRen.Agent.Core;

/// <summary>One remembered deletion, in the shape the deletion report sends.</summary>
public sealed record SourceTombstone(string Id, string Enrollment, string ContentHash);

/// <summary>
/// Records that a previously tracked source file is now missing.
///
/// The agent only reports a file's own path when it later sees that path again. A
/// path that simply stops existing — its monitored folder was deleted, or its root
/// removed — would otherwise never reach the server. This is a deliberately bounded
/// negative cache: it remembers nothing about files that were never tracked, spends
/// no hashing on disappearance, and is pruned to <see cref="DefaultCapacity"/>
/// entries. It stores only a path digest and an integrity hash per entry, never a
/// path or file content.
///
/// A file is reported missing only after a complete media traversal stops seeing
/// it. A break off the walk — a scan interrupted mid-way by shutdown — proves
/// nothing about the next one, so it must not turn into a deletion.
/// </summary>
public sealed class SourceDeletions
{
    /// <summary>
    /// The most deletions queued awaiting a report. Sized for a user who has
    /// deleted a whole folder the agent never scans, without letting a pathological
    /// disk grow the state file without bound.
    /// </summary>
    public const int DefaultCapacity = 2000;

    /// <summary>One report's limit, matching the server's per-request cap.</summary>
    public const int PerReport = 200;

    private string _path;
    private int _capacity;
    private readonly object _gate = new();
    private readonly OrderedDictionary<string, Link> _reported = new(StringComparer.Ordinal);
    private readonly List<SourceTombstone> _graves = new();

    private int _sweepNumber = -1;
    private readonly HashSet<string> _sweepSeen = new(StringComparer.Ordinal);
    private bool _loaded;

    public SourceDeletions(string path, int capacity = DefaultCapacity)
    {
        _path = path;
        _capacity = capacity;
    }

    /// <summary>Remember a file the server has now received, so its disappearance can be told apart from it never existing.</summary>
    public void Reported(string enrollment, string filePath, string contentHash)
    {
        lock (_gate)
        {
            Load();
            _reported[MediaTraversal.Digest(filePath)] = new Link(enrollment, contentHash);
            while (_reported.Count > _capacity)
            {
                _reported.Remove(_reported.Keys.First());
            }

            Save();
        }
    }

    /// <summary>Note every file one sweep saw, so the sweep's end can list what it missed.</summary>
    public void Walked(int sweep, IEnumerable<string> seenPaths)
    {
        lock (_gate)
        {
            Load();
            if (_sweepNumber != sweep)
            {
                _sweepNumber = sweep;
                _sweepSeen.Clear();
            }

            foreach (var path in seenPaths)
            {
                _sweepSeen.Add(MediaTraversal.Digest(path));
            }

            Save();
        }
    }

    /// <summary>
    /// Turn the finished sweep's unseen reported paths into deletions to report.
    /// Only a complete traversal does this — a partial one is ignored, which is
    /// exactly what keeps a shutdown from reading as a mass deletion.
    /// </summary>
    public int Completed(string enrollment, int sweep, bool complete)
    {
        if (!complete)
        {
            return 0;
        }

        lock (_gate)
        {
            Load();
            if (_sweepNumber != sweep)
            {
                return 0;
            }

            var missing = _reported.Where(entry => entry.Value.Enrollment == enrollment && !_sweepSeen.Contains(entry.Key)).ToList();
            if (missing.Count == 0)
            {
                return 0;
            }

            var queued = _graves
                .Where(grave => grave.Enrollment == enrollment)
                .Select(grave => grave.ContentHash)
                .ToHashSet(StringComparer.Ordinal);
            var added = 0;
            foreach (var (digest, link) in missing)
            {
                _reported.Remove(digest);

                // One tombstone per file: if its hash is already queued, a second
                // report would only count the same deletion twice.
                if (!queued.Add(link.ContentHash))
                {
                    continue;
                }

                if (_graves.Count < _capacity)
                {
                    _graves.Add(new SourceTombstone(Guid.NewGuid().ToString("n"), enrollment, link.ContentHash));
                    added++;
                }
            }

            _sweepSeen.Clear();
            _sweepNumber = -1;
            Save();

            // More than one report's worth queued is still drained across sweeps;
            // the remainder simply waits. Nothing here is lost on a restart.
            return added;
        }
    }

    /// <summary>The next batch of deletions to report for one enrollment, oldest first.</summary>
    public IReadOnlyList<SourceTombstone> NextBatch(string enrollment)
    {
        lock (_gate)
        {
            Load();
            return _graves.Where(grave => grave.Enrollment == enrollment).Take(PerReport).ToList();
        }
    }

    /// <summary>Drop deletions the server confirmed, so they are never reported twice.</summary>
    public void Acknowledge(string enrollment, IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            Load();
            var done = ids.ToHashSet(StringComparer.Ordinal);
            _graves.RemoveAll(grave => grave.Enrollment == enrollment && done.Contains(grave.Id));
            Save();
        }
    }

    /// <summary>Forget everything. Called when a child disenrolls, so a future enrollment starts with a clean slate.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _loaded = true;
            _reported.Clear();
            _graves.Clear();
            _sweepSeen.Clear();
            _sweepNumber = -1;
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Best effort; an emptied in-memory set still means nothing is reported.
                Save();
            }
        }
    }

    private void Load()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_path));
            var root = document.RootElement;

            if (root.TryGetProperty("reported", out var reported) && reported.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in reported.EnumerateArray())
                {
                    var digest = element.TryGetProperty("digest", out var value) ? value.GetString() : null;
                    var enrollment = element.TryGetProperty("enrollment", out value) ? value.GetString() : null;
                    var hash = element.TryGetProperty("content_hash", out value) ? value.GetString() : null;
                    if (digest is not null && enrollment is not null && hash?.Length == 64)
                    {
                        _reported[digest] = new Link(enrollment, hash);
                    }
                }
            }

            if (root.TryGetProperty("sweep", out var sweep) && sweep.TryGetInt32(out var number))
            {
                _sweepNumber = number;
            }

            if (root.TryGetProperty("sweep_seen", out var seen) && seen.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in seen.EnumerateArray())
                {
                    if (element.GetString() is { } digest)
                    {
                        _sweepSeen.Add(digest);
                    }
                }
            }

            if (root.TryGetProperty("deleted", out var deleted) && deleted.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in deleted.EnumerateArray())
                {
                    var id = element.TryGetProperty("id", out var value) ? value.GetString() : null;
                    var enrollment = element.TryGetProperty("enrollment", out value) ? value.GetString() : null;
                    var hash = element.TryGetProperty("content_hash", out value) ? value.GetString() : null;
                    if (id is not null && enrollment is not null && hash?.Length == 64)
                    {
                        _graves.Add(new SourceTombstone(id, enrollment, hash));
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable state loses an optimisation, never a report: a file seen
            // after a restart is simply treated as one that always existed.
            _reported.Clear();
            _graves.Clear();
        }
    }

    private sealed record Link(string Enrollment, string ContentHash);

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var state = new
            {
                sweep = _sweepNumber,
                sweep_seen = _sweepSeen,
                reported = _reported.Select(entry => new { digest = entry.Key, enrollment = entry.Value.Enrollment, content_hash = entry.Value.ContentHash }),
                deleted = _graves.Select(grave => new { id = grave.Id, enrollment = grave.Enrollment, content_hash = grave.ContentHash }),
            };

            // Compact, and written to a sibling temp file then moved, so a crash
            // mid-write cannot leave a truncated file that drops every pending
            // deletion for good.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The cache is an optimisation. A write failure must never block
            // scanning, and the worst outcome is forgetting what was seen.
        }
    }
}
