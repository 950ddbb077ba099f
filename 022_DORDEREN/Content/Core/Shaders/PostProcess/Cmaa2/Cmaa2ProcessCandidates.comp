#version 460

// Shapes the queued candidates into blend items: none are queued.
layout(local_size_x = 64) in;

void main()
{
}
