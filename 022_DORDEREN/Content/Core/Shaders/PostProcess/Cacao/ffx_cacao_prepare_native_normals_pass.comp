#version 460

// Ambient occlusion, second pass: the pre-pass normals (relative to the camera's world axes),
// deinterleaved as the depths are, turned into the view space the generation works in (x right,
// y up, z away from the camera). Where nothing was drawn the normal stays zero.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 1) uniform texture2D sourceNormals;
layout(set = 0, binding = 1000) uniform sampler pointClamp;
layout(set = 0, binding = 2000, rgba8_snorm) uniform writeonly image2DArray normals;
// CacaoConstants up to NormalsWorldToViewspaceMatrix (byte 624), std140.
layout(set = 0, binding = 3000) uniform Constants
{
    vec4 Head[7];
    vec4 PatternRotScaleMatrices[20];
    vec4 Middle[4];
    vec4 PerPassFullResUVOffset[4];
    vec4 Tail[4];
    mat4 NormalsWorldToViewspaceMatrix;
} cacao;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = textureSize(sampler2D(sourceNormals, pointClamp), 0);
    if (any(greaterThanEqual(texel * 2, size)))
        return;
    for (int layer = 0; layer < 4; layer++)
    {
        ivec2 pixel = min(texel * 2 + ivec2(layer % 2, layer / 2), size - 1);
        vec3 normal = texelFetch(sampler2D(sourceNormals, pointClamp), pixel, 0).xyz;
        vec3 viewNormal = dot(normal, normal) > 0.25 ? normalize((cacao.NormalsWorldToViewspaceMatrix * vec4(normal, 0.0)).xyz) : vec3(0.0);
        imageStore(normals, ivec3(texel, layer), vec4(viewNormal, 0.0));
    }
}
