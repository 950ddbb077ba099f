/*
 * Replacement for the native "gli" library that Ellatix.GliApi (007) binds. gli is a header-only
 * C++ library and no registry serves the C wrapper the binding imports, so this file implements
 * the functions the texture loader calls: a texture object with gli's storage layout (layer, then
 * face, then mip level), DDS files read and written (legacy FourCC/mask headers and the DX10
 * extension header), and the per-level size, extent and pitch queries. Other containers (KMG,
 * KTX) are not read here: .ktx goes through the KTX replacement in stubs/ktx.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "format_info.h"

#define EXPORT __attribute__((visibility("default")))

typedef struct { int32_t x, y, z; } int3;
typedef struct { int32_t r, g, b, a; } swizzles;

enum { T_1D = 0, T_1D_ARRAY, T_2D, T_2D_ARRAY, T_3D, T_RECT, T_RECT_ARRAY, T_CUBE, T_CUBE_ARRAY };

typedef struct {
    int32_t target, format;
    int3 extent;
    int64_t layers, faces, levels;
    swizzles swz;
    uint8_t *data;
    int64_t size;
} texture;

static int is_compressed(int f) { int bw, bh; format_info(f, &bw, &bh); return bw > 1 || bh > 1; }

static int32_t mip(int32_t v, int64_t level) { int32_t m = v >> level; return m < 1 ? 1 : m; }

static int3 level_extent(const texture *t, int64_t level)
{
    int3 e = { mip(t->extent.x, level), mip(t->extent.y, level), mip(t->extent.z, level) };
    return e;
}

static int64_t level_row_pitch(const texture *t, int64_t level)
{
    int bw, bh, bytes = format_info(t->format, &bw, &bh);
    int3 e = level_extent(t, level);
    return (int64_t)((e.x + bw - 1) / bw) * bytes;
}

static int64_t level_size(const texture *t, int64_t level)
{
    int bw, bh;
    format_info(t->format, &bw, &bh);
    int3 e = level_extent(t, level);
    return level_row_pitch(t, level) * ((e.y + bh - 1) / bh) * e.z;
}

static int64_t image_chain_size(const texture *t)
{
    int64_t s = 0;
    for (int64_t l = 0; l < t->levels; l++) s += level_size(t, l);
    return s;
}

static int64_t image_offset(const texture *t, int64_t level, int64_t layer, int64_t face)
{
    int64_t offset = (layer * t->faces + face) * image_chain_size(t);
    for (int64_t l = 0; l < level; l++) offset += level_size(t, l);
    return offset;
}

static texture *alloc_texture(int target, int format, int3 extent, int64_t layers, int64_t faces, int64_t levels, swizzles swz)
{
    if (format <= 0 || format > 209 || extent.x <= 0 || extent.y <= 0 || extent.z <= 0 || layers <= 0 || faces <= 0 || levels <= 0)
        return NULL;
    texture *t = calloc(1, sizeof(texture));
    if (!t) return NULL;
    t->target = target; t->format = format; t->extent = extent;
    t->layers = layers; t->faces = faces; t->levels = levels; t->swz = swz;
    t->size = layers * faces * image_chain_size(t);
    t->data = calloc(1, (size_t)t->size);
    if (!t->data) { free(t); return NULL; }
    return t;
}

EXPORT texture *create(int target, int format, int3 extent, int64_t layers, int64_t faces, int64_t levels, swizzles swz)
{
    return alloc_texture(target, format, extent, layers, faces, levels, swz);
}

EXPORT void release(texture *t)
{
    if (!t) return;
    free(t->data);
    free(t);
}

/* ---- DDS ---- */

