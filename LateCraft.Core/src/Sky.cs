using System.Numerics;

namespace LateCraft.Core;

/// <summary>Tid på dagen, sol-vinkel og vejr.</summary>
public sealed class Sky
{
    public double Time;  // i dage; 1 = én hel dag, vokser over mange omløb
    public float Wind = 0.3f;
    public Weather Weather;
    public float Rain;   // 0..1 blød overgang mod vejrets mængde

    public void Advance(double dtSeconds, double dayLengthSeconds, Random rng)
    {
        // Time counts in days. With 1200-second days, a 60-second step adds 0.05.
        Time += dtSeconds / dayLengthSeconds;
        float target = RainOf(Weather);
        // Each step closes a share of the gap to the target, 15% for a one-second step. The cap
        // lets a long step land exactly on the target.
        Rain += (target - Rain) * (float)Math.Min(1.0, dtSeconds * 0.15);
        float windTarget = WindOf(Weather);
        Wind += (windTarget - Wind) * (float)Math.Min(1.0, dtSeconds * 0.05); // vejrskift bygger vinden op over ~20 sek
    }

    public static float RainOf(Weather w) => w switch
    {
        Weather.Rain => 0.75f,
        Weather.Storm => 1f,
        Weather.Hail => 0.7f,
        Weather.Tornado => 0.45f,
        _ => 0f
    };

    /// <summary>Hvor hårdt vinden blæser med dette vejr (0..1).</summary>
    public static float WindOf(Weather w) => w switch
    {
        Weather.Storm or Weather.Tornado => 1f,
        Weather.Hail => 0.8f,
        Weather.Rain => 0.6f,
        Weather.Cloudy => 0.45f,
        Weather.Heatwave => 0.1f,
        _ => 0.25f
    };

    /// <summary>Lys effektivt for spilleren: 0 (nat) .. 1 (dag).</summary>
    public float Daylight => Math.Clamp(SunDir.Y * 3f + 0.25f, 0.06f, 1f) * (1f - Rain * 0.35f);

    // ---------------- Sæsoner ----------------

    /// <summary>En sæson varer fem dage.</summary>
    public const int SeasonDays = 5;
    /// <summary>Sæson 0..3.</summary>
    public int Season => (int)(Math.Floor(Math.Max(0, Time)) / SeasonDays) % 4;
    /// <summary>Dag i sæsonen (1…5).</summary>
    public int SeasonDay => (int)(Math.Floor(Math.Max(0, Time)) % SeasonDays) + 1;
    /// <summary>
    /// Position within the current season in days, from 0 up to 5. Negative time counts as 0.
    /// </summary>
    double InSeason => Math.Max(0, Time) % SeasonDays;
    /// <summary>Snedække 0..1: vokser i sæson 3 og smelter i starten af sæson 0.</summary>
    public float Snow
    {
        get
        {
            // Snow rises linearly over the first day of season 3 and then stays at 1.
            if (Season == 3) return (float)Math.Clamp(InSeason, 0, 1); // sneen tager til
            // Requiring Time >= SeasonDays keeps the very first season 0 snow-free. The melt takes
            // 0.7 days, so 0.35 days in gives 0.5.
            if (Season == 0 && Time >= SeasonDays) return (float)Math.Clamp(1 - InSeason / 0.7, 0, 1); // den smelter
            return 0f;
        }
    }
    /// <summary>Frost: fra en halv dag inde i sæson 3 til en halv dag inde i den følgende sæson 0.</summary>
    public bool Frozen => Season == 3 ? InSeason >= 0.5 : Season == 0 && Time >= SeasonDays && InSeason < 0.5;

    public Vector3 SunDir
    {
        get
        {
            // The sun makes one full turn per day. At Time 0 it is rising on the horizon, at 0.25
            // it is highest, and at 0.5 it sets. The fixed 0.35 z tilt means it never stands
            // straight overhead.
            double a = Time % 1.0 * Math.PI * 2.0;
            return Vector3.Normalize(new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0.35f));
        }
    }

    /// <summary>Næste vejr og hvor længe det holder (ud fra sæsonen og tilfældet).</summary>
    public static (Weather next, double hold) NextWeather(Random r, int season)
    {
        // Cumulative thresholds give 47% clear, 20% cloudy, 18% rain and 7% storm, then rarer
        // cases that depend on the season.
        double x = r.NextDouble();
        if (x < 0.47) return (Weather.Clear, 240 + r.NextDouble() * 900);
        if (x < 0.67) return (Weather.Cloudy, 240 + r.NextDouble() * 900);
        if (x < 0.85) return (Weather.Rain, 240 + r.NextDouble() * 700);
        if (x < 0.92) return (Weather.Storm, 180 + r.NextDouble() * 500);
        // In season 3 the heatwave slot becomes a fixed storm.
        if (x < 0.955) return season == 3 ? (Weather.Storm, 240) : (Weather.Heatwave, 90 + r.NextDouble() * 120);
        // Tornadoes occur only in seasons 0 and 1.
        if (x < 0.975) return season > 1 ? (Weather.Storm, 240) : (Weather.Tornado, 150 + r.NextDouble() * 150);
        // The last 2.5% is hail only in season 1.
        return season == 1 ? (Weather.Hail, 600 + r.NextDouble() * 600) : (Weather.Clear, 600);
    }
}
