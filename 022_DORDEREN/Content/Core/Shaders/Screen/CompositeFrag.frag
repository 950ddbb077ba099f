#version 460

// Composites the HDR scene for display (CompositeData): exposure, a plain exponential tone curve,
// then the display gamma. The filmic curve's segments are passed but not used by this plain form.
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(push_constant) uniform Composite
{
    vec4 HableSegments[6];
    float HableInvW;
    float HableX0;
    float HableX1;
    float HablePad;
    uint TonemapperIndex;
    float TonemapExposure;
    float TonemapGamma;
    float Pad;
} composite;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    vec3 color = texture(scene, inUv).rgb * max(composite.TonemapExposure, 0.0);
    color = 1.0 - exp(-color);
    color = pow(color, vec3(1.0 / max(composite.TonemapGamma, 0.01)));
    outColor = vec4(color, 1.0);
}
