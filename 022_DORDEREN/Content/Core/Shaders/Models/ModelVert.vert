#version 460
#extension GL_GOOGLE_include_directive : require
#include "ModelInputs.glsl"

layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec4 outColor;
layout(location = 2) out vec2 outUv;

void main()
{
    mat4 model = InstanceModel();
    gl_Position = Technique.Projection * Technique.View * model * vec4(inPosition, 1.0);
    outNormal = mat3(model) * inNormal;
    outColor = vec4(inInstanceData.rgb, 1.0);
    outUv = inUv;
}
