#version 460
#extension GL_GOOGLE_include_directive : require
#define PART_SELECTION_SET 4
#include "MeshIndirectFrag.glsl"
