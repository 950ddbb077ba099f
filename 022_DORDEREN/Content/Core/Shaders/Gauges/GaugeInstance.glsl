// The gauge draw (GaugePushConstant, its leading fields): a rotation, a scale and the canvas size.
layout(push_constant) uniform GaugePush
{
    mat4 Rotation;
    float Scale;
    float Pad0;
    vec2 CanvasSize;
} Gauge;
