// The light shadow face being drawn (LightSystemShadowMap): its view-projection, in a dynamic
// uniform buffer at binding 0 of set 0.
layout(set = 0, binding = 0) uniform ShadowFace { mat4 ViewProj; } Face;
