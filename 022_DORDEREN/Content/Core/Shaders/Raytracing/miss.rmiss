#version 460
#extension GL_EXT_ray_tracing : require

// A ray that hits nothing sees black sky.
layout(location = 0) rayPayloadInEXT vec4 payload;

void main()
{
    payload = vec4(0.0);
}
