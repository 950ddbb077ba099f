/*
 * Value types and TOML-bound classes used by the settings. TomlColor stores a color as integer
 * channels from 0 to 255 and compares by R, G and B. The refresh-rate, ushort, texture-size,
 * texture-scale and resolution structs each build a key and a display name up front for combo
 * boxes. They compare only by their numeric fields, so two values with different names but equal
 * numbers are equal. ConsoleSettings also provides HasChanged, an in-order comparison of two
 * string lists.
 */
using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.Numerics;
using Tomlet.Attributes;

namespace DORDEREN;

public class TomlColor : IEquatable<TomlColor>
{
    public bool Equals(TomlColor? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;

        // Alpha is not stored, so equality covers only the three color channels.
        return R == other.R && G == other.G && B == other.B;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requiring the exact runtime type means an instance of a subclass never equals a plain
        // TomlColor.
        return obj.GetType() == GetType() && Equals((TomlColor)obj);
    }

    public override int GetHashCode() => 
        HashCode.Combine(R, G, B);

    /// <summary>
    /// This calls the static object.Equals, which treats two nulls as equal and one null as unequal
    /// before reaching the override.
    /// </summary>
    public static bool operator ==(TomlColor? left, TomlColor? right) => Equals(left, right);
    public static bool operator !=(TomlColor? left, TomlColor? right) => !Equals(left, right);

    public TomlColor() { }

    public TomlColor(byte4 color)
    {
        R = color.R;
        G = color.G;
        B = color.B;
    }

    public TomlColor(float r, float g, float b)
    {
        // Channels are truncated, not rounded or clamped: 0.5 gives 127, 1.0 gives 255 and 1.2
        // gives 306.
        R = (int)(r * 255);
        G = (int)(g * 255);
        B = (int)(b * 255);
    }

    /// <summary>
    /// Alpha is always 1; a channel of 255 maps back to 1.0 and 127 to about 0.498.
    /// </summary>
    public float4 ToFloat4() => new(R / 255f, G / 255f, B / 255f, 1);

    [TomlField("r")]
    public int R = 255;

    [TomlField("g")]
    public int G = 255;

    [TomlField("b")]
    public int B = 255;
}

public readonly struct ScreenRefreshRate : IComboable, IComparable<ScreenRefreshRate>, IEquatable<ScreenRefreshRate>
{
    public readonly int Value;

    private readonly string _key;
    private readonly string _name;

    public ScreenRefreshRate(int value)
    {
        Value = value;
        // The key is the bare number and the name adds the unit, so 144 gives key "144" and name
        // "144 Hz". A default-constructed value has null key and name.
        _key = $"{value}";
        _name = $"{value} Hz";
    }

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;

    public int CompareTo(ScreenRefreshRate other) => Value.CompareTo(other.Value);

    public bool Equals(ScreenRefreshRate other) => Value == other.Value;

    public override bool Equals(object? obj) =>
        obj is ScreenRefreshRate other && Equals(other);

    /// <summary>
    /// The hash is the rate itself, which matches Equals comparing only Value.
    /// </summary>
    public override int GetHashCode() => Value;

    public static bool operator !=(
        ScreenRefreshRate left,
        ScreenRefreshRate right) =>
        !(left == right);

    public static bool operator ==(
        ScreenRefreshRate left,
        ScreenRefreshRate right) =>
        left.Equals(right);
}

public readonly struct UShortString(ushort value) : IComparable<UShortString>, IEquatable<UShortString>, IUShort, IComboable
{
    public readonly ushort Value = value;

    private readonly string _name = $"{value}";

    /// <summary>
    /// This constructor replaces the numeric text with the given name. GetKey also returns _name,
    /// so the key changes too, while equality still uses only Value.
    /// </summary>
    public UShortString(string name, ushort value) : this(value)
    {
        Value = value;
        _name = name;
    }

    public ushort GetValue() => Value;
    public string GetKey() => _name;
    public string GetName() => _name;
    public bool IsEnabled => true;

    public int CompareTo(UShortString other) => Value.CompareTo(other.Value);

    public bool Equals(UShortString other) => Value == other.Value;

    public override bool Equals(object? obj) =>
        obj is UShortString other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public static bool operator !=(
        UShortString left,
        UShortString right) =>
        !(left == right);

    public static bool operator ==(
        UShortString left,
        UShortString right) =>
        left.Equals(right);

    /// <summary>
    /// Lets a UShortString be passed wherever a ushort is expected.
    /// </summary>
    public static implicit operator ushort(UShortString value) => value.Value;
}

