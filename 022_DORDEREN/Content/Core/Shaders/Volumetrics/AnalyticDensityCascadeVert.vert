#version 460

// Trail segments' density splatted into the trail shadow cascades: in this plain form a segment
// covers no pixel, so the cascades keep the zero density they are cleared to.
void main()
{
    gl_Position = vec4(0.0, 0.0, 0.0, 1.0);
}
