#version 460

// Edge detection of the anti-aliasing: in this plain form no edge is found, so no shape candidate
// is queued and the image stays as it is.
layout(local_size_x = 8, local_size_y = 8) in;

void main()
{
}
