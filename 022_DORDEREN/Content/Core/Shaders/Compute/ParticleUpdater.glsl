// The particle updaters' set (ParticleUpdater): the particles' states, this frame's render data,
// the emitters' parameters (GpuEmitterParams, by emitter slot) and the slots with live particles.
// A dispatch has one row of workgroups per listed slot and one invocation per particle of it.
layout(local_size_x = 64, local_size_y = 1, local_size_z = 1) in;
layout(constant_id = 0) const uint MAX_PARTICLES_PER_EMITTER = 1024;

struct ParticleUpdateData
{
    vec3 Position;
    float Age;
    vec3 Velocity;
    float Lifespan;
    vec4 Color;
    vec3 AngularVelocity;
    float InitialScale;
    vec3 PackedRotation;
    float ColorShift;
    vec4 Extra;
    float CurrentScale;
    float Pad0, Pad1, Pad2;
};

struct ParticleRenderData
{
    vec4 Color;
    mat4 Model;
    vec4 Extra;
    int MaterialIndex;
    uint Pad0, Pad1, Pad2;
};

struct EmitterParams
{
    float DeltaTime;
    uint ParticleCount;
    float FreezeAge;
    int MaterialIndex;
    vec3 Force;
    float Opacity;
    vec4 Extra;
    vec4 UpdaterExtra;
    mat4 ModelMatrix;
    mat4 LocalOffset;
    vec3 PendingPosOffset;
    float Pad0;
    vec3 PendingVelOffset;
    float Pad1;
    vec3 EmitterVelocity;
    float Pad2;
    vec3 Gravity;
    float Pad3;
    vec3 AngularVelocity;
    float FrameForceStrength;
    vec3 OriginPositionBub;
    float Pad5;
};

layout(set = 0, binding = 0) buffer ParticleStateBuffer { ParticleUpdateData states[]; };
layout(set = 0, binding = 1) buffer ParticleRenderBuffer { ParticleRenderData renders[]; };
layout(set = 0, binding = 2) readonly buffer EmitterParamsBuffer { EmitterParams emitters[]; };
layout(set = 0, binding = 3) readonly buffer ActiveSlotsBuffer { uint activeSlots[]; };

// This invocation's emitter slot and particle index; false past the emitter's live particles.
bool FindParticle(out uint slot, out uint index)
{
    slot = activeSlots[gl_WorkGroupID.y];
    index = slot * MAX_PARTICLES_PER_EMITTER + gl_GlobalInvocationID.x;
    return gl_GlobalInvocationID.x < emitters[slot].ParticleCount;
}
