using Ellatix.Memory;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// Staging and image upload regions.
/// </summary>
public class StageUploadRegions
{
    /// <summary>
    /// Staging buffer copy regions.
    /// </summary>
    public List<StagingRegion> StageBufferRegions = new();

    /// <summary>
    /// Image upload regions.
    /// </summary>
    public List<UploadRegion> CopyToImageRegions = new();

    /// <summary>
    /// Minimum capacity of the staging buffer needed to accomodate all regions.
    /// </summary>
    public ByteSize RequiredBufferSizeBytes;
}
