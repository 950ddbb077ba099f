#version 460

// A textured mesh placed by one transform (UnlitMeshRenderTechnique).
layout(push_constant) uniform Transform { mat4 Matrix; } transform;

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec2 inUv;
layout(location = 0) out vec2 outUv;

void main()
{
    gl_Position = transform.Matrix * vec4(inPosition, 1.0);
    outUv = inUv;
}
