// Compute passes this plain content leaves idle: they run and write nothing. They are the passes
// whose descriptor bindings ComputePipelineWrapper's constructor lays out (the game does not have
// it yet) or Utils' binding-count layouts, the particle updaters but movement, age and the model
// matrix (ParticleUpdater.glsl), the planet map exporter and the ray traced denoiser.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

void main()
{
}
