#version 460
#extension GL_GOOGLE_include_directive : require
#include "ParticleUpdater.glsl"

// Each particle ages by the step, unless the emitter holds its age.
void main()
{
    uint slot, index;
    if (!FindParticle(slot, index) || emitters[slot].FreezeAge != 0.0)
        return;
    states[index].Age += emitters[slot].DeltaTime;
}
