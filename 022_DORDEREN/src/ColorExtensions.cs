/*
 * Helpers that make random or adjusted packed byte4 colours. GetRandomShade and Darken go through
 * HSL: RgbToHsl, which uses GetHue, then the change, then HslToRgb, whose result always has alpha
 * 1. Transparency and Tint work on the unpacked channels instead, keeping the input's RGB or its
 * alpha. The HSL formulas treat channels as values from 0 to 1.
 */
using Ellatix.Maths;
using Ellatix.Numerics;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DORDEREN;

public static class ColorExtensions
{
    public static byte4 GetRandomShade(this Random randomizer, byte4 color)
    {
        RgbToHsl(color, out var hue, out var saturation, out var lightness);

        // Hue and lightness get separate random factors between 0.35 and 1 while saturation is
        // kept. Scaling the hue shifts it toward 0 on the wheel.
        hue *= randomizer.NextSingle(0.35f, 1f); // dark colors
        lightness *= randomizer.NextSingle(0.35f, 1f);

        float4 result = HslToRgb(hue, saturation, lightness);
        return byte4.Pack(in result);
    }

    public static byte4 RandomColor(this Random randomizer)
    {
        // prefer avg ~.55
        var r = randomizer.NextSingle(0.1f, 1f);
        var g = randomizer.NextSingle(0.1f, 1f);
        var b = randomizer.NextSingle(0.1f, 1f);

        return byte4.Pack(new float4(r, g, b, 1));
    }

    public static byte4 Darken(this byte4 value, float factor = 0.8f)
    {
        RgbToHsl(
            value,
            out var hue,
            out var saturation,
            out var lightness);

        // Both values are clamped to 0.1..1, so even black or gray input comes back with at least
        // 0.1 saturation and lightness. With the default 0.8, lightness 0.5 becomes 0.4.
        saturation = Math.Clamp(saturation * factor, 0.1f, 1f);
        lightness = Math.Clamp(lightness * factor, 0.1f, 1f);

        var result = HslToRgb(hue, saturation, lightness);
        return byte4.Pack(in result);
    }

    public static byte4 Transparency(this byte4 color, float alpha)
    {
        float4 result = float4.Unpack(in color);
        result.A = Math.Clamp(alpha, 0, 1);
        return byte4.Pack(in result);
    }

    public static byte4 Tint(this byte4 color, byte4 towards, float amount)
    {
        float4 fl1 = float4.Unpack(in color);
        float4 fl2 = float4.Unpack(in towards);
        // Amount is passed through unclamped; only RGB is interpolated, and the source alpha is
        // kept.
        float4 value = new float4(MathEx.Lerp(fl1.R, fl2.R, amount), MathEx.Lerp(fl1.G, fl2.G, amount), MathEx.Lerp(fl1.B, fl2.B, amount), fl1.A);
        return byte4.Pack(in value);
    }

    private static void RgbToHsl(this byte4 color, out float hue, out float saturation, out float lightness)
    {
        float4 converted = float4.Unpack(in color);
        float r = converted.R;
        float g = converted.G;
        float b = converted.B;
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));

        hue = GetHue(r, g, b, max, min);
        // Example: pure red (1,0,0) gives max 1, min 0, lightness 0.5, saturation 1 and hue 0.
        lightness = (max + min) / 2f;

        if (max.Equals(min))
        {
            saturation = 0;
        }
        else
        {
            saturation = lightness <= 0.5 ?
                (max - min) / (max + min) :
                (max - min) / (2.0f - max - min);
        }
    }

    private static float GetHue(float r, float g, float b, float max, float min)
    {
        float result;

        if (max.Equals(min))
        {
            result = 0;
        }
        else
        {
            float num = max - min;
            if (max.Equals(r))
            {
                // Each branch gives the hue in sixths of the wheel. Adding 6 when g < b keeps the
                // red sector non-negative, and dividing by 6 maps the result into 0..1; pure
                // green, for example, gives 2/6.
                result = (g - b) / num + (g < b ? 6 : 0);
            }
            else if (max.Equals(g))
            {
                result = (b - r) / num + 2;
            }
            else
            {
                result = (r - g) / num + 4;
            }

            result /= 6f;
        }

        return result;
    }

    private static float4 HslToRgb(float hue, float saturation, float lightness)
    {
        float r, g, b;

        if (saturation == 0)
        {
            r = g = b = lightness;
        }
        else
        {
            // q and p are the highest and lowest channel values. For hue 0, saturation 1 and
            // lightness 0.5, q is 1 and p is 0, which gives back (1,0,0).
            float q = lightness < 0.5 ?
                lightness * (1.0f + saturation) :
                lightness + saturation - (lightness * saturation);

            float p = (2.0f * lightness) - q;
            r = HueToRgb(p, q, hue + (1.0f / 3f));
            g = HueToRgb(p, q, hue);
            b = HueToRgb(p, q, hue - (1.0f / 3f));
        }

        return new float4(r, g, b, 1);

    }

    private static float HueToRgb(float p, float q, float t)
    {
        // Red and blue sample a third of the wheel away from the hue, so t is wrapped back into
        // 0..1 first. For example, blue's -1/3 for red becomes 2/3, which falls through to p.
        if (t < 0f)
        {
            t += 1;
        }
        if (t > 1f)
        {
            t -= 1;
        }

        if (t < 1f / 6f)
        {
            return p + ((q - p) * 6 * t);
        }

        if (t < 0.5f)
        {
            return q;
        }

        if (t < 2f / 3f)
        {
            return p + (q - p) * (2f / 3f - t) * 6f;
        }

        return p;
    }
}
