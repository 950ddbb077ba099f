// Terrain mesh generation (vertex preparation and finalisation, normals): in this plain form no
// terrain mesh is generated, and the planet shows as its distant sphere.
layout(local_size_x = 64) in;

void main()
{
}
