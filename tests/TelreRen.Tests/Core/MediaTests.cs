using TelreRen.Agent.Core;
using static TelreRen.Agent.Core.MediaTraversal;

namespace TelreRen.Tests.Core;

public class MediaTests
{
    /// <summary>
    /// Fake directory reader. Files come from the map, and subdirectories are keys exactly one
    /// level below. Refused paths are listed as subdirectories and return Refused when opened.
    /// </summary>
    static Func<string, DirectoryListing> Library(Dictionary<string, string[]> files, params string[] refused) => directory =>
        refused.Contains(directory) ? DirectoryListing.Refused
        : new DirectoryListing(true, files.GetValueOrDefault(directory, []),
            files.Keys.Where(key => key != directory && key.StartsWith(directory + "/") && !key[(directory.Length + 1)..].Contains('/')).Concat(refused.Where(r => r.StartsWith(directory + "/"))).ToList());

    /// <summary>
    /// Every path resolves to itself, so nothing counts as outside the library.
    /// </summary>
    static readonly Func<string, string?> Inside = path => path;

    [Fact]
    public void Traversal_windows_resume_where_the_last_one_stopped()
    {
        var library = Library(new() { ["/r"] = ["/r/b", "/r/a"], ["/r/s"] = ["/r/s/c", "/r/s/d"] }, "/r/x");
        // Files come sorted and before subdirectory contents: /r/a, /r/b, then /r/s/c fills the
        // window of 3.
        var first = Next("/r", TraversalCheckpoint.Start, 3, library, Inside);
        Assert.Equal(new[] { "/r/a", "/r/b", "/r/s/c" }, first.Entries);
        Assert.False(first.ReachedEnd);
        // After(1) points past the first entry: directory 0, position 1, with /r/a's digest as the
        // landmark.
        Assert.Equal(new TraversalCheckpoint(0, 1, Digest("/r/a")), first.After(1));
        // A count beyond the window's size gives the same checkpoint as Next.
        Assert.Equal(first.Next, first.After(5));

        // Resuming after two entries repeats /r/s/c, since the third was not consumed.
        var second = Next("/r", first.After(2), 3, library, Inside);
        Assert.Equal(new[] { "/r/s/c", "/r/s/d" }, second.Entries);
        Assert.True(second.ReachedEnd);
        // The refused /r/x counts as one unreadable directory, and the end checkpoint carries no
        // landmark.
        Assert.Equal(1, second.Unreadable);
        Assert.Equal(new TraversalCheckpoint(1, 0, null), second.Next);
    }

    [Fact]
    public void Traversal_reanchors_on_its_landmark_when_the_library_changed()
    {
        var before = Library(new() { ["/r"] = ["/r/b", "/r/c", "/r/d"] });
        var window = Next("/r", TraversalCheckpoint.Start, 2, before, Inside);
        var after = Library(new() { ["/r"] = ["/r/a", "/r/b", "/r/c", "/r/d"] });
        // /r/a inserted in front does not shift the resume point; it continues after the landmark
        // /r/c.
        var resumed = Next("/r", window.Next, 10, after, Inside);
        Assert.Equal(new[] { "/r/d" }, resumed.Entries);

        var removed = Library(new() { ["/r"] = ["/r/c", "/r/d", "/r/e"] });
        // Once /r/b is gone and entries have shifted, the scan is expected to flag Drifted and
        // resume after /r/c.
        var drifted = Next("/r", window.Next, 10, removed, Inside);
        Assert.True(drifted.Drifted);
        Assert.Equal(new[] { "/r/d", "/r/e" }, drifted.Entries);
    }

    [Fact]
    public void Traversal_does_not_follow_a_folder_out_of_the_library()
    {
        var root = Directory.CreateTempSubdirectory();
        var outside = Directory.CreateTempSubdirectory();
        File.WriteAllText(Path.Combine(root.FullName, "in.jpg"), "x");
        File.WriteAllText(Path.Combine(outside.FullName, "out.jpg"), "x");
        // The link points outside the root, so it counts as unreadable instead of being followed.
        Directory.CreateSymbolicLink(Path.Combine(root.FullName, "link"), outside.FullName);
        var window = Next(root.FullName, TraversalCheckpoint.Start);
        Assert.Equal(new[] { Path.Combine(root.FullName, "in.jpg") }, window.Entries);
        Assert.Equal(1, window.Unreadable);
        root.Delete(true); outside.Delete(true);
    }

