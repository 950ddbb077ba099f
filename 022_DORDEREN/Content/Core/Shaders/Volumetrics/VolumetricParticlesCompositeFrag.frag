#version 460

// Lays the volumetric particles' premultiplied colour over the scene: with the raymarch pass
// idle there is nothing to lay, so the output is fully transparent.
layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(0.0);
}
