#version 460

// An opaque box in the colour packed in the instance's first word.
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = unpackUnorm4x8(inData0.x);
}
