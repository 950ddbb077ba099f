using Ellatix.Numerics;

namespace RenderCore;

/// <summary>
/// Right-handed projections (the camera looks down -Z) with reversed depth, the near plane at
/// NDC z = 1 and the far plane at 0, and NDC y pointing down the screen as Vulkan's does. Row
/// vectors: clip = view * projection.
/// </summary>
public static class ReverseDepthBufferUtils
{
    /// <summary>
    /// The angle is the full vertical field of view in radians.
    /// </summary>
    public static float4x4 CreatePerspectiveFieldOfViewReverseZ(float fieldOfView, float aspectRatio, float nearPlane, float farPlane)
    {
        var yScale = 1f / MathF.Tan(fieldOfView * 0.5f);
        var range = nearPlane / (farPlane - nearPlane);
        return new float4x4(
            yScale / aspectRatio, 0f, 0f, 0f,
            0f, -yScale, 0f, 0f,
            0f, 0f, range, -1f,
            0f, 0f, farPlane * range, 0f);
    }

    /// <summary>
    /// A box of the given size centred on the view axis.
    /// </summary>
    public static float4x4 CreateOrthographicReverseZ(float width, float height, float nearPlane, float farPlane)
    {
        var range = 1f / (farPlane - nearPlane);
        return new float4x4(
            2f / width, 0f, 0f, 0f,
            0f, -2f / height, 0f, 0f,
            0f, 0f, range, 0f,
            0f, 0f, farPlane * range, 1f);
    }
}
