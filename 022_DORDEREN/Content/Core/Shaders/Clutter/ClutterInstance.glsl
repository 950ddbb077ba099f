// Ground clutter instances (ClutterEcotypeRenderData): binding 0 of the pipeline's own set holds
// the placed instances' transforms relative to the camera; per instance, the transform index and
// LOD fade, per vertex the position, normal and uv of the ecotype's mesh atlas.
layout(set = 0, binding = 0) uniform EgoTransforms { mat4 egoTransforms[256]; };

layout(location = 0) in uint inTransformIndex;
layout(location = 1) in float inLodFade;
layout(location = 2) in vec3 inPosition;
layout(location = 3) in vec3 inNormal;
layout(location = 4) in vec2 inUv;

mat4 ClutterTransform()
{
    return egoTransforms[min(inTransformIndex, 255u)];
}