public readonly struct TextureSize : IComparable<TextureSize>, IEquatable<TextureSize>, IUShort, IComboable
{
    public const ushort _192 = 192;
    public const ushort _256 = 256;
    public const ushort _512 = 512;
    public const ushort _2K = 2048;
    public const ushort _4K = 4096;
    public const ushort _8K = 8192;
    public const ushort _16K = 16384;
    /// <summary>
    /// A width or height of 0 is shown as "Unlimited" by GetFriendlyName.
    /// </summary>
    public const ushort UNBOUND = 0;
    public const ushort MAX = ushort.MaxValue;

    public readonly int Width;
    public readonly int Height;
    public readonly ByteSize Bytes;

    private readonly string _key;
    private readonly string _name;

    public TextureSize(int width, int height, int bitsPerPixel = 32, int arrayLayers = 1)
    {
        Width = width;
        Height = height;
        // The product is computed in long: 16384 × 16384 × 4 bytes × 4 layers is 4,294,967,296,
        // which is beyond int range. bitsPerPixel / 8 is integer division, so 12 bits counts as 1
        // byte per pixel.
        Bytes = new ByteSize((nuint)((long)width * (long)height * (bitsPerPixel / 8) * arrayLayers));
        _key = $"{width}x{height}";
        _name = $"{width} x {height}";
    }

    public TextureSize(int width, int bitsPerPixel = 32, int arrayLayers = 1) : this(width, width, bitsPerPixel, arrayLayers)
    {
        // Square sizes replace the "W x H" name with the friendly name, while the key stays "WxH".
        // For example, 2048 gives key "2048x2048".
        _name = GetFriendlyName();
    }

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;

    public int CompareTo(TextureSize other)
    {
        // Orders by width first and then height, so 2048x1024 sorts before 2048x2048.
        var c = Width.CompareTo(other.Width);
        if (c != 0) return c;
        return Height.CompareTo(other.Height);
    }

    public bool Equals(TextureSize other) =>
        Width == other.Width &&
        Height == other.Height;

    public override bool Equals(object? obj) =>
        obj is TextureSize other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Width, Height);

    public static bool operator !=(
        TextureSize left,
        TextureSize right) =>
        !(left == right);

    public static bool operator ==(
        TextureSize left,
        TextureSize right) =>
        left.Equals(right);
    public string Id => _key;
    public uint Hash => (uint)HashCode.Combine(Width, Height);
    /// <summary>
    /// Only the width is returned, cast to ushort, and the height is ignored.
    /// </summary>
    public ushort GetValue() => (ushort)Width;

    public string GetFriendlyName()
    {
        if (Width == 0 || Height == 0) return "Unlimited";

        // Sizes from 1024 up are shown in whole K by integer division: 1536 gives "1K", 2048 gives
        // "2K" and 512 stays "512".
        var xStr = Width >= 1024 ? $"{Width / 1024}K" : $"{Width}";
        var yStr = Height >= 1024 ? $"{Height / 1024}K" : $"{Height}";

        var byteStr = ByteReference.AllocateNearestString(Bytes, 128);

        // Square sizes show one dimension, as in "4K (…)", and other sizes show both.
        return Width == Height ? $"{xStr} ({byteStr})" : $"{xStr} x {yStr} ({byteStr})";
    }
}

