/*
 * Round-trips textures through the stb, gli and KTX writers and reads them back with
 * TextureLoader, checking extent, format, level count, row pitch and the exact bytes of chosen
 * levels. Each test writes into a temporary directory made for its own test instance and deleted
 * in Dispose. Every texture the loader returns is released through TextureLoader.Unload after its
 * checks. Because MipChain numbers its bytes, a wrong offset or a swapped level shows up as a
 * value mismatch. Later tests cover GenericTexture copies and defaults, a hand-built KTX1 file
 * with padded rows, and the errors each loader raises for input that is not a texture.
 */
using Ellatix.TextureApi;
using Ellatix.TextureApi.Gli;
using Ellatix.TextureApi.Ktx;
using Ellatix.TextureApi.Stb;
using Xunit;

namespace Tests.Textures;

public sealed class TextureLoaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh directory;
    /// Dispose removes it recursively together with the files written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("textures").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// An RGBA8 chain of 8x4 and 4x2 texels, each byte numbered so misplaced data shows.
    /// </summary>
    private static byte[] MipChain() => Enumerable.Range(0, 8 * 4 * 4 + 4 * 2 * 4).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Describes a single-layer, single-face, non-cubemap texture, so the only variables across
    /// tests are the bytes, format, extent and level count.
    /// </summary>
    private static TextureDescriptor Descriptor(byte[] data, TextureFormat format, TexelCount3 extent, int levels) => new()
    {
        Data = data,
        Format = format,
        Extent = extent,
        LayerCount = 1,
        MipmapCount = levels,
        FaceCount = 1,
        IsCubemap = false,
    };

    [Fact]
    public void PngWrittenByStbLoadsBackWithItsSizeFormatAndPixels()
    {
        // Only level 0 goes to PNG: 8 x 4 texels x 4 bytes = 128 bytes, which are the values 0 to
        // 127.
        var pixels = MipChain()[..(8 * 4 * 4)];
        var path = PathOf("image.png");
        Ellatix.TextureApi.Stb.Writer.SaveToFile(Descriptor(pixels, TextureFormat.R8G8B8A8_UNorm, new(8, 4, 1), 1), path);

        var texture = TextureLoader.LoadFromFile(path);
        try
        {
            Assert.IsType<StbTexture8>(texture);
            Assert.Equal(new TexelCount3(8, 4, 1), texture.Extent);
            Assert.Equal(TextureFormat.R8G8B8A8_UNorm, texture.Format);
            // The row pitch is 8 texels x 4 bytes = 32, with no padding.
            Assert.Equal(32, (int)texture.RowPitch(0));
            Assert.Equal(pixels, texture.Data.ToArray());
        }
        finally
        {
            TextureLoader.Unload(texture);
        }

        // Forcing one channel keeps stb's conversion and reports the forced count.
        var grey = TextureLoader.LoadFromMemory(File.ReadAllBytes(path), TextureLoader.FormatType.Png,
            new Ellatix.TextureApi.Stb.Loader.LoadSettings { ForceChannels = 1 });
        Assert.Equal(TextureFormat.R8_UNorm, grey.Format);
        // One forced channel leaves one byte per texel: 8 x 4 = 32 bytes.
        Assert.Equal(8 * 4, grey.Data.Length);
        TextureLoader.Unload(grey);
    }

    [Fact]
    public void DdsWrittenThroughGliLoadsBackEveryMipLevel()
    {
        var data = MipChain();
        var path = PathOf("mips.dds");
        Ellatix.TextureApi.Gli.Writer.SaveToFile(Descriptor(data, TextureFormat.R8G8B8A8_UNorm, new(8, 4, 1), 2), path);

        // The same file is loaded both by path and from memory with an explicit format, and each
        // result must pass the same checks.
        foreach (var texture in new[] { TextureLoader.LoadFromFile(path), TextureLoader.LoadFromMemory(File.ReadAllBytes(path), TextureLoader.FormatType.Dds) })
        {
            Assert.IsType<GliTexture>(texture);
            Assert.Equal(new TexelCount3(8, 4, 1), texture.Extent);
            Assert.Equal(TextureFormat.R8G8B8A8_UNorm, texture.Format);
            Assert.Equal(2, texture.LevelCount);
            // The depth is 1, so the texture counts as two-dimensional.
            Assert.Equal(2, texture.DimensionCount);
            // Level 1 is 4 texels wide x 4 bytes = 16.
            Assert.Equal(16, (int)texture.RowPitch(1));
            // Level 0 fills the first 128 bytes, so data[128..] is exactly the 32 bytes of the 4x2
            // level 1.
            Assert.Equal(data[128..], texture.ImageData(1, 0, 0).ToArray());
            TextureLoader.Unload(texture);
        }
    }

    [Fact]
    public void BlockCompressedDdsSizesItsLevelsInWholeBlocks()
    {
        // BC1 keeps 8 bytes per 4x4 block: 8x8 is 4 blocks, 4x4 one, 2x2 still one whole block.
        var data = Enumerable.Range(0, 32 + 8 + 8).Select(i => (byte)i).ToArray();
        var path = PathOf("bc1.dds");
        Ellatix.TextureApi.Gli.Writer.SaveToFile(Descriptor(data, TextureFormat.BC1Rgba_UNorm_Block, new(8, 8, 1), 3), path);

        var texture = TextureLoader.LoadFromFile(path);
        Assert.Equal(TextureFormat.BC1Rgba_UNorm_Block, texture.Format);
        // Three levels of 4 + 1 + 1 blocks x 8 bytes = 48 bytes in total.
        Assert.Equal(48, texture.Data.Length);
        // Level 0 is 8 texels wide, which is 2 blocks x 8 bytes = 16 per row of blocks.
        Assert.Equal(16, (int)texture.RowPitch(0));
        // Level 2 starts after 32 + 8 = 40 bytes and holds the final 8.
        Assert.Equal(data[40..], texture.ImageData(2, 0, 0).ToArray());
        TextureLoader.Unload(texture);
    }

    [Fact]
    public void Ktx2WrittenThroughKtxLoadsBackEagerlyAndLazily()
    {
        var data = MipChain();
        var path = PathOf("mips.ktx2");
        Ellatix.TextureApi.Ktx.Writer.SaveToFile(Descriptor(data, TextureFormat.R8G8B8A8_SRGB, new(8, 4, 1), 2), path);

        var eager = TextureLoader.LoadFromFile(path);
        // The lazy load must produce the same level layout and full data as the eager one.
        var lazy = TextureLoader.LoadFromFile(path, new Ellatix.TextureApi.Ktx.Loader.LoadSettings { LazyLoad = true });
        foreach (var texture in new[] { eager, lazy })
        {
            Assert.IsType<KtxTexture>(texture);
            Assert.Equal(new TexelCount3(8, 4, 1), texture.Extent);
            Assert.Equal(TextureFormat.R8G8B8A8_SRGB, texture.Format);
            Assert.Equal(2, texture.LevelCount);
            Assert.Equal(16, (int)texture.RowPitch(1));
            Assert.Equal(data[128..], texture.ImageData(1, 0, 0).ToArray());
            // Data holds the whole chain in descriptor order: 128 bytes of level 0, then 32 of
            // level 1.
            Assert.Equal(data, texture.Data.ToArray());
            TextureLoader.Unload(texture);
        }
    }

    [Fact]
    public void TextureAssetLoadedFromAFileFreesItsTextureOnDispose()
    {
        var path = PathOf("owned.ktx2");
        Ellatix.TextureApi.Ktx.Writer.SaveToFile(Descriptor(MipChain(), TextureFormat.R8G8B8A8_SRGB, new(8, 4, 1), 2), path);

        var asset = new RenderCore.TextureAsset(path);
        asset.Dispose();

        // Texture stays readable after Dispose, and the test expects the underlying KTX handle to
        // be null once the asset has freed it.
        Assert.True(((KtxTexture)asset.Texture).UnderlyingKtxTextureHandle.IsNull());
    }

    [Fact]
    public void GenericTextureCopyOfAKtx2KeepsEachLevelsImage()
    {
        var data = MipChain();
        var path = PathOf("copy.ktx2");
        Ellatix.TextureApi.Ktx.Writer.SaveToFile(Descriptor(data, TextureFormat.R8G8B8A8_SRGB, new(8, 4, 1), 2), path);

        var texture = TextureLoader.LoadFromFile(path);
        var copy = new Ellatix.TextureApi.Abstractions.GenericTexture(texture);
        // The source is unloaded before the copy is read, so the check below passes only if the
        // copy's level data outlives the source.
        TextureLoader.Unload(texture);

        Assert.Equal(data[128..], copy.ImageData(1, 0, 0).ToArray());
        copy.Destroy();
    }

    [Fact]
    public void UncompressedGenericTextureHasItsLevelsAndRowPitches()
    {
        var texture = Ellatix.TextureApi.Abstractions.GenericTexture.Defaults.Uncompressed(TextureFormat.R8G8B8A8_UNorm, new(8, 4), levels: 2);

        Assert.Equal(2, texture.LevelCount);
        Assert.Equal(32, (int)texture.RowPitch(0));
        Assert.Equal(16, (int)texture.RowPitch(1));
        // Level 1 is 4 x 2 texels x 4 bytes = 32.
        Assert.Equal(4 * 2 * 4, texture.ImageData(1, 0, 0).Length);
        texture.Destroy();
    }

    [Fact]
    public void Ktx1RowsOfThreeByteTexelsArePaddedToFourBytes()
    {
        // A 3x2 GL_RGB8 image: 9 bytes of texels per row, each row padded to 12.
        var header = new uint[] { 0x04030201, 0x1401, 1, 0x1907, 0x8051, 0x1907, 3, 2, 0, 0, 1, 1, 0 };
        var file = new List<byte> { 0xAB, (byte)'K', (byte)'T', (byte)'X', (byte)' ', (byte)'1', (byte)'1', 0xBB, 0x0D, 0x0A, 0x1A, 0x0A };
        foreach (var value in header) file.AddRange(BitConverter.GetBytes(value));
        // This value equals the 24 bytes of rows written next: 2 rows x 12 bytes.
        file.AddRange(BitConverter.GetBytes(24u));
        var rows = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 0, 0, 11, 12, 13, 14, 15, 16, 17, 18, 19, 0, 0, 0 };
        file.AddRange(rows);
        var path = PathOf("rgb.ktx");
        File.WriteAllBytes(path, file.ToArray());

        var texture = (KtxTexture)TextureLoader.LoadFromFile(path);
        Assert.Equal(TextureFormat.R8G8B8_UNorm, texture.Format);
        Assert.Equal(new TexelCount3(3, 2, 1), texture.Extent);
        // 3 texels x 3 bytes = 9, rounded up to a multiple of 4 = 12.
        Assert.Equal(12, (int)texture.RowPitch(0));
        Assert.True(texture.IsRow4BytePadded(0));
        // ImageData returns the rows with their zero padding included.
        Assert.Equal(rows, texture.ImageData(0, 0, 0).ToArray());
        TextureLoader.Unload(texture);
    }

    [Fact]
    public void FilesThatAreNoTexturesFailWithTheLoadersErrors()
    {
        // The loader is picked by file extension, so each file gets its own loader's exception
        // type even though the contents are identical.
        File.WriteAllText(PathOf("text.dds"), "not a texture");
        File.WriteAllText(PathOf("text.ktx2"), "not a texture");

        Assert.Throws<GliTextureException>(() => TextureLoader.LoadFromFile(PathOf("text.dds")));
        var ktx = Assert.Throws<KtxTextureException>(() => TextureLoader.LoadFromFile(PathOf("text.ktx2")));
        Assert.Equal(Ellatix.KtxApi.KtxErrorCode.KTX_UNKNOWN_FILE_FORMAT, ktx.ErrorCode);
        // The format is given explicitly here, so the UTF-8 bytes go straight to the stb reader.
        Assert.Throws<StbTextureReadException>(() => TextureLoader.LoadFromMemory("not a texture"u8, TextureLoader.FormatType.Png));
        // text.txt is never written, yet the expected error is NotSupportedException, because an
        // unknown extension is rejected before any read.
        Assert.Throws<NotSupportedException>(() => TextureLoader.LoadFromFile(PathOf("text.txt")));
    }
}