    [Fact]
    public void Scan_state_scopes_evicts_and_round_trips()
    {
        var state = new MediaScanState();
        Assert.True(state.UseScope("/photos"));
        Assert.False(state.UseScope("/photos"));
        // MaxRemembered + 1 hashes are stored, so the oldest one, h0, is evicted.
        for (var i = 0; i <= MediaScanState.MaxRemembered; i++) state.Remember($"h{i}", DateTime.UtcNow);
        Assert.False(state.HasSeen("h0"));
        Assert.True(state.HasSeen("h1"));
        state.Advance(new TraversalCheckpoint(2, 10, "abc"));
        state.Completed(new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        state.Save(path);
        var loaded = MediaScanState.Load(path);
        Assert.Equal((state.Checkpoint, "/photos", state.ScannedTotal), (loaded.Checkpoint, loaded.Scope, loaded.ScannedTotal));
        Assert.True(loaded.HasSeen($"h{MediaScanState.MaxRemembered}") && !loaded.HasSeen("h0"));
        Assert.Equal(state.LastCompletedUtc, loaded.LastCompletedUtc);

        // A new scope forgets remembered hashes and resets the checkpoint.
        Assert.True(loaded.UseScope("/other"));
        Assert.False(loaded.HasSeen("h1"));
        Assert.Equal(TraversalCheckpoint.Start, loaded.Checkpoint);
        File.WriteAllText(path, "{broken");
        // A corrupt file loads as a fresh state instead of throwing.
        Assert.Equal(string.Empty, MediaScanState.Load(path).Scope);
        File.Delete(path);
    }

    [Fact]
    public void Source_deletions_are_queued_only_after_a_complete_sweep()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var deletions = new SourceDeletions(path);
        deletions.Reported("kid", "/r/a.jpg", new string('a', 64));
        deletions.Reported("kid", "/r/b.jpg", new string('b', 64));
        // Pass 1 saw only a.jpg. An incomplete sweep or another pass number queues nothing, and
        // the complete pass 1 queues b.jpg.
        deletions.Walked(1, ["/r/a.jpg"]);
        Assert.Equal(0, deletions.Completed("kid", 1, complete: false));
        Assert.Equal(0, deletions.Completed("kid", 2, complete: true));
        Assert.Equal(1, deletions.Completed("kid", 1, complete: true));

        // A new instance on the same path sees the queue, so it is persisted to disk.
        var reloaded = new SourceDeletions(path);
        var batch = reloaded.NextBatch("kid");
        Assert.Equal(new string('b', 64), Assert.Single(batch).ContentHash);
        Assert.Empty(reloaded.NextBatch("other"));
        reloaded.Acknowledge("kid", [batch[0].Id]);
        Assert.Empty(new SourceDeletions(path).NextBatch("kid"));
        File.Delete(path);
    }

    [Fact]
    public void Update_decision_is_fail_closed()
    {
        var sha = new string('a', 64);
        SoftwareAnswer Offer(string version, string url = "https://files.vendor.example/setup.exe", string? hash = null) =>
            new() { Status = "update_available", LatestVersion = version, DownloadUrl = url, DownloadSha256 = hash ?? sha };
        Assert.Equal("1.2.0", UpdateDecision.Plan("1.1.9", Offer("1.2.0"), out _)!.Version);
        Assert.Null(UpdateDecision.Plan("1.2", Offer("1.2.0.0"), out var same));
        Assert.Contains("not newer", same);
        // Refused: http, a host other than files.vendor.example, a malformed hash, a prerelease
        // version, and a status other than update_available.
        Assert.Null(UpdateDecision.Plan("1.0", Offer("2.0", "http://files.vendor.example/s.exe"), out _));
        Assert.Null(UpdateDecision.Plan("1.0", Offer("2.0", "https://evil.example/s.exe"), out _));
        Assert.Null(UpdateDecision.Plan("1.0", Offer("2.0", hash: "xyz"), out _));
        Assert.Null(UpdateDecision.Plan("1.0", Offer("2.0-beta"), out _));
        Assert.Null(UpdateDecision.Plan("1.0", new SoftwareAnswer { Status = "current" }, out _));
        var now = DateTimeOffset.UtcNow;
        // A version that was tried an hour ago is still backed off, but a different version is
        // not.
        Assert.True(UpdateDecision.BackingOff("2.0", ("2.0", now.AddHours(-1)), now));
        Assert.False(UpdateDecision.BackingOff("2.1", ("2.0", now.AddHours(-1)), now));
    }

    [Fact]
    public void Video_sampling_spreads_frames_and_stops_early()
    {
        Assert.Empty(VideoSamplingPlan.TimestampsMs(0));
        // A one-second video gets one frame at 500 ms, and ten seconds gives 500, 5,000 and 9,500.
        Assert.Equal(new long[] { 500 }, VideoSamplingPlan.TimestampsMs(1_000));
        Assert.Equal(new long[] { 500, 5_000, 9_500 }, VideoSamplingPlan.TimestampsMs(10_000));
        var long_ = VideoSamplingPlan.TimestampsMs(3_600_000);
        // A one-hour video is capped at MaxFrames, with the first frame at 180,000 ms.
        Assert.Equal(VideoSamplingPlan.MaxFrames, long_.Count);
        Assert.Equal(180_000, long_[0]);
        // A 0.98 score stops at once, and reaching MaxAnalysisMs stops whatever the score.
        Assert.True(VideoSamplingPlan.ShouldStop(0.98, 0));
        Assert.True(VideoSamplingPlan.ShouldStop(0.1, VideoSamplingPlan.MaxAnalysisMs));
        Assert.False(VideoSamplingPlan.ShouldStop(0.5, 100));
    }
}
