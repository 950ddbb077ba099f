#version 460

// Triangles pass through unsplit.
layout(vertices = 3) out;
layout(location = 0) in vec3 inNormal[];
layout(location = 1) in vec4 inColor[];
layout(location = 0) out vec3 outNormal[];
layout(location = 1) out vec4 outColor[];

void main()
{
    gl_out[gl_InvocationID].gl_Position = gl_in[gl_InvocationID].gl_Position;
    outNormal[gl_InvocationID] = inNormal[gl_InvocationID];
    outColor[gl_InvocationID] = inColor[gl_InvocationID];
    if (gl_InvocationID == 0)
    {
        gl_TessLevelOuter[0] = 1.0;
        gl_TessLevelOuter[1] = 1.0;
        gl_TessLevelOuter[2] = 1.0;
        gl_TessLevelInner[0] = 1.0;
    }
}
