// One grid plane (GridPlaneData): the camera's foot on the plane relative to the camera and the
// disc's inner radius, its U axis and outer radius, its V axis and coarsest line spacing, the uv
// origin (the foot's plane coordinates wrapped by that spacing), the bound (the body's centre and
// SOI radius, 0 for none), two holes (a child's centre and SOI radius) and the colour; in metres.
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
