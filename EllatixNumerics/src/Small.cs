namespace Ellatix.Numerics;

/// <summary>Four ints in a row (x, y, z, w, 16 bytes).</summary>
public struct int4
{
    public int X;
    public int Y;
    public int Z;
    public int W;

    public int4(int x, int y, int z, int w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public int R { readonly get => X; set => X = value; }
    public int G { readonly get => Y; set => Y = value; }
    public int B { readonly get => Z; set => Z = value; }
    public int A { readonly get => W; set => W = value; }
}

/// <summary>Two uints in a row (x, y, 8 bytes).</summary>
public struct uint2
{
    public uint X;
    public uint Y;

    public uint2(uint x, uint y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>Four uints in a row (x, y, z, w, 16 bytes).</summary>
public struct uint4
{
    public uint X;
    public uint Y;
    public uint Z;
    public uint W;

    public uint4(uint x, uint y, uint z, uint w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static uint4 Zero => default;
}

/// <summary>Two shorts in a row (x, y, 4 bytes).</summary>
public struct short2
{
    public short X;
    public short Y;
}

/// <summary>Three bytes in a row (x, y, z, 3 bytes); as a colour red, green, blue.</summary>
public struct byte3
{
    public byte X;
    public byte Y;
    public byte Z;

    public byte3(byte x, byte y, byte z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>A colour written 0xRRGGBB.</summary>
    public static byte3 HexColor(uint rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>Reads the colour as normalized floats (0..255 to 0..1).</summary>
    public readonly float3 Unpack() => new float3(X, Y, Z) / 255f;
}

/// <summary>Two floats Min and Max corners of a rectangle (16 bytes).</summary>
public struct floatRect
{
    public float2 Min;
    public float2 Max;
}

/// <summary>Two sbytes in a row (x, y, 2 bytes): a vertex attribute format.</summary>
public struct sbyte2 { public sbyte X, Y; }

/// <summary>Three sbytes in a row (x, y, z, 3 bytes): a vertex attribute format.</summary>
public struct sbyte3 { public sbyte X, Y, Z; }

/// <summary>Four sbytes in a row (x, y, z, w, 4 bytes): a vertex attribute format.</summary>
public struct sbyte4 { public sbyte X, Y, Z, W; }

/// <summary>Two bytes in a row (x, y, 2 bytes): a vertex attribute format.</summary>
public struct byte2 { public byte X, Y; }

/// <summary>Three shorts in a row (x, y, z, 6 bytes): a vertex attribute format.</summary>
public struct short3 { public short X, Y, Z; }

/// <summary>Four shorts in a row (x, y, z, w, 8 bytes): a vertex attribute format.</summary>
public struct short4 { public short X, Y, Z, W; }

/// <summary>Two ushorts in a row (x, y, 4 bytes): a vertex attribute format.</summary>
public struct ushort2 { public ushort X, Y; }

/// <summary>Three ushorts in a row (x, y, z, 6 bytes): a vertex attribute format.</summary>
public struct ushort3 { public ushort X, Y, Z; }

/// <summary>Four ushorts in a row (x, y, z, w, 8 bytes): a vertex attribute format.</summary>
public struct ushort4 { public ushort X, Y, Z, W; }

/// <summary>Three uints in a row (x, y, z, 12 bytes): a vertex attribute format.</summary>
public struct uint3 { public uint X, Y, Z; }
