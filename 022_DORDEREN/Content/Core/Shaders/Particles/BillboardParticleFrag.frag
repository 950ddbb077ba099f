#version 460

layout(location = 0) in vec4 inColor;
layout(location = 1) in vec2 inCorner;
layout(location = 0) out vec4 outColor;

// A round soft sprite.
void main()
{
    float fade = clamp(1.0 - length(inCorner) * 2.0, 0.0, 1.0);
    outColor = vec4(inColor.rgb, inColor.a * fade);
}
