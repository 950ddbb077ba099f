#version 460
#extension GL_GOOGLE_include_directive : require
#define INSTANCE_LOCATION 6
#include "ModelInputs.glsl"
#define CASCADE_SET 3
#include "../Common/Cascades.glsl"

// Skinned meshes, in their bind pose, depth into a shadow cascade (the push constant's index) or a light's shadow face, whose matrix
// comes first in the shadow set's block.
layout(push_constant) uniform CascadeIndex { int Index; } cascade;

void main()
{
    gl_Position = Shadow.Cascades[clamp(cascade.Index, 0, 5)].ViewProj * InstanceModel() * vec4(inPosition, 1.0);
}
