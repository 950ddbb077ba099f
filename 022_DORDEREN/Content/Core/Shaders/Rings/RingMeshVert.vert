#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Ring rocks: per instance the index of its transform (set 1), per vertex position, normal, uv.
layout(set = 1, binding = 0) readonly buffer Transforms { mat4 transforms[]; };

layout(location = 0) in uint inTransformIndex;
layout(location = 1) in vec3 inPosition;
layout(location = 2) in vec3 inNormal;
layout(location = 3) in vec2 inUv;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;

void main()
{
    mat4 transform = transforms[inTransformIndex];
    gl_Position = Global.ViewProjection * transform * vec4(inPosition, 1.0);
    outNormal = mat3(transform) * inNormal;
    outUv = inUv;
}
