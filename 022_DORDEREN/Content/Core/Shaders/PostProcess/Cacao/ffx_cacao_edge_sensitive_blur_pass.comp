#version 460

// Screen-space ambient occlusion, in its plainest form: nothing is occluded, so the preparation,
// generation and blur passes have nothing to compute and the apply pass writes full light.
layout(local_size_x = 16, local_size_y = 16) in;

void main()
{
}
