#define GLOBAL_SET 1
#include "../Common/Global.glsl"
#include "ClutterInstance.glsl"

layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;

void main()
{
    mat4 transform = ClutterTransform();
    gl_Position = Global.ViewProjection * transform * vec4(inPosition, 1.0);
    outNormal = mat3(transform) * inNormal;
    outUv = inUv;
}