#define DDS_MAGIC 0x20534444u
#define FOURCC(a, b, c, d) ((uint32_t)(a) | ((uint32_t)(b) << 8) | ((uint32_t)(c) << 16) | ((uint32_t)(d) << 24))
#define DDSD_CAPS 0x1u
#define DDSD_HEIGHT 0x2u
#define DDSD_WIDTH 0x4u
#define DDSD_PITCH 0x8u
#define DDSD_PIXELFORMAT 0x1000u
#define DDSD_MIPMAPCOUNT 0x20000u
#define DDSD_LINEARSIZE 0x80000u
#define DDSD_DEPTH 0x800000u
#define DDPF_ALPHAPIXELS 0x1u
#define DDPF_ALPHA 0x2u
#define DDPF_FOURCC 0x4u
#define DDPF_RGB 0x40u
#define DDPF_LUMINANCE 0x20000u
#define DDSCAPS_COMPLEX 0x8u
#define DDSCAPS_TEXTURE 0x1000u
#define DDSCAPS_MIPMAP 0x400000u
#define DDSCAPS2_CUBEMAP 0x200u
#define DDSCAPS2_CUBEMAP_ALLFACES 0xFC00u
#define DDSCAPS2_VOLUME 0x200000u
#define DX10_MISC_TEXTURECUBE 0x4u

/* DXGI format number and gli format, for the formats a DDS file here can hold. */
static const int dxgi_map[][2] = {
    {2, 109}, {3, 107}, {4, 108}, {6, 106}, {7, 104}, {8, 105},
    {10, 97}, {11, 91}, {12, 95}, {13, 92}, {14, 96},
    {16, 103}, {17, 101}, {18, 102}, {24, 64}, {25, 68}, {26, 122},
    {28, 37}, {29, 43}, {30, 41}, {31, 38}, {32, 42},
    {34, 83}, {35, 77}, {36, 81}, {37, 78}, {38, 82},
    {40, 126}, {41, 100}, {42, 98}, {43, 99}, {45, 129},
    {49, 16}, {50, 20}, {51, 17}, {52, 21},
    {54, 76}, {55, 124}, {56, 70}, {57, 74}, {58, 71}, {59, 75},
    {61, 9}, {62, 13}, {63, 10}, {64, 14}, {65, 202}, {67, 123},
    {71, 133}, {72, 134}, {74, 135}, {75, 136}, {77, 137}, {78, 138},
    {80, 139}, {81, 140}, {83, 141}, {84, 142},
    {85, 4}, {86, 8}, {87, 44}, {88, 207}, {91, 50}, {93, 208},
    {95, 143}, {96, 144}, {98, 145}, {99, 146},
};

static int gli_from_dxgi(uint32_t dxgi)
{
    for (size_t i = 0; i < sizeof dxgi_map / sizeof dxgi_map[0]; i++)
        if ((uint32_t)dxgi_map[i][0] == dxgi) return dxgi_map[i][1];
    return 0;
}

static uint32_t dxgi_from_gli(int format)
{
    for (size_t i = 0; i < sizeof dxgi_map / sizeof dxgi_map[0]; i++)
        if (dxgi_map[i][1] == format) return (uint32_t)dxgi_map[i][0];
    return 0;
}

static int gli_from_fourcc(uint32_t fourcc)
{
    switch (fourcc) {
    case FOURCC('D', 'X', 'T', '1'): return 133;
    case FOURCC('D', 'X', 'T', '2'): case FOURCC('D', 'X', 'T', '3'): return 135;
    case FOURCC('D', 'X', 'T', '4'): case FOURCC('D', 'X', 'T', '5'): return 137;
    case FOURCC('A', 'T', 'I', '1'): case FOURCC('B', 'C', '4', 'U'): return 139;
    case FOURCC('B', 'C', '4', 'S'): return 140;
    case FOURCC('A', 'T', 'I', '2'): case FOURCC('B', 'C', '5', 'U'): return 141;
    case FOURCC('B', 'C', '5', 'S'): return 142;
    case 36: return 91;
    case 110: return 92;
    case 111: return 76;
    case 112: return 83;
    case 113: return 97;
    case 114: return 100;
    case 115: return 103;
    case 116: return 109;
    default: return 0;
    }
}

