// A fixed light from above the camera: enough shading to read a shape.
vec3 FlatLit(vec3 color, vec3 normal)
{
    float light = 0.35 + 0.65 * max(dot(normalize(normal), normalize(vec3(0.3, 0.8, 0.5))), 0.0);
    return color * light;
}
