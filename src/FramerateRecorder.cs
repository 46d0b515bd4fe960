/*
 * Turns per-frame timestamps into samples of about one second each. It keeps running totals, plus
 * the 60 most recent sustained low-frame-rate dips and the 60 most recent samples that contain
 * frames of 100 ms or more. The first Record after construction or Suspend only fixes the time
 * origin. Each later Record accumulates the gap since the previous frame until a second has
 * passed, then CompleteSample folds the sample into the totals and passes its average to TrackDip.
 * Suspend closes the partial sample without a dip check and ends any dip. Report merges the
 * unfinished sample and any pending dip into a text summary without changing state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValheimLogExporter;

internal sealed class FramerateRecorder(int threshold)
{
    internal const string FileName = "Client FPS.txt";
    internal const int DefaultThreshold = 50;

    private const int RecentLimit = 60;
    /// <summary>
    /// A frame whose gap is at least 0.1 s (100 ms) counts as long, which matches the label Report
    /// prints.
    /// </summary>
    private const double LongFrameSeconds = .1;

    private readonly Queue<Dip> dips = new(RecentLimit);
    private readonly Queue<LongFrameSample> longFrames = new(RecentLimit);

    /// <summary>
    /// utcOrigin and origin pair a wall-clock instant with the caller's clock, so Utc can convert
    /// any recorded time by its offset from origin.
    /// </summary>
    private DateTime utcOrigin;
    private double origin;
    /// <summary>
    /// NaN means no frame has been seen since construction or the last Suspend.
    /// </summary>
    private double lastFrame = double.NaN;
    private double sampleStart;
    private double sampleLongest;
    private double sampleLongestAt;
    private double totalSeconds;
    private int sampleFrames;
    private int sampleLongFrames;
    private int dipCount;
    private int longFrameSamples;
    private long totalFrames;
    private long totalLongFrames;
    /// <summary>
    /// StartUtc == default means no dip is in progress.
    /// </summary>
    private Dip dip;
    private LongFrameSample longest;

    internal int Threshold { get; } = threshold;

    internal void Record(double now)
    {
        if(double.IsNaN(lastFrame))
        {
            origin = lastFrame = sampleStart = now;
            utcOrigin = DateTime.UtcNow;
            return;
        }
        double seconds = now - lastFrame;
        // Times that do not increase are ignored and do not move lastFrame, so a clock that steps
        // backwards never yields a negative frame length.
        if(seconds <= 0)
            return;
        sampleFrames++;
        if(seconds >= LongFrameSeconds)
            sampleLongFrames++;
        if(seconds > sampleLongest)
        {
            sampleLongest = seconds;
            // A long frame is stamped with its start, which is the previous frame's time.
            sampleLongestAt = lastFrame;
        }
        lastFrame = now;
        // Example: with sampleStart 10.0 and frames at 10.5 and 11.02, the call at 11.02 completes
        // a 2-frame sample lasting 1.02 s.
        if(now - sampleStart >= 1)
            CompleteSample(true);
    }

    internal void Suspend()
    {
        CompleteSample(false);
        FinishDip();
        lastFrame = double.NaN;
    }

    private DateTime Utc(double time) => utcOrigin.AddSeconds(time - origin);

    private LongFrameSample CurrentLongest() => new()
    {
        Utc = Utc(sampleLongestAt),
        Seconds = sampleLongest,
        Count = sampleLongFrames
    };

    private void CompleteSample(bool checkDip)
    {
        if(sampleFrames == 0)
            return;
        // The sample ends at the last frame rather than on a fixed boundary, so a sample from
        // Suspend can be shorter than a second; sampleFrames > 0 guarantees seconds > 0.
        double seconds = lastFrame - sampleStart;
        totalFrames += sampleFrames;
        totalSeconds += seconds;
        totalLongFrames += sampleLongFrames;
        LongFrameSample current = CurrentLongest();
        if(current.Seconds > longest.Seconds)
            longest = current;
        if(current.Count > 0)
        {
            Remember(longFrames, current);
            longFrameSamples++;
        }
        if(checkDip)
            TrackDip(Math.Round(sampleFrames / seconds, 1));
        // The next sample starts exactly where this one ended, so no time falls between samples.
        sampleStart = lastFrame;
        sampleFrames = sampleLongFrames = 0;
        sampleLongest = 0;
    }

    private void TrackDip(double fps)
    {
        // A good sample drops an unconfirmed dip (under 2 s) at once. A confirmed dip survives
        // until 3 s after its last low sample, so short recoveries merge into one dip.
        if(fps >= Threshold)
        {
            if(!dip.Confirmed || lastFrame - dip.End >= 3)
                FinishDip();
            return;
        }
        // A new dip starts at the start of this low sample; LowestFps starts at MaxValue so the
        // first sample sets it.
        if(dip.StartUtc == default)
        {
            dip = new Dip
            {
                Start = sampleStart,
                StartUtc = Utc(sampleStart),
                LowestFps = double.MaxValue
            };
        }
        dip.End = lastFrame;
        // LowSeconds counts only the time of low samples, while Duration spans from the first low
        // start to the last low end, including any recovered gaps.
        dip.LowSeconds += lastFrame - sampleStart;
        dip.LowFrames += sampleFrames;
        if(fps < dip.LowestFps)
        {
            dip.LowestFps = fps;
            dip.LowestUtc = Utc(sampleStart);
        }
    }

    private void FinishDip()
    {
        if(dip.Confirmed)
        {
            Remember(dips, dip);
            dipCount++;
        }
        dip = default;
    }

    /// <summary>
    /// When the queue is full the oldest item is dropped, so it never holds more than RecentLimit
    /// items.
    /// </summary>
    private static void Remember<T>(Queue<T> items, T item)
    {
        if(items.Count == RecentLimit)
            items.Dequeue();
        items.Enqueue(item);
    }

    internal string Report()
    {
        // The partial sample is included, so a report taken mid-sample still counts its frames.
        long frames = totalFrames + sampleFrames;
        if(frames == 0)
            return null;
        double seconds = totalSeconds + (sampleFrames > 0 ? lastFrame - sampleStart : 0);
        LongFrameSample current = sampleFrames > 0 ? CurrentLongest() : default;
        LongFrameSample largest = current.Seconds > longest.Seconds ? current : longest;
        StringBuilder text = new();
        text.AppendFormat(CultureInfo.InvariantCulture, "Client framerate\nDip threshold: {0} FPS\nSampled {1:F1} s | Average {2:F1} FPS | Longest frame {3:F1} ms at {4}\n",
            Threshold, seconds, frames / seconds, largest.Seconds * 1000, Timestamp(largest.Utc));
        bool pending = dip.Confirmed;
        WriteCount(text, "Sustained dips", dipCount + (pending ? 1 : 0));
        // If a pending dip will also be printed, one more stored dip is skipped; for example, 60
        // stored plus 1 pending prints stored dips 2–60 and the pending one.
        foreach(Dip item in dips.Skip(Math.Max(0, dips.Count + (pending ? 1 : 0) - RecentLimit)))
            WriteDip(text, item, false);
        if(pending)
            WriteDip(text, dip, dip.End == sampleStart);
        WriteCount(text, "Samples with long frames (100 ms or more)", longFrameSamples + (current.Count > 0 ? 1 : 0));
        text.Append("Long frames: ").AppendLine((totalLongFrames + current.Count).ToString(CultureInfo.InvariantCulture));
        foreach(LongFrameSample item in longFrames.Skip(Math.Max(0, longFrames.Count + (current.Count > 0 ? 1 : 0) - RecentLimit)))
            WriteLongFrame(text, item);
        if(current.Count > 0)
            WriteLongFrame(text, current);
        return text.ToString();
    }

    private static void WriteCount(StringBuilder text, string label, int count)
    {
        text.AppendLine().Append(label).Append(": ").Append(count.ToString(CultureInfo.InvariantCulture));
        if(count > RecentLimit)
            text.Append(" (last ").Append(RecentLimit).Append(" shown)");
        text.AppendLine();
    }

    private static string Timestamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);

    private void WriteDip(StringBuilder text, Dip item, bool ongoing) => text.AppendFormat(CultureInfo.InvariantCulture,
        "{0} | {1:F1} s below {2} FPS over {3:F1} s | Average while low {4:F1} FPS | Lowest sample {5:F1} FPS from {6}{7}\n",
        Timestamp(item.StartUtc), item.LowSeconds, Threshold, item.Duration, item.LowFrames / item.LowSeconds,
        item.LowestFps, Timestamp(item.LowestUtc), ongoing ? " | Ongoing" : "");

    private static void WriteLongFrame(StringBuilder text, LongFrameSample item) => text.AppendFormat(CultureInfo.InvariantCulture,
        "{0} | {1:F1} ms | Long frames in sample: {2}\n", Timestamp(item.Utc), item.Seconds * 1000, item.Count);

    private struct Dip
    {
        internal DateTime StartUtc, LowestUtc;
        internal double Start, End, LowSeconds, LowestFps;
        internal long LowFrames;

        internal double Duration => End - Start;
        /// <summary>
        /// A dip counts only once it spans at least 2 s.
        /// </summary>
        internal bool Confirmed => Duration >= 2;
    }

    private struct LongFrameSample
    {
        internal DateTime Utc;
        internal double Seconds;
        internal int Count;
    }
}
