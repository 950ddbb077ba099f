#include "../Common/Lighting.glsl"

// The instance's colour, lit by a fixed light.
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec4 inColor;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(FlatLit(inColor.rgb, inNormal), 1.0);
}
