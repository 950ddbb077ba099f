#version 460

// The exhaust plumes' bounding boxes. Their pipeline layout comes with the exhaust renderer's
// constructor, which the game does not have yet, so no camera is bound: in this plain form a
// plume covers no pixel.
layout(location = 0) in vec3 inPosition;

void main()
{
    gl_Position = vec4(0.0, 0.0, 0.0, 1.0);
}
