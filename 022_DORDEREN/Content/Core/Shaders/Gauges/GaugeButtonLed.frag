#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaugeInstance.glsl"

// A button (GaugeButtonReference): its body in the idle colour (Data1.z), a light along its top
// lit in the active colour (the top bytes of Data0.x, y and z) while its binding's value is set
// (flag bit 1 in Data1.w's second byte), brighter while pressed (bit 0), dimmed while disabled
// (bit 2). Its label is drawn over it by the canvas's window, below the light.
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    uint flags = (inData1.w >> 8) & 0xFFu;
    vec3 idle = unpackUnorm4x8(inData1.z).rgb;
    vec3 lit = vec3(inData0.xyz >> 24) / 255.0;
    vec3 color = idle * ((flags & 1u) != 0u ? 1.6 : 1.0);
    vec2 edge = min(inUv, 1.0 - inUv);
    if (inUv.y > 0.1 && inUv.y < 0.24 && edge.x > 0.15)
        color = (flags & 2u) != 0u ? lit : idle * 0.4;
    if (min(edge.x, edge.y) < 0.04)
        color = idle * 0.5;
    if ((flags & 4u) != 0u)
        color *= 0.5;
    outColor = vec4(color, 1.0) * Gauge.Tint;
}
