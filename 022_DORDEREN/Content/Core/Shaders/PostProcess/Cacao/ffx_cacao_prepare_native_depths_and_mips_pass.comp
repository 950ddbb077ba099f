#version 460

// Screen-space ambient occlusion, in its plainest form: nothing is occluded, so the preparation,
// generation and blur passes have nothing to compute and the apply pass writes full light.
layout(local_size_x = 8, local_size_y = 8) in;

void main()
{
}
