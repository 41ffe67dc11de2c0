/*
 * Times zones of work. Zone returns a scope that adds the time of the block it guards to its zone,
 * from any thread (Interlocked). OnMainThread counts GUI frames and every 10 seconds logs each
 * zone's mean milliseconds per frame, then starts counting again.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace LaunchCatapult;

internal static class Perf
{
    /// <summary>Zone ids index Names and Ticks.</summary>
    public const int Lights = 0;
    private static readonly string[] Names = ["lights"];
    private static readonly long[] Ticks = new long[Names.Length];
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static int _frames;

    public static Scope Zone(int id) => new(id, Stopwatch.GetTimestamp());

    public readonly struct Scope(int id, long start) : IDisposable
    {
        public void Dispose() =>
            Interlocked.Add(ref Ticks[id], Stopwatch.GetTimestamp() - start);
    }

    public static void OnMainThread()
    {
        _frames++;
        if (Clock.Elapsed.TotalSeconds < 10) return;
        var sb = new StringBuilder("perf over " + _frames + " frames, ms a frame:");
        for (int i = 0; i < Names.Length; i++)
        {
            // Exchange reads and zeroes the total together, so no time from another thread is lost.
            long t = Interlocked.Exchange(ref Ticks[i], 0);
            sb.Append(" " + Names[i] + " " + (t * 1000.0 / Stopwatch.Frequency / _frames).ToString("F3"));
        }
        Log.Info(sb.ToString());
        _frames = 0;
        Clock.Restart();
    }
}
