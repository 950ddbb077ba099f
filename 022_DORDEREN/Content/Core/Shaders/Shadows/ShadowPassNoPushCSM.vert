#version 460
#extension GL_GOOGLE_include_directive : require
#define CASCADE_SET 0
#include "../Common/Cascades.glsl"
#define PART_INSTANCE_SET 1
#include "../Meshes/PartInstances.glsl"

// Part models' depth into the sun's shadow cascade the push constant names.
layout(push_constant) uniform CascadeIndex { int Index; } cascade;
layout(location = 0) in vec3 inPosition;

void main()
{
    gl_Position = Shadow.Cascades[cascade.Index].ViewProj * partInstances[gl_InstanceIndex].Model * vec4(inPosition, 1.0);
}
