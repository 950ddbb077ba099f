#version 460

// Blends the queued items into the image: none are queued.
layout(local_size_x = 64) in;

void main()
{
}
