#version 460

// The plume coverage mask (R8, added): nothing is covered.
layout(location = 0) out float outCoverage;

void main()
{
    outCoverage = 0.0;
}
