/*
 * Builds a seeded permutation table and evaluates classic 3D Perlin gradient noise from it; the 2D
 * form samples the slice y = 0.5. Fbm and Ridged add several octaves of that noise at rising
 * frequency and divide by the summed amplitudes. Hash is a separate static per-block hash that
 * does not touch the table.
 */
namespace LateCraft.Core;

/// <summary>Perlin-noise med deterministisk frø. Ingen afhængigheder.</summary>
public sealed class Noise
{
    /// <summary>
    /// The second half repeats the first, so lookups like _p[A + 1] reach at most index 511 without
    /// wrapping: _p[X] + Y is at most 510.
    /// </summary>
    private readonly int[] _p = new int[512];

    public Noise(long seed)
    {
        var perm = new int[256];
        for (int i = 0; i < 256; i++) perm[i] = i;
        // The seed is mixed into a 64-bit state that the xorshift steps below advance once per
        // swap.
        var s = (ulong)(seed ^ unchecked((long)0x9E3779B97F4A7C15));
        for (int i = 255; i > 0; i--)
        {
            s ^= s << 13; s ^= s >> 7; s ^= s << 17;
            // Fisher–Yates: j falls in 0..i, so each position swaps with itself or an earlier one.
            int j = (int)(s % (ulong)(i + 1));
            (perm[i], perm[j]) = (perm[j], perm[i]);
        }
        for (int i = 0; i < 512; i++) _p[i] = perm[i & 255];
    }

    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static double Lerp(double t, double a, double b) => a + t * (b - a);

    private static double Grad(int h, double x, double y, double z)
    {
        int h1 = h & 15;
        double u = h1 < 8 ? x : y, v = h1 < 4 ? y : (h1 == 12 || h1 == 14) ? x : z;
        return ((h1 & 1) == 0 ? u : -u) + ((h1 & 2) == 0 ? v : -v);
    }

    public double At(double x, double y, double z)
    {
        // Masking to 255 makes the lattice, and so the noise, repeat every 256 units on each axis.
        int X = (int)Math.Floor(x) & 255, Y = (int)Math.Floor(y) & 255, Z = (int)Math.Floor(z) & 255;
        x -= Math.Floor(x); y -= Math.Floor(y); z -= Math.Floor(z);
        double u = Fade(x), v = Fade(y), w = Fade(z);
        int A = _p[X] + Y, AA = _p[A] + Z, AB = _p[A + 1] + Z;
        int B = _p[X + 1] + Y, BA = _p[B] + Z, BB = _p[B + 1] + Z;
        return Lerp(w, Lerp(v, Lerp(u, Grad(_p[AA], x, y, z), Grad(_p[BA], x - 1, y, z)),
                               Lerp(u, Grad(_p[AB], x, y - 1, z), Grad(_p[BB], x - 1, y - 1, z))),
                   Lerp(v, Lerp(u, Grad(_p[AA + 1], x, y, z - 1), Grad(_p[BA + 1], x - 1, y, z - 1)),
                           Lerp(u, Grad(_p[AB + 1], x, y - 1, z - 1), Grad(_p[BB + 1], x - 1, y - 1, z - 1))));
    }

    public double At(double x, double z) => At(x, 0.5, z);

    /// <summary>Fraktal Brownian Motion – giver naturlig tekstur.</summary>
    public double Fbm(double x, double z, int octaves, double lacunarity = 2.0, double gain = 0.5)
    {
        double sum = 0, amp = 1, norm = 0;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave is shifted in z so octaves do not line up at the origin; with gain 0.5
            // and 3 octaves the amplitudes are 1, 0.5, 0.25 and norm is 1.75.
            sum += At(x, z + i * 31.7) * amp;
            norm += amp;
            amp *= gain;
            x *= lacunarity; z *= lacunarity;
        }
        return sum / norm;
    }

    /// <summary>Kantet/rynget noise til bjerge.</summary>
    public double Ridged(double x, double z, int octaves)
    {
        double sum = 0, amp = 1, norm = 0;
        for (int i = 0; i < octaves; i++)
        {
            // 1 - |n| peaks where the noise crosses zero; squaring sharpens those peaks into
            // ridges.
            double n = 1 - Math.Abs(At(x, z + i * 17.3));
            sum += n * n * amp;
            norm += amp;
            amp *= 0.5;
            x *= 2; z *= 2;
        }
        return sum / norm;
    }

    /// <summary>Deterministisk hash per blok, 0..1.</summary>
    public static double Hash(long seed, int x, int y, int z, int salt)
    {
        unchecked
        {
            long h = seed * unchecked((long)0x9E3779B97F4A7C15) ^ (uint)x * -4658895280553007687L
                   ^ (uint)y * -7723592293110705685L ^ (uint)z * 2685821657736338717L
                   ^ (uint)salt * -2960836687051489901L;
            h = (h ^ (h >>> 31)) * 9202493588570546565L;
            h = (h ^ (h >>> 27)) * -9089707755183418291L;
            h ^= h >>> 33;
            // The top 53 bits times 2^-53 give a double in [0, 1).
            return ((ulong)h >> 11) * (1.0 / (1UL << 53));
        }
    }
}
