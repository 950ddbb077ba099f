#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Far ring rocks as camera-facing squares drawn as fans: per instance the centre relative to the
// camera and the size.
layout(location = 0) in vec4 inCenterSize;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;

void main()
{
    const vec2 corners[4] = vec2[](vec2(-1, -1), vec2(1, -1), vec2(1, 1), vec2(-1, 1));
    vec2 corner = corners[gl_VertexIndex % 4];
    vec3 right = vec3(Global.View[0][0], Global.View[1][0], Global.View[2][0]);
    vec3 up = vec3(Global.View[0][1], Global.View[1][1], Global.View[2][1]);
    vec3 position = inCenterSize.xyz + (right * corner.x + up * corner.y) * inCenterSize.w;
    gl_Position = Global.ViewProjection * vec4(position, 1.0);
    outNormal = -cross(right, up);
    outUv = corner * 0.5 + 0.5;
}
