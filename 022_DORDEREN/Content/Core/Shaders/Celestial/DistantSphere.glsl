// The body's transform relative to the camera, scaled to its radius, and its diffuse texture.
layout(push_constant) uniform DistantSphere
{
    mat4 Model;
    int DiffuseTextureId;
} Sphere;
