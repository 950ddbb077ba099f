#define INSTANCE_LOCATION 6
#include "ModelInputs.glsl"

// Skinned meshes, drawn in their bind pose in this plain form.
layout(location = 4) in vec4 inSkinWeights;
layout(location = 5) in ivec4 inSkinIndices;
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
