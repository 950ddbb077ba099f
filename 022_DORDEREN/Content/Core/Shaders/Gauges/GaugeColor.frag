#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaugeInstance.glsl"

// An opaque box in the colour packed in the instance's first word (red, green and blue bytes).
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(unpackUnorm4x8(inData0.x).rgb, 1.0) * Gauge.Tint;
}
