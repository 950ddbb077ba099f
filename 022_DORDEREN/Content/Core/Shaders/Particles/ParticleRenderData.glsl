// Each particle's colour, world transform (relative to the camera) and material
// (ParticleRenderData), read by the instance index the indirect draws give.
struct ParticleRenderData
{
    vec4 Color;
    mat4 Model;
    vec4 Extra;
    int MaterialIndex;
    uint Pad0, Pad1, Pad2;
};
layout(set = 1, binding = 0) readonly buffer ParticleRenderBuffer { ParticleRenderData particles[]; };
