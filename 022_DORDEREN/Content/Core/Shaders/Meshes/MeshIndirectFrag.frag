#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_nonuniform_qualifier : require
// PartModelRenderer's colour layout: 1 the textures, 4 the selection mask, 5 the cascades, 7 the
// ambient occlusion.
#define BINDLESS_SET 1
#define PART_SELECTION_SET 4
#define CASCADE_SET 5
#define AO_SET 7
#include "MeshIndirectFrag.glsl"
