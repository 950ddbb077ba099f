// The camera block at the start of the global uniform buffer (GlobalShaderBindings binding 0,
// bound with a dynamic offset per viewport and frame). GLOBAL_SET is the set the pipeline puts it in.
#ifndef GLOBAL_SET
#define GLOBAL_SET 0
#endif
layout(set = GLOBAL_SET, binding = 0) uniform GlobalUniforms
{
    mat4 View;
    mat4 Projection;
    mat4 ViewProjection;
    mat4 InverseView;
    mat4 InverseProjection;
    vec4 CameraPosition;
    ivec2 ScreenSize;
    float AspectRatio;
} Global;
