#version 460

layout(triangles, equal_spacing, ccw) in;
layout(location = 0) in vec3 inNormal[];
layout(location = 1) in vec4 inColor[];
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec4 outColor;

void main()
{
    vec3 w = gl_TessCoord;
    gl_Position = gl_in[0].gl_Position * w.x + gl_in[1].gl_Position * w.y + gl_in[2].gl_Position * w.z;
    outNormal = inNormal[0] * w.x + inNormal[1] * w.y + inNormal[2] * w.z;
    outColor = inColor[0] * w.x + inColor[1] * w.y + inColor[2] * w.z;
}
