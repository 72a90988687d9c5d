using System.Security.Cryptography;
using System.Text;

namespace TelreRen.Agent.Core;

/// <summary>
/// How far the uploads traversal has got, carried from one SYNC to the next.
/// <para>
/// <see cref="Index"/> is how many files the current sweep has dealt with, and
/// <see cref="EntryDigest"/> is a short identity for the last one of them — the
/// landmark a later sweep checks for at that position, and searches back for among
/// the files it listed recently when the library has changed in front of it since.
/// Durable sweep indices survive a restart, so a sync resumes where it stopped
/// rather than re-walking a large library.
/// </para>
/// </summary>
public sealed record TraversalCheckpoint(int Sweep, int Index, string? EntryDigest)
{
    /// <summary>A fresh pass from the start of the library.</summary>
    public static readonly TraversalCheckpoint Start = new(0, 0, null);
}

/// <summary>
/// One sync's slice of the library, and where it ends.
///
/// Entries are in a deterministic order per sweep — folders and then files, both
/// in ordinal order — and capped, so one sync dials home at most a bounded number
/// of photos however large the Cameras folder has grown. A directory the walk cannot
/// read is counted rather than silently forgotten, so the result can say "24,310
/// found, 40 unreadable". <see cref="Next"/> is the checkpoint the following sync
/// should resume from. <see cref="Drifted"/> reports that the file at the remembered
/// position no longer carried the remembered digest.
/// </summary>
public sealed record TraversalWindow(
    IReadOnlyList<string> Entries,
    TraversalCheckpoint Next,
    bool ReachedEnd,
    int Unreadable,
    int Start = 0,
    int Sweep = 0,
    bool Drifted = false)
{
    /// <summary>
    /// Where this window leaves off after uploading the first
    /// <paramref name="consumed"/> of its entries.
    /// </summary>
    public TraversalCheckpoint After(int consumed)
    {
        if (consumed >= Entries.Count) return Next;
        if (consumed <= 0) return new TraversalCheckpoint(Sweep, Start, null);
        return new TraversalCheckpoint(Sweep, Start + consumed,
            MediaTraversal.Digest(Entries[consumed - 1]));
    }
}

/// <summary>
/// Bounded, resumable, breadth-first walk of the uploads root.
///
/// Each directory is listed once per sweep: its subdirectories, sorted ordinally,
/// join the queue of directories still to list, and its files, sorted ordinally,
/// are counted and dealt out. An entry's position is therefore how many files
/// the sweep met before it, and a later window resumes by counting that far and
/// checking the remembered digest there. Drive-letter case and separator forms are
/// normalised before directories are compared.
/// </summary>
public static class MediaTraversal
{
    public const int DefaultEntryCeiling = 2_000;

    /// <summary>
    /// How many files past the remembered position the walk looks for the remembered
    /// digest before it gives up on it and deals out entries from there, and how many
    /// recently listed files are kept for finding a landmark that moved back.
    /// </summary>
    public const int ReanchorWindow = 64;

