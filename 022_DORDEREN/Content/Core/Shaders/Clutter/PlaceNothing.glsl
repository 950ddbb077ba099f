// The ground clutter compute passes (cell generation, collision points, culling, render
// preparation, LOD prefix sums, reordering, indirect draw commands): in this plain form no clutter
// is placed, so every indirect draw keeps the zero instance count its template starts with.
layout(local_size_x = 64) in;

void main()
{
}