public readonly struct TextureScale : IComparable<TextureScale>, IEquatable<TextureScale>, IUShort, IComboable
{
    public const ushort UNBOUND = 0;
    public const ushort X2 = 2;
    public const ushort X4 = 4;
    public const ushort X6 = 6;
    public const ushort X9 = 9;
    public const ushort MAX = ushort.MaxValue;

    public readonly int Scale;

    private readonly string _key;
    private readonly string _name = null;

    public TextureScale(int scale)
    {
        Scale = scale;
        _key = $"x{scale}";
        // Scale must be assigned before GetFriendlyName runs, since the name is built from it.
        // Scale 4 gives key and name "x4", and scale 0 gives the name "Unlimited".
        _name = GetFriendlyName();
    }

    public TextureScale(string name, int value)
    {
        Scale = value;
        _key = $"x{value}";
        // The key still follows the "x{value}" pattern; only the displayed name is custom.
        _name = name;
    }

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;

    public int CompareTo(TextureScale other) =>
        Scale.CompareTo(other.Scale);

    public bool Equals(TextureScale other) =>
        Scale == other.Scale;

    public override bool Equals(object? obj) =>
        obj is TextureScale other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Scale);

    public static bool operator !=(
        TextureScale left,
        TextureScale right) =>
        !(left == right);

    public static bool operator ==(
        TextureScale left,
        TextureScale right) =>
        left.Equals(right);
    public string Id => _key;
    public uint Hash => (uint)HashCode.Combine(Scale);
    /// <summary>
    /// The scale is cast to ushort, which fits the constants declared above.
    /// </summary>
    public ushort GetValue() => (ushort)Scale;

    public string GetFriendlyName() =>
        Scale == 0 ?
        "Unlimited" :
        $"x{Scale}";
}

public readonly struct ScreenResolution : IComboable, IComparable<ScreenResolution>, IEquatable<ScreenResolution>
{
    public readonly int Width;
    public readonly int Height;

    private readonly string _key;
    private readonly string _name;

    public ScreenResolution(int width, int height)
    {
        Width = width;
        Height = height;
        _key = $"{width}x{height}";
        _name = $"{width} x {height}";
    }

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;

    public int CompareTo(ScreenResolution other)
    {
        // Orders by width first, so 1920x1080 sorts after 1680x1050 and before 1920x1200.
        var c = Width.CompareTo(other.Width);
        if (c != 0) return c;
        return Height.CompareTo(other.Height);
    }

    public bool Equals(ScreenResolution other) => Width == other.Width && Height == other.Height;

    public override bool Equals(object? obj) =>
        obj is ScreenResolution other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Width, Height);

    public static bool operator !=(
        ScreenResolution left,
        ScreenResolution right) =>
        !(left == right);

    public static bool operator ==(
        ScreenResolution left,
        ScreenResolution right) =>
        left.Equals(right);
}

/// <summary>
/// Pairs a display name with a ushort value under the TOML keys "name" and "value".
/// </summary>
[TomlDoNotInlineObject]
public class TomlStringValue
{
    [TomlDoNotInlineObject]
    [TomlField("name")]
    public string Name = string.Empty;

    [TomlDoNotInlineObject]
    [TomlField("value")]
    public ushort Value = 0;
}

[TomlDoNotInlineObject]
public class ConsoleSettings
{
    /// <summary>
    /// Both lists start empty, so a settings file without these keys still yields non-null lists.
    /// </summary>
    [TomlDoNotInlineObject]
    [TomlField("onBoot")]
    public List<string> OnBoot = [];

    [TomlDoNotInlineObject]
    [TomlField("onLoad")]
    public List<string> OnLoad = [];

    /// <summary>
    /// Both lists must be non-null because Count is read from each. Entries are compared in order
    /// with ordinal equality, so the same strings in a different order count as changed.
    /// </summary>
    public static bool HasChanged(List<string> consoleOnLoad, List<string> onLoad)
    {
        // Checking Count first also keeps onLoad[i] inside its range in the loop below.
        if (consoleOnLoad.Count != onLoad.Count) return true;
        for (var i = 0; i < consoleOnLoad.Count; i++)
        {
            var first = consoleOnLoad[i];
            if (!string.Equals(first, onLoad[i], StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
