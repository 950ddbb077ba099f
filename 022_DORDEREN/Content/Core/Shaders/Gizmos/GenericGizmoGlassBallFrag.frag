#version 460

layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec4 inColor;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec4 outColor;

// A glass ball: brighter towards its rim.
void main()
{
    float rim = 1.0 - abs(normalize(inNormal).z);
    outColor = vec4(inColor.rgb * (0.4 + 0.6 * rim), inColor.a);
}
