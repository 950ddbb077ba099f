// The direction, relative to the camera, of the view ray through a pixel.
vec3 ViewRayDirection(vec2 fragCoord)
{
    vec2 ndc = fragCoord / vec2(Global.ScreenSize) * 2.0 - 1.0;
    vec4 viewPoint = Global.InverseProjection * vec4(ndc, 1.0, 1.0);
    return normalize(mat3(Global.InverseView) * (viewPoint.xyz / viewPoint.w));
}

// How far a ray from the camera runs inside a sphere, 0 when it misses.
float ChordLength(vec3 direction, vec3 center, float radius)
{
    float along = dot(center, direction);
    float missSquared = dot(center, center) - along * along;
    float halfChord = radius * radius - missSquared;
    if (halfChord <= 0.0)
        return 0.0;
    halfChord = sqrt(halfChord);
    return max(along + halfChord, 0.0) - max(along - halfChord, 0.0);
}
