#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/LightShadowFace.glsl"
#define PART_INSTANCE_SET 1
#include "../Meshes/PartInstances.glsl"

// Part models' depth into a light's shadow face.
layout(location = 0) in vec3 inPosition;

void main()
{
    gl_Position = Face.ViewProj * partInstances[gl_InstanceIndex].Model * vec4(inPosition, 1.0);
}
