// One triangle over the whole screen from the vertex index, counter-clockwise in framebuffer
// space; uv (0,0) is the top-left corner.
layout(location = 0) out vec2 outUv;

void main()
{
    outUv = vec2(gl_VertexIndex & 2, (gl_VertexIndex << 1) & 2);
    gl_Position = vec4(outUv * 2.0 - 1.0, 0.0, 1.0);
}
