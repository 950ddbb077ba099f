// Meshes of the super mesh system (MeshRenderTechnique): the technique's own uniform block at set
// 0, binding 0 (MeshRenderTechnique.Ubo); vertex buffer 0 the positions (location 0), buffer 1
// the interleaved normal, tangent and uv (locations 1-3; skinned: weights and joints at 4-5),
// buffer 3 one InstanceData per instance (its data at location 6, its model matrix's rows at 7-10).
layout(set = 0, binding = 0) uniform TechniqueUbo
{
    mat4 View;
    mat4 Projection;
    float Time;
    float Exposure;
} Technique;

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec4 inTangent;
layout(location = 3) in vec2 inUv;
layout(location = 6) in vec4 inInstanceData;
layout(location = 7) in vec4 inModelRow0;
layout(location = 8) in vec4 inModelRow1;
layout(location = 9) in vec4 inModelRow2;
layout(location = 10) in vec4 inModelRow3;

mat4 InstanceModel()
{
    return mat4(inModelRow0, inModelRow1, inModelRow2, inModelRow3);
}
