namespace DORDEREN.Rendering;

/// <summary>
/// Shape of a render image: layers of 2D images, one volume, or cubemaps of six faces each.
/// </summary>
public enum RenderImageKind
{
    Image2D,
    Image3D,
    CubeMap,
}
