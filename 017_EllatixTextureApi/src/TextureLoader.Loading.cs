using System.Linq;

namespace Ellatix.TextureApi;

public static partial class TextureLoader
{
    /// <summary>
    /// The dictionaries must exist before InitialiseLookupDictionaries fills them.
    /// </summary>
    static TextureLoader()
    {
        ExtensionToFormat = [];
        FormatToExtension = [];
        Diagnostics = new LoadDiagnostics();

        InitialiseLookupDictionaries();
    }

    /// <summary>
    /// Loads a texture from a file path, choosing the loader by the file extension.
    /// On success the returned ITexture resource must be freed by calling <see cref="Unload(ITexture)"/>
    /// for the loader to stay in sync.
    /// </summary>
    /// <exception cref="NotSupportedException">
    /// A loader was not found that supports <paramref name="filePath"/>.
    /// </exception>
    public static ITexture LoadFromFile(string filePath, params TextureLoadSettings[] settings)
    {
        var extension = Path.GetExtension(filePath);
        ITexture texture;
        // Backends are tried in a fixed order, so the first one that lists the extension wins.
        if (Ktx.Loader.SupportedExtensions.Contains(extension))
        {
            texture = Ktx.Loader.LoadFromFile(
                filePath,
                settings.FirstOrDefault(s => s is Ktx.Loader.LoadSettings) as Ktx.Loader.LoadSettings);
        }
        else if (Stb.Loader.SupportedExtensions.Contains(extension))
        {
            texture = Stb.Loader.LoadFromFile(
                filePath,
                settings.FirstOrDefault(s => s is Stb.Loader.LoadSettings) as Stb.Loader.LoadSettings);
        }
        else if (Gli.Loader.SupportedExtensions.Contains(extension))
        {
            // The Gli path takes no settings.
            texture = Gli.Loader.LoadFromFile(filePath);
        }
        else
        {
            throw new NotSupportedException("No loader found that supports file " + extension);
        }


        // Recorded only after the load succeeds, so a load that throws leaves the counters
        // unchanged.
        RecordLoadedTexture(texture);
        return texture;
    }

    /// <summary>
    /// Loads a texture from a block of memory. On success the returned ITexture resource must be freed by
    /// calling <see cref="Unload(ITexture)"/> for the loader to stay in sync.
    /// </summary>
    /// <exception cref="ArgumentException"> 
    /// <paramref name="formatType"/> is not supported.
    /// </exception>
    public static ITexture LoadFromMemory(ReadOnlySpan<byte> data, FormatType formatType, params TextureLoadSettings[] settings)
    {
        // A FormatType value outside the enum has no entry here, so the indexer throws
        // KeyNotFoundException.
        string extension = FormatToExtension[formatType];

        ITexture texture;
        if (Ktx.Loader.SupportedExtensions.Contains(extension))
        {
            texture = Ktx.Loader.LoadFromMemory(
                data,
                settings.FirstOrDefault(s => s is Ktx.Loader.LoadSettings) as Ktx.Loader.LoadSettings);
        }
        else if (Stb.Loader.SupportedExtensions.Contains(extension))
        {
            texture = Stb.Loader.LoadFromMemory(
                data,
                settings.FirstOrDefault(s => s is Stb.Loader.LoadSettings) as Stb.Loader.LoadSettings);
        }
        else if (Gli.Loader.SupportedExtensions.Contains(extension))
        {
            texture = Gli.Loader.LoadFromMemory(data);
        }
        else
        {
            // Raised for a FormatType that has an extension but is supported by no backend.
            throw new ArgumentException("No loader found that supports file " + extension);
        }

        RecordLoadedTexture(texture);
        return texture;
    }

    /// <summary>
    /// Unloads and frees the resources of a texture that was loaded by the loader.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The texture was not loaded by one of the supported loaders.
    /// </exception>
    public static void Unload(ITexture texture)
    {
        switch (texture)
        {
            case Ktx.KtxTexture ktx:
                // Counters and tracing are updated before Destroy, so a texture that fails while
                // being destroyed is still counted as unloaded.
                try
                {
                    RecordUnloadedTexture(texture);
                }
                finally
                {
                    ktx.Destroy();
                }
                break;
            case Stb.StbTexture stb:
                try
                {
                    RecordUnloadedTexture(texture);
                }
                finally
                {
                    stb.Destroy();
                }
                break;
            case Gli.GliTexture gli:
                try
                {
                    RecordUnloadedTexture(texture);
                }
                finally
                {
                    gli.Destroy();
                }
                break;
            default:
                // Textures of any other type leave the counters untouched.
                throw new ArgumentException($"Cannot unload a texture that was not loaded by TextureLoader. texture: {texture}");
        }
    }

