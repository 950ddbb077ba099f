#version 460
#extension GL_GOOGLE_include_directive : require
#include "ParticleUpdater.glsl"

// Each particle moves on at its velocity.
void main()
{
    uint slot, index;
    if (!FindParticle(slot, index))
        return;
    states[index].Position += states[index].Velocity * emitters[slot].DeltaTime;
}
