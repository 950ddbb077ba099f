#version 460

// An occluder covers its rectangle fully.
layout(location = 0) out vec4 outCoverage;

void main()
{
    outCoverage = vec4(1.0);
}
