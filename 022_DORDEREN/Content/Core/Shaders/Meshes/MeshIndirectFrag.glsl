#include "../Common/Lighting.glsl"

// A light grey surface. The part models' pipelines (CASCADE_SET defined: PartModelRenderer's
// layout) light it with the scene's light (SceneLighting.glsl), the Sun while the PBR push
// constants' sun bit (8) is set; other pipelines by a fixed light. With PART_SELECTION_SET defined
// (the part models' pipelines, whose set 4 is PartSelectedRenderer's mask) the selected part's
// pixels are marked in the mask, past the depth test only, for the highlight to outline.
#ifdef PART_SELECTION_SET
layout(early_fragment_tests) in;
layout(set = PART_SELECTION_SET, binding = 0, r8) uniform writeonly image2D selectionMask;
layout(location = 2) flat in int inStateBits;
// PartModelModule's StateBit.Selected.
const int STATE_SELECTED = 1 << 3;
#endif
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec2 inUv;
#ifdef CASCADE_SET
#include "../Common/Global.glsl"
#include "../Common/SceneLighting.glsl"
layout(location = 3) in vec3 inPositionEgo;
layout(push_constant) uniform PbrFlags { uint Flags; } pbr;
const uint PBR_SUN = 8u;
#endif
layout(location = 0) out vec4 outColor;

void main()
{
#ifdef CASCADE_SET
    outColor = vec4(SceneLit(vec3(0.7), normalize(inNormal), inPositionEgo, (pbr.Flags & PBR_SUN) != 0u), 1.0);
#else
    outColor = vec4(FlatLit(vec3(0.7), inNormal), 1.0);
#endif
#ifdef PART_SELECTION_SET
    if ((inStateBits & STATE_SELECTED) != 0)
        imageStore(selectionMask, ivec2(gl_FragCoord.xy), vec4(1.0));
#endif
}
