#version 460

// Copies the image at binding 0; with MULTISAMPLING the image is multisampled and each sample is
// copied to its own sample.
#ifdef MULTISAMPLING
layout(set = 0, binding = 0) uniform sampler2DMS source;
#else
layout(set = 0, binding = 0) uniform sampler2D source;
#endif

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
#ifdef MULTISAMPLING
    outColor = texelFetch(source, ivec2(gl_FragCoord.xy), gl_SampleID);
#else
    outColor = texelFetch(source, ivec2(gl_FragCoord.xy), 0);
#endif
}
