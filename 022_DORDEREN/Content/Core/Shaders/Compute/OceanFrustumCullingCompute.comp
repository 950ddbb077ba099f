#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// One thread per triangle of the ocean mesh's LOD: the triangles not wholly outside one frustum
// plane (by CullingTolerance, the waves' reach) nor wholly beyond the horizon of the occluding
// sphere (the lowest terrain's, or the ocean's own while the camera is above it) are appended to
// this frame's index buffer, and their indices counted into the indirect draw's IndexCount.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

layout(set = 1, binding = 0) buffer IndirectArguments
{
    uint IndexCount;
    uint InstanceCount;
    uint FirstIndex;
    int VertexOffset;
    uint FirstInstance;
} Arguments;

layout(set = 2, binding = 0) uniform CullingData
{
    mat4 BillboardMatrix;
    vec4 FrustumPlanes[6];
    float OceanLevel;
    int IndexCount;
    float CullingTolerance;
    float LowestOccludingRadius;
    float OceanOccluderBaseRadius;
} Culling;
layout(set = 2, binding = 1) readonly buffer Positions { vec4 positions[]; };
layout(set = 2, binding = 2) readonly buffer SourceIndices { uint sourceIndices[]; };
layout(set = 2, binding = 3) writeonly buffer CulledIndices { uint culledIndices[]; };

// How far below the horizon's cosine a corner may lie with its triangle kept: the coarsest
// triangles span about three degrees.
const float HORIZON_SLACK = 0.06;

void main()
{
    uint triangle = gl_GlobalInvocationID.y * gl_NumWorkGroups.x * gl_WorkGroupSize.x + gl_GlobalInvocationID.x;
    if (triangle * 3u + 2u >= uint(Culling.IndexCount))
        return;

    vec3 corners[3];
    for (int i = 0; i < 3; i++)
        corners[i] = (Culling.BillboardMatrix * vec4(positions[sourceIndices[triangle * 3u + uint(i)]].xyz, 1.0)).xyz;

    for (int plane = 0; plane < 6; plane++)
    {
        vec4 p = Culling.FrustumPlanes[plane];
        bool outside = true;
        for (int i = 0; i < 3; i++)
            outside = outside && dot(p.xyz, corners[i]) + p.w < -Culling.CullingTolerance;
        if (outside)
            return;
    }

    vec3 centre = (Culling.BillboardMatrix * vec4(0.0, 0.0, 1.0, 1.0)).xyz;
    float cameraDistance = length(centre);
    float occluder = max(Culling.LowestOccludingRadius, Culling.OceanOccluderBaseRadius);
    if (cameraDistance > occluder)
    {
        vec3 toCamera = -centre / cameraDistance;
        float horizon = occluder / cameraDistance - HORIZON_SLACK;
        bool hidden = true;
        for (int i = 0; i < 3; i++)
            hidden = hidden && dot(normalize(corners[i] - centre), toCamera) < horizon;
        if (hidden)
            return;
    }

    uint at = atomicAdd(Arguments.IndexCount, 3u);
    for (uint i = 0u; i < 3u; i++)
        culledIndices[at + i] = sourceIndices[triangle * 3u + i];
}
