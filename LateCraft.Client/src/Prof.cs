/*
 * Sums named timings or counts while the LC_PROF variable is set, and on every 60th Frame call
 * prints each total averaged over those frames, largest first, then clears. Callers read Now
 * before the work and pass it to Add afterwards.
 */
using System.Diagnostics;

namespace LateCraft.Client;

/// <summary>LC_PROF=1: per-frame timing breakdown printed once a second. Zero cost when off.</summary>
internal static class Prof {
    public static readonly bool On = Environment.GetEnvironmentVariable("LC_PROF") != null;
    private static readonly Dictionary<string, double> _sum = new();
    private static readonly Stopwatch _sw = Stopwatch.StartNew();
    private static int _frames;
    public static double Now => _sw.Elapsed.TotalMilliseconds;
    public static void Add(string part, double since) { if (!On) return; _sum[part] = _sum.GetValueOrDefault(part) + Now - since; }
    public static void Count(string part, double n) { if (!On) return; _sum[part] = _sum.GetValueOrDefault(part) + n; }
    public static void Frame() {
        // Averages are per frame, so 120 ms summed for one part over 60 frames prints 2.00.
        if (!On || ++_frames < 60) return;
        Console.WriteLine("PROF " + string.Join("  ", _sum.OrderByDescending(k => k.Value).Select(k => $"{k.Key}={k.Value / _frames:0.00}")));
        _sum.Clear(); _frames = 0;
    }
}