static int gli_from_masks(uint32_t flags, uint32_t bits, uint32_t r, uint32_t g, uint32_t b, uint32_t a)
{
    if (flags & DDPF_RGB) {
        if (bits == 32 && r == 0xffu && g == 0xff00u && b == 0xff0000u) return 37;
        if (bits == 32 && r == 0xff0000u && g == 0xff00u && b == 0xffu) return a ? 44 : 207;
        if (bits == 24 && r == 0xff0000u && g == 0xff00u && b == 0xffu) return 30;
        if (bits == 24 && r == 0xffu && g == 0xff00u && b == 0xff0000u) return 23;
        if (bits == 16 && r == 0xf800u && g == 0x7e0u && b == 0x1fu) return 4;
        if (bits == 16 && r == 0x7c00u && g == 0x3e0u && b == 0x1fu) return 8;
        if (bits == 32 && r == 0xffffu && g == 0xffff0000u) return 77;
        if (bits == 16 && r == 0xffffu) return 70;
        if (bits == 8 && r == 0xffu) return 9;
    }
    if (flags & DDPF_LUMINANCE) {
        if (bits == 8) return (flags & DDPF_ALPHAPIXELS) ? 0 : 201;
        if (bits == 16 && (flags & DDPF_ALPHAPIXELS)) return 203;
        if (bits == 16) return 204;
    }
    if ((flags & DDPF_ALPHA) && bits == 8) return 202;
    return 0;
}

static uint32_t rd32(const uint8_t *p) { return (uint32_t)p[0] | ((uint32_t)p[1] << 8) | ((uint32_t)p[2] << 16) | ((uint32_t)p[3] << 24); }
static void wr32(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); p[2] = (uint8_t)(v >> 16); p[3] = (uint8_t)(v >> 24); }

static texture *load_dds(const uint8_t *d, int64_t size)
{
    if (size < 128 || rd32(d) != DDS_MAGIC || rd32(d + 4) != 124) return NULL;
    uint32_t flags = rd32(d + 8), height = rd32(d + 12), width = rd32(d + 16), depth = rd32(d + 24);
    uint32_t mips = (flags & DDSD_MIPMAPCOUNT) && rd32(d + 28) ? rd32(d + 28) : 1;
    uint32_t pf_flags = rd32(d + 80), fourcc = rd32(d + 84), caps2 = rd32(d + 112);
    int64_t offset = 128, layers = 1, faces = 1;
    int format = 0, cube = (caps2 & DDSCAPS2_CUBEMAP) != 0, dim = 0;

    if ((pf_flags & DDPF_FOURCC) && fourcc == FOURCC('D', 'X', '1', '0')) {
        if (size < 148) return NULL;
        format = gli_from_dxgi(rd32(d + 128));
        dim = (int)rd32(d + 132);
        cube = (rd32(d + 136) & DX10_MISC_TEXTURECUBE) != 0;
        layers = rd32(d + 140) ? rd32(d + 140) : 1;
        offset = 148;
    } else if (pf_flags & DDPF_FOURCC) {
        format = gli_from_fourcc(fourcc);
    } else {
        format = gli_from_masks(pf_flags, rd32(d + 88), rd32(d + 92), rd32(d + 96), rd32(d + 100), rd32(d + 104));
    }
    if (!format || !width) return NULL;

    int3 extent = { (int32_t)width, height ? (int32_t)height : 1, 1 };
    int target;
    if (cube) {
        faces = 6;
        target = layers > 1 ? T_CUBE_ARRAY : T_CUBE;
    } else if ((caps2 & DDSCAPS2_VOLUME) || dim == 4) {
        extent.z = depth ? (int32_t)depth : 1;
        target = T_3D;
    } else if (dim == 2 || extent.y == 1) {
        target = layers > 1 ? T_1D_ARRAY : T_1D;
    } else {
        target = layers > 1 ? T_2D_ARRAY : T_2D;
    }

    swizzles swz = { 0, 1, 2, 3 };
    texture *t = alloc_texture(target, format, extent, layers, faces, mips, swz);
    if (!t) return NULL;
    if (size - offset < t->size) { release(t); return NULL; }
    memcpy(t->data, d + offset, (size_t)t->size);
    return t;
}

EXPORT texture *loadFromMemory(const uint8_t *data, int64_t size)
{
    if (!data || size <= 0) return NULL;
    return load_dds(data, size);
}

