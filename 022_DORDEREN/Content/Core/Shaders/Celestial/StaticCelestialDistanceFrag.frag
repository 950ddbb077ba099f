#version 460

layout(location = 0) in vec3 inColor;
layout(location = 1) in float inRim;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(inColor, 1.0 - inRim * inRim);
}
