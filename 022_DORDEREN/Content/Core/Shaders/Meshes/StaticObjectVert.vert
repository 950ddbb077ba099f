#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Static objects from the shared interleaved buffers, one model matrix per instance
// (StaticObjectModel.PerInstanceData, set 3).
layout(set = 3, binding = 0) readonly buffer Instances { mat4 models[]; };

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;

void main()
{
    mat4 model = models[gl_InstanceIndex];
    gl_Position = Global.ViewProjection * model * vec4(inPosition, 1.0);
    outNormal = mat3(model) * inNormal;
    outUv = inUv;
}
