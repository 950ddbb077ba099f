using Ellatix.Strings;

namespace Ellatix.ShaderCApi;

internal readonly ref partial struct BespokeUtf8Encoder
{
    /// <summary>
    /// Encodes a shader source with the names that go with it; each name is zero-terminated for
    /// the native side.
    /// </summary>
    public BespokeUtf8Encoder(string source, string inputFileName, string entryPoint,
        out ReadOnlySpan<byte> sourceUtf8, out RefString8 inputFileNameUtf8, out RefString8 entryPointUtf8)
        : this(source, inputFileName, entryPoint)
    {
        sourceUtf8 = Read(0);
        inputFileNameUtf8 = new RefString8(Read(1));
        entryPointUtf8 = new RefString8(Read(2));
    }

    public BespokeUtf8Encoder(string path, string entryPoint, out RefString8 pathUtf8, out RefString8 entryPointUtf8)
        : this(path, entryPoint)
    {
        pathUtf8 = new RefString8(Read(0));
        entryPointUtf8 = new RefString8(Read(1));
    }

    public void Dispose() => _storage.Dispose();
}
