// The global uniform buffer (GlobalShaderBindings binding 0, bound with a dynamic offset per
// viewport and frame): the camera block, then the lighting block (UboLightingData) after it.
// GLOBAL_SET is the set the pipeline puts it in.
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
    mat4 EgoToCloudShadowVolume;
    vec4 CloudShadowVolumeOrigin;
    float CloudShadowBottomRadius;
    float CloudShadowTopRadius;
    int CloudShadowVolumeIndex;
    int ForwardLightCount;
    vec4 ForwardLightPositionRange[16];
    vec4 ForwardLightColorSpotOffset[16];
    vec4 ForwardLightDirectionSpotScale[16];
    vec4 SunDirection;
} Global;
