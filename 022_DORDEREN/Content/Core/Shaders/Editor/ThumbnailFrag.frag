#version 460
#extension GL_GOOGLE_include_directive : require
// The editor's part thumbnails (ThumbnailRenderer, after MeshIndirectVert): the part lit as the
// part models' pass lights it, opaque over the thumbnail's transparent clear. The tonemap data
// pushed to this stage is not read.
#include "../Meshes/MeshIndirectFrag.glsl"
