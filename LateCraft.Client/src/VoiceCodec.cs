namespace LateCraft.Client;

/// <summary>
/// Voice frames: 480 samples (40 ms at 12 kHz) as 4-bit IMA ADPCM. A frame is the start
/// predictor (short), the step index (byte) and 240 bytes of nibbles, low nibble first: 243 bytes.
/// </summary>
public static class VoiceCodec
{
    public const int Samples = 480, FrameBytes = 3 + Samples / 2;

    static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
    static readonly int[] StepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428,
        4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350,
        22385, 24623, 27086, 29794, 32767,
    };

    public static byte[] Encode(short[] pcm)
    {
        var o = new byte[FrameBytes];
        int pred = pcm.Length > 0 ? pcm[0] : 0, index = 0;
        o[0] = (byte)pred; o[1] = (byte)(pred >> 8); o[2] = (byte)index;
        for (int i = 0; i < Samples; i++)
        {
            int nib = Nibble(i < pcm.Length ? pcm[i] : 0, ref pred, ref index);
            o[3 + i / 2] |= (byte)(i % 2 == 0 ? nib : nib << 4);
        }
        return o;
    }

    /// <summary>Always gives <paramref name="samples"/> samples; a short or malformed frame gives silence where data is missing.</summary>
    public static short[] Decode(byte[] data, int samples)
    {
        var pcm = new short[Math.Max(0, samples)];
        if (data == null || data.Length < 3) return pcm;
        int pred = (short)(data[0] | data[1] << 8), index = Math.Min((int)data[2], 88);
        for (int i = 0; i < pcm.Length && 3 + i / 2 < data.Length; i++)
        {
            int nib = i % 2 == 0 ? data[3 + i / 2] & 15 : data[3 + i / 2] >> 4;
            pcm[i] = (short)Step(nib, ref pred, ref index);
        }
        return pcm;
    }

    /// <summary>Picks the nibble that best follows the sample, and moves the state as the decoder will.</summary>
    static int Nibble(int sample, ref int pred, ref int index)
    {
        int step = StepTable[index], diff = sample - pred, nib = 0;
        if (diff < 0) { nib = 8; diff = -diff; }
        if (diff >= step) { nib |= 4; diff -= step; }
        if (diff >= step >> 1) { nib |= 2; diff -= step >> 1; }
        if (diff >= step >> 2) nib |= 1;
        Step(nib, ref pred, ref index);
        return nib;
    }

    static int Step(int nib, ref int pred, ref int index)
    {
        int step = StepTable[index], diff = step >> 3;
        if ((nib & 4) != 0) diff += step;
        if ((nib & 2) != 0) diff += step >> 1;
        if ((nib & 1) != 0) diff += step >> 2;
        pred = Math.Clamp((nib & 8) != 0 ? pred - diff : pred + diff, short.MinValue, short.MaxValue);
        index = Math.Clamp(index + IndexTable[nib], 0, 88);
        return pred;
    }
}
