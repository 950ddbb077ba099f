#version 460
#extension GL_GOOGLE_include_directive : require
#include "RadiationBelt.glsl"

void main()
{
    vec2 uv = vec2(gl_VertexIndex & 2, (gl_VertexIndex << 1) & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
}
