namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Marks the field as a type that should be converted to the most optimal fixed-point
/// when uploading to the GPU as a vertex attribute.
/// The mode sets the default for the vertex input, and can finally be overridden
/// if needed when uploading it.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class FixedPointConversionAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FixedPointConversionAttribute"/> class.
    /// </summary>
    /// <param name="mode">The mode for conversions.</param>
    public FixedPointConversionAttribute(Behavior mode)
    {
        Mode = mode;
    }

    /// <summary>
    /// A field marked Normalize or Scale takes the four-byte float stride in layout math, not the
    /// size of its own type.
    /// </summary>
    public Behavior Mode;
}
