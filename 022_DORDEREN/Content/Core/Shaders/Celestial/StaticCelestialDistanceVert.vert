#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Far bodies as small discs: each instance is a ten-vertex fan (the centre, then nine points round
// the rim) of ScalePixel pixels around the body's position (InstanceData). A body beyond the
// camera's far plane stays on it (depth 0, reversed), behind everything nearer.
struct Instance { vec3 PositionEgo; float Pad; vec3 Color; float ScalePixel; };
layout(set = 1, binding = 0) readonly buffer Instances { Instance instances[]; };

layout(location = 0) out vec3 outColor;
layout(location = 1) out float outRim;

void main()
{
    Instance instance = instances[gl_InstanceIndex];
    vec4 center = Global.ViewProjection * vec4(instance.PositionEgo, 1.0);
    vec2 offset = vec2(0.0);
    outRim = 0.0;
    if (gl_VertexIndex > 0)
    {
        float angle = float(gl_VertexIndex - 1) / 8.0 * 6.28318531;
        offset = vec2(cos(angle), sin(angle)) * max(instance.ScalePixel, 1.0) * 0.5 * 2.0 / vec2(Global.ScreenSize);
        outRim = 1.0;
    }
    gl_Position = center + vec4(offset * center.w, 0.0, 0.0);
    gl_Position.z = max(gl_Position.z, 0.0);
    outColor = instance.Color;
}
