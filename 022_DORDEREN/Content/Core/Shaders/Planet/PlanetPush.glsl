// The terrain draw's transforms (PlanetRenderer.PushConstData): the mesh to clip space, and the
// mesh to texture space.
layout(push_constant) uniform PlanetPush
{
    mat4 MeshMatrix;
    mat4 TextureMatrix;
} Planet;
