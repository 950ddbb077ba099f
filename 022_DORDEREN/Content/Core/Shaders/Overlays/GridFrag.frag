#version 460
#extension GL_GOOGLE_include_directive : require
#include "GridPlane.glsl"

// The scene's depth (GridPass' set 1), reverse Z: nearer is greater.
layout(set = 1, binding = 0) uniform sampler2D sceneDepth;

layout(location = 0) in vec2 inPlaneOffset;
layout(location = 1) in vec3 inPositionEgo;
layout(location = 0) out vec4 outColor;

// Lines of one spacing at least this many pixels apart; a power of ten finer fades in above it.
const float MIN_LINE_PIXELS = 8.0;
const float LOG2_10 = 3.32192809;

// One-pixel-wide lines every spacing along both axes; footprint is the uv's change over a pixel
// (taken once: a 2×2 quad's pixels may pick different spacings).
float Lines(vec2 uv, vec2 footprint, float spacing)
{
    vec2 cell = abs(fract(uv / spacing - 0.5) - 0.5) * spacing / max(footprint, vec2(1e-6));
    return 1.0 - min(min(cell.x, cell.y), 1.0);
}

bool Inside(vec4 sphere)
{
    return sphere.w > 0.0 && distance(inPositionEgo, sphere.xyz) < sphere.w;
}

// Powers of ten by the pixel's footprint, up to the plane's coarsest spacing; premultiplied colour,
// fading towards the disc's rim, none outside the body's SOI, inside a child's or behind the scene.
void main()
{
    vec2 uv = Plane.UvOrigin.xy + inPlaneOffset;
    vec2 footprint = fwidth(uv);
    float lod = log2(max(max(footprint.x, footprint.y) * MIN_LINE_PIXELS, 1e-6)) / LOG2_10;
    float level = min(ceil(lod), log2(Plane.PlaneVCoarsestMod.w) / LOG2_10 - 1.0);
    float fine = exp2(level * LOG2_10);
    float line = max(Lines(uv, footprint, fine) * clamp(level - lod, 0.0, 1.0), Lines(uv, footprint, fine * 10.0));

    bool hidden = (Plane.BoundCenterRadius.w > 0.0 && !Inside(Plane.BoundCenterRadius))
        || Inside(Plane.Hole0CenterRadius) || Inside(Plane.Hole1CenterRadius)
        || texelFetch(sceneDepth, ivec2(gl_FragCoord.xy), 0).r > gl_FragCoord.z;
    float rim = 1.0 - smoothstep(0.5, 1.0, length(inPlaneOffset) / Plane.PlaneUOuterRadius.w);
    float alpha = hidden ? 0.0 : Plane.Color.a * line * rim;
    outColor = vec4(Plane.Color.rgb * alpha, alpha);
}