    /// <summary>
    /// Returns true if the FormatType for a given file name or extension is recognised, false otherwise.
    /// </summary>
    public static bool IsSupported(string pathOrExtension) => TryGetFormatType(pathOrExtension, out _);

    /// <summary>
    /// Get the FormatType for a given file name or extension. Returns true if the FormatType is recognised,
    /// false otherwise.
    /// </summary>
    public static bool TryGetFormatType(string pathOrExtension, out FormatType formatType)
    {
        // Assigned only because an out parameter must be set; callers should ignore it when false
        // is returned.
        formatType = FormatType.Png;
        if (pathOrExtension.Length == 0) return false;

        string extension = Path.GetExtension(pathOrExtension);
        // The lookup is case-sensitive and keys are lower case, so ".PNG" is not recognised.
        return ExtensionToFormat.TryGetValue(extension, out formatType);
    }

    /// <summary>
    /// Get the FormatType for a given file name or extension. Throws an ArgumentException if the FormatType cannot
    /// be determined.
    /// </summary>
    public static FormatType GetFormatType(string pathOrExtension)
    {
        // Rejects null as well as an empty string.
        if (pathOrExtension is not { Length: not 0 }) throw new ArgumentException("null or empty extension");

        if (!ExtensionToFormat.TryGetValue(Path.GetExtension(pathOrExtension), out var formatType))
            throw new ArgumentException("'" + pathOrExtension + "' is not a supported format");

        return formatType;
    }

    public static LoadDiagnostics Diagnostics { get; }
    /// <summary>
    /// Counts every successful load; never decreases.
    /// </summary>
    public static ulong TotalLoadedCount => Interlocked.Read(ref _totalLoadedCount); 
    /// <summary>
    /// Goes up on each load and down on each Unload of a known texture type.
    /// </summary>
    public static ulong CurrentLoadedCount => Interlocked.Read(ref _currentLoadedCount); 
    
    /// <summary>
    /// Supported file formats for loading
    /// </summary>
    public enum FormatType
    {
        /// <summary>
        /// .bmp BMP image
        /// </summary>
        Bmp,

        /// <summary>
        /// .dds DirectDraw Surface
        /// </summary>
        Dds,

        /// <summary>
        /// .hdr HDR format
        /// </summary>
        Hdr,

        /// <summary>
        /// .jpg JPEG image
        /// </summary>
        Jpg,

        /// <summary>
        /// .kmg KMG image
        /// </summary>
        Kmg,

        /// <summary>
        /// .ktx Khronos Texture Container
        /// </summary>
        Ktx,

        /// <summary>
        /// .ktx2 Khronos Texture Container
        /// </summary>
        Ktx2,

        /// <summary>
        /// .png Portable Network Graphics
        /// </summary>
        Png,

        /// <summary>
        /// .tga Truevision TGA image
        /// </summary>
        Tga,
    };
    private static ulong _totalLoadedCount;
    private static ulong _currentLoadedCount;

    private static readonly Dictionary<string, FormatType> ExtensionToFormat;
    private static readonly Dictionary<FormatType, string> FormatToExtension;

    private const int DefaultFriendlyStackFrameCount = 5;

    private static void RecordLoadedTexture(ITexture texture)
    {
        Interlocked.Increment(ref _currentLoadedCount);
        Interlocked.Increment(ref _totalLoadedCount);

        Diagnostics.Track(texture);
    }

    private static void RecordUnloadedTexture(ITexture texture)
    {
        Interlocked.Decrement(ref _currentLoadedCount);
        Diagnostics.Untrack(texture);
    }

    private static void InitialiseLookupDictionaries()
    {
        string[] names = Enum.GetNames<FormatType>();
        FormatType[] values = Enum.GetValues<FormatType>();

        for (var i = 0; i < names.Length; i++)
        {
            // Extensions come from the enum names in lower case, so renaming a member changes the
            // extension it maps to.
            string extension = "." + names[i].ToLowerInvariant();
            ExtensionToFormat[extension] = values[i];
            FormatToExtension[values[i]] = extension;
        }

        // Handle the extra jpeg case
        ExtensionToFormat[".jpeg"] = FormatType.Jpg;
    }
}
