#version 460

// The debug wireframe of a plume's bounding box.
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(1.0, 0.6, 0.1, 1.0);
}
