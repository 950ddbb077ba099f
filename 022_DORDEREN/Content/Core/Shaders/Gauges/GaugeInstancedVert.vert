#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaugeInstance.glsl"

// One rectangle per instance (GaugeInstance), drawn as a four-vertex strip: its corners (uv,
// 0-1 across its component) inside the component's bounds on the canvas, the canvas placed on
// screen by the draw's NDC scale and offset. The fragment shaders get the uv across the rect.
layout(location = 0) in vec4 inUv;
layout(location = 1) in uvec4 inData0;
layout(location = 2) in uvec4 inData1;
layout(location = 3) in vec4 inComponentBounds;

layout(location = 0) out vec2 outUv;
layout(location = 1) flat out uvec4 outData0;
layout(location = 2) flat out uvec4 outData1;

void main()
{
    vec2 corner = vec2(gl_VertexIndex >> 1, gl_VertexIndex & 1);
    vec2 componentUv = mix(inUv.xy, inUv.zw, corner);
    vec2 canvasUv = mix(inComponentBounds.xy, inComponentBounds.zw, componentUv);
    gl_Position = vec4(Gauge.NdcOffset + canvasUv * Gauge.NdcScale, 0.0, 1.0);
    outUv = corner;
    outData0 = inData0;
    outData1 = inData1;
}
