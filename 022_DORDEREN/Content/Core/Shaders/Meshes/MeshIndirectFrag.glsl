#include "../Common/Lighting.glsl"

// A light grey surface lit by a fixed light.
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(FlatLit(vec3(0.7), inNormal), 1.0);
}
