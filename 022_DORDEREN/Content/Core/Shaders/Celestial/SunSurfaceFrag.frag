#version 460

// The Sun's surface as plain emission: one bright warm white, unlit, with no limb, granulation or
// corona; the composite's tone curve takes it to white.
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(vec3(1.0, 0.95, 0.85) * 20.0, 1.0);
}
