#version 460
#extension GL_EXT_ray_tracing : require

// A hit surface is plain grey.
layout(location = 0) rayPayloadInEXT vec4 payload;

void main()
{
    payload = vec4(vec3(0.5), 1.0);
}
