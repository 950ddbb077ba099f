#version 460
#extension GL_GOOGLE_include_directive : require
#include "Ocean.glsl"

// Each edge split so its pieces are about TessellationEdgeLengthPixels long on the screen, in up
// to 16 (each split point costs lavapipe dearly); a triangle wholly behind the camera is not split.
layout(vertices = 3) out;
layout(location = 0) in vec4 inPosition[];
layout(location = 0) out vec4 outPosition[];

vec2 ScreenPoint(vec3 position)
{
    vec4 clip = Global.ViewProjection * vec4(position, 1.0);
    return clip.xy / max(clip.w, 1e-3) * 0.5 * vec2(Global.ScreenSize);
}

void main()
{
    outPosition[gl_InvocationID] = inPosition[gl_InvocationID];
    if (gl_InvocationID == 0)
    {
        vec3 corners[3];
        float front = 0.0;
        for (int i = 0; i < 3; i++)
        {
            corners[i] = OceanSurface(OnSphere(inPosition[i])).xyz;
            front = max(front, (Global.ViewProjection * vec4(corners[i], 1.0)).w);
        }
        float edgePixels = max(Ocean.TessellationEdgeLengthPixels, 1.0);
        for (int i = 0; i < 3; i++)
        {
            vec3 a = corners[(i + 1) % 3];
            vec3 b = corners[(i + 2) % 3];
            float pixels = length(ScreenPoint(a) - ScreenPoint(b));
            gl_TessLevelOuter[i] = front > 0.0 ? clamp(pixels / edgePixels, 1.0, 16.0) : 1.0;
        }
        gl_TessLevelInner[0] = max(gl_TessLevelOuter[0], max(gl_TessLevelOuter[1], gl_TessLevelOuter[2]));
    }
}
