/*
 * Packs short upper-case labels into 6-bit character codes for rendering: Pack2 fits 10 characters
 * into two words, and Pack4 fits 16 into four. Digits map to 0-9 and letters to 10-35, while
 * unsupported characters and empty slots map to 63.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public static class GaugeLabel
{
    private const int PACK_MAX_2 = 10;
    private const int PACK_MAX_4 = 16;

    public static uint2 Pack2(string inLabel)
    {
        // Longer labels are cut, and shorter ones are padded with '~', which maps to 63 like
        // lower-case letters.
        var label = inLabel.Length >= PACK_MAX_2 ? inLabel.Substring(0, PACK_MAX_2) : inLabel;
        if (label.Length < PACK_MAX_2)
            label = label.PadRight(PACK_MAX_2, '~');

        uint packed0 = 0, packed1 = 0;
        for (var i = 0; i < label.Length; i++)
        {
            var c = label[i];
            var idx = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'A' and <= 'Z' => c - 'A' + 10,
                '+' => 40,
                _ => 63
            };

            // Five codes per word use bits 0-29: indexes 0-4 go to the first word and 5-9 to the
            // second. For example, 'A' at index 1 puts 10 in bits 6-11.
            if (i < 5)
                packed0 |= ((uint)idx & 0x3Fu) << (i * 6);
            else
                packed1 |= ((uint)idx & 0x3Fu) << ((i - 5) * 6);
        }


        return new uint2(packed0, packed1);
    }

    public static uint4 Pack4(string inLabel) => Pack4(inLabel.AsSpan());

    public static uint4 Pack4(ReadOnlySpan<char> inLabel)
    {
        var len = Math.Min(inLabel.Length, PACK_MAX_4);

        uint packed0 = 0, packed1 = 0, packed2 = 0, packed3 = 0;
        for (var i = 0; i < PACK_MAX_4; i++)
        {
            // Four codes per word leave bits 24-31 zero for callers' own data. Index 5, for
            // example, lands in word 1 at bits 6-11. Unlike Pack2, this also maps '-', '.',
            // slashes, space and underscore.
            var idx = i < len
                ? inLabel[i] switch
                  {
                      >= '0' and <= '9' => inLabel[i] - '0',
                      >= 'A' and <= 'Z' => inLabel[i] - 'A' + 10,
                      '+' => 40,
                      '-' => 36,
                      '.' => 37,
                      '/' or '\\' => 38,
                      ' ' or '_' => 39,
                      _ => 63
                  }
                : 63;

            var word = i / 4;
            var shift = (i % 4) * 6;
            var bits = ((uint)idx & 0x3Fu) << shift;

            switch (word)
            {
                case 0: packed0 |= bits; break;
                case 1: packed1 |= bits; break;
                case 2: packed2 |= bits; break;
                case 3: packed3 |= bits; break;
            }
        }

        return new uint4(packed0, packed1, packed2, packed3);
    }
}
