#version 460

// Compute passes whose pipeline's set bindings are laid out by ComputePipelineWrapper's
// constructor, which the game does not have yet: they run and write nothing.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

void main()
{
}
