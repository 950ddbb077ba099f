#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Orbit lines: positions relative to the camera, with a colour per vertex.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec4 inColor;
layout(location = 0) out vec4 outColor;

void main()
{
    gl_Position = Global.ViewProjection * vec4(inPosition, 1.0);
    outColor = inColor;
}
