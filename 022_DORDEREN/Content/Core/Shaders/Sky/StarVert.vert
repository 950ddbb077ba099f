#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Background stars (InstancedStarTechnique): each a ten-vertex fan round its direction on a small
// sphere about the camera; the packed word holds blue, green, red and the magnitude byte.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in uint inPackedData;
layout(location = 0) out vec3 outColor;
layout(location = 1) out float outRim;

void main()
{
    vec4 center = Global.ViewProjection * vec4(inPosition, 1.0);
    float magnitude = float(inPackedData & 255u);
    float pixels = mix(3.0, 1.0, magnitude / 255.0);
    vec2 offset = vec2(0.0);
    outRim = 0.0;
    if (gl_VertexIndex > 0)
    {
        float angle = float(gl_VertexIndex - 1) / 8.0 * 6.28318531;
        offset = vec2(cos(angle), sin(angle)) * pixels / vec2(Global.ScreenSize);
        outRim = 1.0;
    }
    gl_Position = center + vec4(offset * center.w, 0.0, 0.0);
    outColor = vec3((inPackedData >> 8) & 255u, (inPackedData >> 16) & 255u, inPackedData >> 24) / 255.0;
}
