#version 460
#extension GL_GOOGLE_include_directive : require
#include "ParticleUpdater.glsl"

// Each particle's render data: its colour, and its transform relative to the camera (its scale at
// its position, placed by the emitter's matrix); a particle past its lifespan shrinks to nothing.
void main()
{
    uint slot, index;
    if (!FindParticle(slot, index))
        return;
    ParticleUpdateData particle = states[index];
    mat4 model = mat4(particle.Age < particle.Lifespan ? particle.CurrentScale : 0.0);
    model[3] = vec4(particle.Position, 1.0);
    renders[index].Color = vec4(particle.Color.rgb, particle.Color.a * emitters[slot].Opacity);
    renders[index].Model = emitters[slot].ModelMatrix * model;
    renders[index].Extra = particle.Extra;
    renders[index].MaterialIndex = emitters[slot].MaterialIndex;
}
