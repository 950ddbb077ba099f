#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Lighting.glsl"

// The terrain's vertex colour lit by a fixed light.
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec4 inColor;
layout(location = 0) out vec4 outColor;

void main()
{
    vec3 albedo = dot(inColor.rgb, vec3(1.0)) > 0.0 ? inColor.rgb : vec3(0.5);
    outColor = vec4(FlatLit(albedo, inNormal), 1.0);
}
