#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#define PART_INSTANCE_SET 3
#include "PartInstances.glsl"

// Part models from the shared interleaved buffers: position, normal and uv per vertex.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;
// The instance's state bits (PartModelModule.ComputeStateBitFlags), for the selection mask.
layout(location = 2) flat out int outStateBits;
// The position relative to the camera, which the scene's light needs.
layout(location = 3) out vec3 outPositionEgo;

void main()
{
    mat4 model = partInstances[gl_InstanceIndex].Model;
    vec4 position = model * vec4(inPosition, 1.0);
    gl_Position = Global.ViewProjection * position;
    outPositionEgo = position.xyz;
    outNormal = mat3(model) * inNormal;
    outUv = inUv;
    outStateBits = partInstances[gl_InstanceIndex].StateBitFlag;
}
