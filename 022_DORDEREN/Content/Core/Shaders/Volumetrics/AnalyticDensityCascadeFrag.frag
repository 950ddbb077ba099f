#version 460

// The two accumulated density sums (added): nothing is added.
layout(location = 0) out vec4 outSums;
layout(location = 1) out vec4 outFourthSum;

void main()
{
    outSums = vec4(0.0);
    outFourthSum = vec4(0.0);
}
