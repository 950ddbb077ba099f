// One grid plane (GridPlaneData): the plane's foot relative to the camera and its inner radius,
// its U axis and outer radius, its V axis, the uv origin, bounds, two holes and the colour.
layout(push_constant) uniform GridPlane
{
    vec4 FootEgoInnerRadius;
    vec4 PlaneUOuterRadius;
    vec4 PlaneVCoarsestMod;
    vec4 UvOrigin;
    vec4 BoundCenterRadius;
    vec4 Hole0CenterRadius;
    vec4 Hole1CenterRadius;
    vec4 Color;
} Plane;
