#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// One model matrix and colour per instance (GizmoParent.RenderInstanceData).
struct Instance { mat4 Model; vec4 Color; };
layout(set = 1, binding = 0) readonly buffer Instances { Instance instances[]; };

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inUv;

layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec4 outColor;
layout(location = 2) out vec2 outUv;

void main()
{
    Instance instance = instances[gl_InstanceIndex];
    gl_Position = Global.ViewProjection * instance.Model * vec4(inPosition, 1.0);
    outNormal = mat3(instance.Model) * inNormal;
    outColor = instance.Color;
    outUv = inUv;
}
