/*
 * Four int texture indices for one thumbnail draw: diffuse, normal, PBR and emissive.
 */
namespace DORDEREN.Rendering.Thumbnails;

public struct ThumbnailPerDrawData
{
    public int DiffuseTextureIndex;
    public int NormalTextureIndex;
    public int PbrTextureIndex;
    public int EmissiveTextureIndex;
}
