#version 460

// Near the surface the mesh's triangles go to the tessellator as they are.
layout(location = 0) in vec4 inPosition;
layout(location = 0) out vec4 outPosition;

void main()
{
    outPosition = inPosition;
}
