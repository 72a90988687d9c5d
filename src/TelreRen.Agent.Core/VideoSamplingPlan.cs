namespace TelreRen.Agent.Core;

/// <summary>
/// Pure timestamp planning for the Pro video path.
/// </summary>
public static class VideoSamplingPlan
{
    /// <summary>
    /// The sampling budget: at most 12 frames, 4s apart, capped by a
    /// 20s wall clock.
    /// </summary>
    public const int MaxFrames = 12;

    public const int MinFrames = 3;

    public const long IntervalMs = 4_000;

    public const long ShortVideoMs = 2_000;

    public const long MaxAnalysisMs = 20_000;

    public const double EarlyExitScore = 0.97;

    /// <summary>
    /// Evenly spaced timestamps across the middle of the video. A short video
    /// gets its midpoint; a video without a duration gets none.
    /// </summary>
    public static IReadOnlyList<long> TimestampsMs(long durationMs, int maxFrames = MaxFrames)
    {
        if (durationMs <= 0)
        {
            return Array.Empty<long>();
        }

        if (durationMs < ShortVideoMs || maxFrames <= 1)
        {
            return [durationMs / 2];
        }

        long start = durationMs * 5 / 100;
        long spanMs = durationMs * 95 / 100 - start;
        long byClock = 1 + spanMs / IntervalMs;
        int count = (int)Math.Min(maxFrames, Math.Max(MinFrames, byClock));
        var result = new List<long>(count);
        for (int index = 0; index < count; index++)
        {
            long timestamp = start + spanMs * index / (count - 1);
            if (result.Count == 0 || result[^1] != timestamp)
            {
                result.Add(timestamp);
            }
        }

        return result;
    }

    /// <summary>
    /// Should the video pipeline stop sampling now? This is the sampler's way
    /// of giving back time after a confident hit or once the wall clock runs out.
    /// </summary>
    public static bool ShouldStop(double frameScore, long elapsedMs) =>
        frameScore >= EarlyExitScore || elapsedMs >= MaxAnalysisMs;
}