EXPORT texture *load(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *buf = size > 0 ? malloc((size_t)size) : NULL;
    texture *t = NULL;
    if (buf && fread(buf, 1, (size_t)size, f) == (size_t)size) t = load_dds(buf, size);
    free(buf);
    fclose(f);
    return t;
}

EXPORT uint8_t save(const texture *t, const char *path)
{
    if (!t || !path) return 0;
    size_t n = strlen(path);
    if (n < 4 || strcmp(path + n - 4, ".dds") != 0) return 0;
    uint32_t dxgi = dxgi_from_gli(t->format);
    if (!dxgi) return 0;

    uint8_t h[148] = {0};
    int mipmapped = t->levels > 1, cube = t->target == T_CUBE || t->target == T_CUBE_ARRAY, volume = t->target == T_3D;
    wr32(h, DDS_MAGIC);
    wr32(h + 4, 124);
    wr32(h + 8, DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PIXELFORMAT | DDSD_MIPMAPCOUNT
                | (is_compressed(t->format) ? DDSD_LINEARSIZE : DDSD_PITCH) | (volume ? DDSD_DEPTH : 0));
    wr32(h + 12, (uint32_t)t->extent.y);
    wr32(h + 16, (uint32_t)t->extent.x);
    wr32(h + 20, (uint32_t)(is_compressed(t->format) ? level_size(t, 0) : level_row_pitch(t, 0)));
    wr32(h + 24, volume ? (uint32_t)t->extent.z : 0);
    wr32(h + 28, (uint32_t)t->levels);
    wr32(h + 76, 32);
    wr32(h + 80, DDPF_FOURCC);
    wr32(h + 84, FOURCC('D', 'X', '1', '0'));
    wr32(h + 108, DDSCAPS_TEXTURE | (mipmapped || cube || t->layers > 1 ? DDSCAPS_COMPLEX : 0) | (mipmapped ? DDSCAPS_MIPMAP : 0));
    wr32(h + 112, (cube ? DDSCAPS2_CUBEMAP | DDSCAPS2_CUBEMAP_ALLFACES : 0) | (volume ? DDSCAPS2_VOLUME : 0));
    wr32(h + 128, dxgi);
    wr32(h + 132, volume ? 4 : (t->target == T_1D || t->target == T_1D_ARRAY) ? 2 : 3);
    wr32(h + 136, cube ? DX10_MISC_TEXTURECUBE : 0);
    wr32(h + 140, (uint32_t)t->layers);

    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = fwrite(h, 1, sizeof h, f) == sizeof h && fwrite(t->data, 1, (size_t)t->size, f) == (size_t)t->size;
    ok = (fclose(f) == 0) && ok;
    return (uint8_t)ok;
}

/* ---- queries ---- */

EXPORT uint8_t *data(const texture *t) { return t ? t->data : NULL; }
EXPORT int64_t size(const texture *t) { return t ? t->size : 0; }
EXPORT int32_t format(const texture *t) { return t ? t->format : 0; }
EXPORT int64_t layers(const texture *t) { return t ? t->layers : 0; }
EXPORT int64_t levels(const texture *t) { return t ? t->levels : 0; }
EXPORT int64_t faces(const texture *t) { return t ? t->faces : 0; }
EXPORT int32_t target(const texture *t) { return t ? t->target : 0; }

EXPORT uint8_t *imagedata(const texture *t, int64_t level, int64_t layer, int64_t face)
{
    if (!t || level < 0 || level >= t->levels || layer < 0 || layer >= t->layers || face < 0 || face >= t->faces) return NULL;
    return t->data + image_offset(t, level, layer, face);
}

EXPORT int64_t levelsize(const texture *t, int64_t level)
{
    return t && level >= 0 && level < t->levels ? level_size(t, level) : 0;
}

EXPORT int3 extent(const texture *t, int64_t level)
{
    int3 zero = {0, 0, 0};
    return t && level >= 0 && level < t->levels ? level_extent(t, level) : zero;
}

EXPORT int32_t rowpitch(const texture *t, int64_t level)
{
    return t && level >= 0 && level < t->levels ? (int32_t)level_row_pitch(t, level) : 0;
}
