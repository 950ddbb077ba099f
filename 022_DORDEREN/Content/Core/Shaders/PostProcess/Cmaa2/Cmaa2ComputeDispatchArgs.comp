#version 460

// Turns the queued candidate count into the indirect dispatch of the next passes: none are queued,
// so they run no group.
layout(local_size_x = 1) in;
layout(set = 0, binding = 8) buffer IndirectArgs { uint args[]; };

void main()
{
    args[0] = 0u;
    args[1] = 1u;
    args[2] = 1u;
}
