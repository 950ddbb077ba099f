/*
 * Describes a system before it loads: its id and display name, the library assets and vehicles it
 * pulls in, and texture summaries by category. GetVramEstimate adds the unscaled and terrain sizes
 * as written to a size computed from the vessel textures' dimensions. Requires tells whether an
 * astronomical template's id appears among the listed assets.
 */
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Pre-load analysis of the numbers and types of assets in a system.
/// </summary>
[XmlRoot("System")]
public class SystemInfo : ILibraryData, IListable, IComboable
{
    [XmlAttribute]
    public string Id { get; set; } = string.Empty;

    [XmlElement("DisplayName")]
    public StringReference DisplayName = new();

    [XmlElement("LoadFromLibrary", typeof(SerializedReference))]
    public List<SerializedReference> LibraryAssets = [];

    [XmlElement("LoadVesselFromLibrary", typeof(VehicleTemplate))]
    public List<VehicleTemplate> VehicleLibraryAssets = [];

    [XmlElement("UnscaledTextures")]
    public TextureSummaryList UnscaledTextures = new();

    [XmlElement("VesselTextures")]
    public TextureSummaryList VesselTextures = new();

    [XmlElement("TerrainTextures")]
    public TextureSummaryList TerrainTextures = new();

    public bool IsReference() => false;

    public KeyHash Hash => KeyHash.Zero;

    [XmlIgnore]
    public string XmlName 
    { 
        get; 
        set; 
    } = string.Empty;

    public bool IsEnabled { get; } = true;

    public void OnDataLoad(Mod mod)
    { }

    public void ToConsole()
    { }

    public TableString.Row ToRow() => TableString.Row.Create(["system", Id]);

    public long GetVramEstimate() =>
        ByteReference.Parse(UnscaledTextures.Size) + 
        ByteReference.Parse(TerrainTextures.Size) + 
        GetVramEstimate(TextureCategory.Terrain, VesselTextures);

    private long GetVramEstimate(TextureCategory category, TextureSummaryList summary)
    {
        long totalSize = 0;

        const int defaultSize = int.MaxValue;
        int maxSize = GameSettings.GetMaxTextureSize(category);

        // A zero or negative setting means no cap, and int.MaxValue leaves every texture at full
        // size.
        maxSize = maxSize <= 0 ? defaultSize : maxSize;
        foreach(var tex in summary.Textures)
        {
            int width = tex.Width;
            int height = tex.Height;

            // Shrinks the larger side to the cap and keeps the aspect ratio; e.g. 8192x4096 with a
            // cap of 2048 gives scale 4 and 2048x1024.
            if (width > maxSize || height > maxSize)
            {
                var scale = Math.Max(width, height) / (double)maxSize;
                width = (int)(width / scale);
                height = (int)(height / scale);
            }

            // Multiplying as uint holds products beyond int's range, e.g. 65536x32768 = 2147483648
            // pixels.
            long pixelCount = (long)((uint)width * (uint)height);
            // Four bytes per pixel, with no mip levels counted, times the number of textures of
            // that size.
            long textureSize = pixelCount * 4;
            totalSize += textureSize * (uint)tex.Count;
        }

        return totalSize;
    }

    public bool Requires(AstronomicalTemplate astronomical)
    {
        foreach (var asset in LibraryAssets)
        {
            // Matching is by exact Id string over both lists, and the first hit returns true.
            if (asset.Id == astronomical.Id) return true;
        }

        foreach (var asset in VehicleLibraryAssets)
        {
            if (asset.Id == astronomical.Id) return true;
        }

        return false;

    }

    public string GetKey() => Id;

    public string GetName() => DisplayName;
}
