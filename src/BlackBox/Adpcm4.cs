/*
 * 4-bit IMA ADPCM for a tape's sound: each sample is stored as the 4-bit step from a prediction,
 * two samples a byte (the first in the low nibble), so 16 kHz of mono sound takes 8000 bytes a
 * second instead of 64000 as floats. The encoder tracks the decoder's own prediction, so rounding
 * errors never pile up. Both sides start from a prediction of 0 and step index 0.
 */
namespace BlackBox;

internal static class Adpcm4
{
    /// <summary>The standard IMA step sizes, from 7 up to 32767.</summary>
    private static readonly int[] Steps =
    [
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724,
        796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026,
        4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500,
        20350, 22385, 24623, 27086, 29794, 32767,
    ];

    /// <summary>How far the step index moves after each code: small codes shrink the step, large ones grow it.</summary>
    private static readonly int[] IndexShift = [-1, -1, -1, -1, 2, 4, 6, 8];

    /// <summary>Samples from -1 to 1 into (n + 1) / 2 bytes; 5 samples give 3 bytes.</summary>
    public static byte[] Encode(float[] samples)
    {
        var output = new byte[(samples.Length + 1) / 2];
        int predicted = 0, index = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            int target = (int)(System.Math.Max(-1f, System.Math.Min(1f, samples[i])) * 32767f);
            int step = Steps[index];
            int diff = target - predicted;
            int code = 0;
            if (diff < 0) { code = 8; diff = -diff; }
            // Three bits of magnitude: step, step / 2 and step / 4, greedily.
            if (diff >= step) { code |= 4; diff -= step; }
            if (diff >= step / 2) { code |= 2; diff -= step / 2; }
            if (diff >= step / 4) { code |= 1; }
            Apply(code, ref predicted, ref index);
            if ((i & 1) == 0) output[i / 2] = (byte)code;
            else output[i / 2] |= (byte)(code << 4);
        }
        return output;
    }

    /// <summary>The first count samples back as floats from -1 to 1; bytes that run out give silence.</summary>
    public static float[] Decode(byte[] data, int count)
    {
        var output = new float[count];
        int predicted = 0, index = 0;
        for (int i = 0; i < count && i / 2 < data.Length; i++)
        {
            int code = (i & 1) == 0 ? data[i / 2] & 15 : data[i / 2] >> 4;
            Apply(code, ref predicted, ref index);
            output[i] = predicted / 32768f;
        }
        return output;
    }

    /// <summary>
    /// The decoder's step, which the encoder repeats: the change is (magnitude + 0.5) steps / 4, so
    /// code 5 on step 16 adds 16 + 4 + 2 = 22.
    /// </summary>
    private static void Apply(int code, ref int predicted, ref int index)
    {
        int step = Steps[index];
        int delta = step >> 3;
        if ((code & 4) != 0) delta += step;
        if ((code & 2) != 0) delta += step >> 1;
        if ((code & 1) != 0) delta += step >> 2;
        predicted += (code & 8) != 0 ? -delta : delta;
        if (predicted > 32767) predicted = 32767;
        if (predicted < -32768) predicted = -32768;
        index += IndexShift[code & 7];
        if (index < 0) index = 0;
        if (index > Steps.Length - 1) index = Steps.Length - 1;
    }
}
