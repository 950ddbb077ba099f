// Meshes of the super mesh system (SuperMeshRenderSystem's techniques): the technique's own
// uniform block at set 0, binding 0 (MeshRenderTechnique.Ubo); vertex buffer 0 the positions
// (location 0), buffer 1 the interleaved normal, tangent and uv (locations 1-3; skinned meshes add
// weights and joints at 4-5), buffer 3 one InstanceData per instance right after them: its data,
// then its model matrix's rows. INSTANCE_LOCATION is where it starts: 4, or 6 for skinned meshes.
#ifndef INSTANCE_LOCATION
#define INSTANCE_LOCATION 4
#endif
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
layout(location = INSTANCE_LOCATION) in vec4 inInstanceData;
layout(location = INSTANCE_LOCATION + 1) in vec4 inModelRow0;
layout(location = INSTANCE_LOCATION + 2) in vec4 inModelRow1;
layout(location = INSTANCE_LOCATION + 3) in vec4 inModelRow2;
layout(location = INSTANCE_LOCATION + 4) in vec4 inModelRow3;

mat4 InstanceModel()
{
    return mat4(inModelRow0, inModelRow1, inModelRow2, inModelRow3);
}
