#version 460

// The sun's glare, in two targets that a later pass merges over the scene: in this plain form the
// sun casts none.
layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outGlare;
layout(location = 1) out vec4 outGlareHalo;

void main()
{
    outGlare = vec4(0.0);
    outGlareHalo = vec4(0.0);
}
