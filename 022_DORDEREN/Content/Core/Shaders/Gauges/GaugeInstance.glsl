// The gauge draw (GaugePushConstant): a rotation, a scale, the canvas size, and the canvas's
// placement in NDC and its tint, set per draw.
layout(push_constant) uniform GaugePush
{
    mat4 Rotation;
    float Scale;
    float Pad0;
    vec2 CanvasSize;
    vec2 NdcScale;
    vec2 NdcOffset;
    vec4 Tint;
} Gauge;
