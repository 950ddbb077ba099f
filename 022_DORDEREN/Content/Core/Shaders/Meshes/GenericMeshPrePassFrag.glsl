// The opaque pre-pass keeps each pixel's normal.
layout(location = 0) in vec3 inNormal;
layout(location = 0) out vec4 outNormal;

void main()
{
    outNormal = vec4(normalize(inNormal), 1.0);
}
