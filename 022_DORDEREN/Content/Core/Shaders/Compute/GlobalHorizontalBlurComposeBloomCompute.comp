#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaussianBloom.glsl"

// BloomRenderer's second pass: the blur image blurred horizontally and composed into the scene,
// the scene times BlurOriginalScalar plus the blur times BlurScalar.
void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, imageSize(Scene))))
        return;
    vec3 blur = Blurred(texel, ivec2(1, 0), false);
    vec4 scene = imageLoad(Scene, texel);
    imageStore(Scene, texel, vec4(scene.rgb * Bloom.BlurOriginalScalar + blur * Bloom.BlurScalar, scene.a));
}