    /// <summary>
    /// The next window of uploadable files under <paramref name="folder"/>, resuming
    /// from <paramref name="from"/>.
    /// <remarks>
    /// <c>listDirectory</c> returns both file names and subdirectory names so the
    /// walk stays a seam that can be faked in tests. A failure to list a folder is
    /// counted and the walk continues — one refused share must not cost the whole
    /// sync its other entries.
    /// </remarks>
    /// </summary>
    public static TraversalWindow Next(
        string folder,
        TraversalCheckpoint from,
        int ceiling = DefaultEntryCeiling,
        Func<string, DirectoryListing>? listDirectory = null,
        Func<string, string?>? stayingInside = null)
    {
        Func<string, DirectoryListing> list = listDirectory ?? ReadDirectory;

        var entries = new List<string>(Math.Min(ceiling, 1024));
        var unreadable = 0;
        // How many files this sweep has met so far.
        var accounted = 0;
        var reachedEnd = true;
        var drifted = false;
        var resumeAt = Math.Max(0, from.Index);
        // How many files this sweep has passed over before its first entry.
        var start = 0;
        var pendingResume = resumeAt > 0;
        // How many files past the remembered position have been met without the landmark.
        var dealtSinceCheckpoint = 0;
        // The last few files this sweep listed, oldest first, for finding the
        // landmark when the file at the remembered position is another one.
        var recent = new Queue<string>();

        var pending = new Queue<string>();
        pending.Enqueue(folder);
        // Drive-letter case and separator forms are normalised before directories are
        // compared, so a reparse that reports the same target under a different
        // spelling of the same directory is not followed twice.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Func<string, string?> staying = stayingInside ?? Within(folder);

        while (pending.Count > 0)
        {
            if (entries.Count >= ceiling) { reachedEnd = false; break; }

            var directory = pending.Dequeue();
            var listing = list(directory);

            if (!listing.Readable) { unreadable++; continue; }

            foreach (var child in listing.Directories.OrderBy(name => name, StringComparer.Ordinal))
            {
                // Keeps only descendants of folder, so a reparse point cannot
                // send the walk off in an unrelated direction, and records the
                // canonical path it is certain about.
                var canonical = staying(child);
                if (canonical is null) { unreadable++; continue; }
                if (visited.Add(canonical)) pending.Enqueue(child);
            }

            foreach (var file in listing.Files.OrderBy(name => name, StringComparer.Ordinal))
            {
                accounted++;

                if (pendingResume)
                {
                    start++;
                    RememberTail(recent, file);
                    if (accounted < resumeAt) continue;      // done already
                    if (accounted == resumeAt)
                    {
                        if (from.EntryDigest is null || Digest(file) == from.EntryDigest)
                        {
                            pendingResume = false;        // the checkpoint's own file
                            continue;
                        }

                        // Another file stands at the remembered position: go on after
                        // the landmark when it was among the files listed recently.
                        drifted = true;
                        var tail = After(recent, from.EntryDigest);
                        if (tail is null) continue;
                        foreach (var remaining in tail)
                        {
                            entries.Add(remaining);
                            start--;
                        }
                        pendingResume = false;
                        if (entries.Count < ceiling) continue;
                        reachedEnd = false;
                        break;
                    }

                    dealtSinceCheckpoint++;
                    if (Digest(file) == from.EntryDigest)
                    {
                        pendingResume = false;
                        continue;
                    }

                    if (dealtSinceCheckpoint < ReanchorWindow) continue;

                    // The landmark did not turn up within the window past its
                    // position, so the walk deals out entries from here on.
                    pendingResume = false;
                    start--;
                    entries.Add(file);
                    if (entries.Count < ceiling) continue;
                    reachedEnd = false;
                    break;
                }

                entries.Add(file);
                if (entries.Count >= ceiling) { reachedEnd = false; break; }
            }
        }

        // Nothing left to deal out: the next window starts a fresh sweep.
        if (entries.Count == 0)
        {
            return new TraversalWindow(
                Array.Empty<string>(),
                new TraversalCheckpoint(from.Sweep + 1, 0, null),
                true, unreadable, 0, from.Sweep);
        }

        var next = reachedEnd
            ? new TraversalCheckpoint(from.Sweep + 1, 0, null)
            : new TraversalCheckpoint(from.Sweep, start + entries.Count,
                Digest(entries[^1]));

        return new TraversalWindow(entries, next, reachedEnd, unreadable, start,
            from.Sweep, drifted);
    }

    // Records one more listed entry, keeping only a recent window of them.
    static void RememberTail(Queue<string> recent, string file)
    {
        recent.Enqueue(file);
        while (recent.Count > ReanchorWindow) recent.Dequeue();
    }

    /// <summary>
    /// The recently listed entries after the last one whose digest is
    /// <paramref name="digest"/>; null when none of them matches.
    /// </summary>
    static List<string>? After(Queue<string> recent, string digest)
    {
        var listed = recent.ToList();
        // Scanned from the END, so the occurrence nearest the walk's own position wins.
        for (var i = listed.Count - 1; i >= 0; i--)
        {
            if (Digest(listed[i]) == digest) return listed.GetRange(i + 1, listed.Count - i - 1);
        }
        return null;
    }

    // A directory is descended only while it is still under folder once both are
    // canonicalised — a reparse point reports its target, so a symlinked folder can
    // point anywhere on the machine and must not be followed out of the library.
    static Func<string, string?> Within(string folder)
    {
        var root = Canonical(folder);
        return child =>
        {
            var descendant = Canonical(child);
            return descendant is not null && root is not null && Inside(descendant, root)
                ? descendant
                : null;
        };
    }

    /// <summary>The absolute form of a path, its link target resolved and any trailing separator removed; null when it cannot be resolved.</summary>
    static string? Canonical(string path)
    {
        try
        {
            var resolved = new DirectoryInfo(path);
            // A reparse point's own FullName is how it was reached rather than where
            // it actually points, so the walk would think it was still nested under
            // folder even when its target is somewhere else entirely, which is the
            // whole reason a directory reparse point has to be canonicalised at all.
            return Path.TrimEndingDirectorySeparator(
                Path.GetFullPath((resolved.ResolveLinkTarget(true) ?? resolved).FullName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Case-insensitive "is this within that" comparison that respects directory boundaries, so a sibling whose name merely starts the same way is not mistaken for a child.</summary>
    static bool Inside(string candidate, string root)
    {
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deterministic digest of a path, for the resume landmark. The first 16 hex
    /// characters of its SHA-256, so two different paths collide only at odds no
    /// sync will ever hit, and a traversal checkpoint can be persisted without the
    /// path itself being written out.
    /// </summary>
    public static string Digest(string path)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    static DirectoryListing ReadDirectory(string directory)
    {
        try
        {
            return new DirectoryListing(
                true,
                Directory.GetFiles(directory),
                Directory.GetDirectories(directory));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DirectoryListing.Refused;
        }
    }

    public sealed record DirectoryListing(bool Readable, IReadOnlyList<string> Files, IReadOnlyList<string> Directories)
    {
        public static readonly DirectoryListing Refused = new(false, Array.Empty<string>(), Array.Empty<string>());
    }
}
