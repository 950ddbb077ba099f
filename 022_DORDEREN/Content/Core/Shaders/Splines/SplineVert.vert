#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#define TUBE_SET 3
#include "SplineTube.glsl"

layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec4 outColor;
layout(location = 2) out vec2 outUv;

void main()
{
    Tube tube = tubes[gl_InstanceIndex];
    vec3 position = TubeVertex(tube, gl_VertexIndex, outNormal, outUv);
    gl_Position = Global.ViewProjection * vec4(position, 1.0);
    outColor = tube.Color;
}
