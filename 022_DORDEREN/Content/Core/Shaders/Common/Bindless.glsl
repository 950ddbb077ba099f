// The bindless texture set (BindlessTextureLibrary): sampled images at binding 0, samplers at
// binding 1, sampler 0 being linear and clamped. BINDLESS_SET is the set the pipeline puts it in.
#extension GL_EXT_nonuniform_qualifier : require
layout(set = BINDLESS_SET, binding = 0) uniform texture2D BindlessTextures[];
layout(set = BINDLESS_SET, binding = 1) uniform sampler BindlessSamplers[];

vec4 SampleBindless(int textureId, vec2 uv)
{
    return texture(sampler2D(BindlessTextures[nonuniformEXT(textureId)], BindlessSamplers[0]), uv);
}
