#version 460

// A registered occluder: a four-vertex strip over the pushed rectangle in clip space.
layout(push_constant) uniform Rect
{
    vec2 MinNdc;
    vec2 MaxNdc;
} rect;

void main()
{
    vec2 corner = vec2(gl_VertexIndex & 1, (gl_VertexIndex >> 1) & 1);
    gl_Position = vec4(mix(rect.MinNdc, rect.MaxNdc, corner), 0.0, 1.0);
}
