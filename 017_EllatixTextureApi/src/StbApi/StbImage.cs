using Ellatix.Pointers;

namespace Ellatix.StbApi;

/// <summary>
/// An image stb loaded with 8-bit channels. Channels is the count in Data (the forced count when
/// one was asked for). Dispose frees the pixels.
/// </summary>
public readonly unsafe struct StbImage8(byte* data, int width, int height, int channels) : INullable, IDisposable
{
    public byte* Data { get; } = data;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Channels { get; } = channels;

    public bool IsNull() => Data == null;

    public bool IsNotNull() => Data != null;

    public void Dispose() => Stb.PInvoke.stbi_image_free(Data);
}

/// <summary>
/// An image stb loaded with 16-bit channels.
/// </summary>
public readonly unsafe struct StbImage16(ushort* data, int width, int height, int channels) : INullable, IDisposable
{
    public ushort* Data { get; } = data;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Channels { get; } = channels;

    public bool IsNull() => Data == null;

    public bool IsNotNull() => Data != null;

    public void Dispose() => Stb.PInvoke.stbi_image_free(Data);
}

/// <summary>
/// An image stb loaded with 32-bit float channels.
/// </summary>
public readonly unsafe struct StbImageF(float* data, int width, int height, int channels) : INullable, IDisposable
{
    public float* Data { get; } = data;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Channels { get; } = channels;

    public bool IsNull() => Data == null;

    public bool IsNotNull() => Data != null;

    public void Dispose() => Stb.PInvoke.stbi_image_free(Data);
}
