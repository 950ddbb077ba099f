#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Line vertices: the position, then the colour as four bytes in the last float's bits
// (GizmosRenderer.LineGizmoVertex).
layout(location = 0) in vec4 inPositionColor;
layout(location = 0) out vec4 outColor;

void main()
{
    gl_Position = Global.ViewProjection * vec4(inPositionColor.xyz, 1.0);
    outColor = unpackUnorm4x8(floatBitsToUint(inPositionColor.w));
}
