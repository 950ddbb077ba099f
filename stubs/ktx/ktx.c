/*
 * Replacement for libktx (KTX-Software), which no registry serves here. It implements the
 * functions that Ellatix.KtxApi imports for the texture loader and writer: KTX 1 and KTX 2 files
 * read from a file or from memory (eagerly or on LoadImageData), textures created with allocated
 * storage, image offsets, pitches and sizes, and KTX 2 files written without supercompression.
 * Supercompressed KTX 2 files (BasisLZ, zstd, zlib) are not decoded: BasisLZ/UASTC files report
 * that they need transcoding and TranscodeBasis answers KTX_UNSUPPORTED_FEATURE; zstd and zlib
 * files are refused when opened.
 *
 * The texture struct below is this replacement's own layout; Ellatix.KtxApi mirrors its public
 * part (up to pData). Image data of every level is kept level 0 first, then per level the layers,
 * faces and depth slices in order; KTX 1 rows keep their 4-byte padding.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "format_info.h"

#define EXPORT __attribute__((visibility("default")))

typedef enum {
    KTX_SUCCESS = 0,
    KTX_FILE_DATA_ERROR = 1,
    KTX_FILE_OPEN_FAILED = 3,
    KTX_FILE_UNEXPECTED_EOF = 7,
    KTX_FILE_WRITE_ERROR = 8,
    KTX_INVALID_OPERATION = 10,
    KTX_INVALID_VALUE = 11,
    KTX_OUT_OF_MEMORY = 13,
    KTX_UNKNOWN_FILE_FORMAT = 15,
    KTX_UNSUPPORTED_TEXTURE_TYPE = 16,
    KTX_UNSUPPORTED_FEATURE = 17,
} ktx_error_code;

enum { CLASS_KTX1 = 1, CLASS_KTX2 = 2 };
enum { CREATE_LOAD_IMAGE_DATA_BIT = 1 };
enum { SUPERCOMPRESSION_BASIS_LZ = 1 };

typedef struct {
    uint32_t flags, minBlocksX, minBlocksY, blockSizeInBits, blockWidth, blockHeight, blockDepth;
} ktx_format_size;

typedef struct {
    ktx_format_size formatSize;
} ktx_protected;

typedef struct {
    uint32_t classId;
    ktx_protected *protected_;
    bool isArray, isCubemap, isCompressed, generateMipmaps;
    uint32_t baseWidth, baseHeight, baseDepth, numDimensions, numLevels, numLayers, numFaces;
    uint32_t vkFormat, supercompressionScheme;
    size_t dataSize;
    uint8_t *pData;
    /* private: the whole source file, kept until the image data is loaded */
    uint8_t *source;
    size_t sourceSize;
    ktx_protected protected_storage;
} ktx_texture;

typedef struct {
    uint32_t glInternalformat, vkFormat;
    uint32_t *pDfd;
    uint32_t baseWidth, baseHeight, baseDepth, numDimensions, numLevels, numLayers, numFaces;
    bool isArray, generateMipmaps;
} ktx_create_info;

static const uint8_t ktx1_id[12] = {0xAB, 'K', 'T', 'X', ' ', '1', '1', 0xBB, '\r', '\n', 0x1A, '\n'};
static const uint8_t ktx2_id[12] = {0xAB, 'K', 'T', 'X', ' ', '2', '0', 0xBB, '\r', '\n', 0x1A, '\n'};

static uint32_t rd32(const uint8_t *p) { return (uint32_t)p[0] | ((uint32_t)p[1] << 8) | ((uint32_t)p[2] << 16) | ((uint32_t)p[3] << 24); }
static uint64_t rd64(const uint8_t *p) { return rd32(p) | ((uint64_t)rd32(p + 4) << 32); }
static void wr32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static void wr64(uint8_t *p, uint64_t v) { wr32(p, (uint32_t)v); wr32(p + 4, (uint32_t)(v >> 32)); }

static uint32_t mip(uint32_t v, uint32_t level) { uint32_t m = v >> level; return m < 1 ? 1 : m; }

/* OpenGL internal formats of KTX 1 files mapped to VkFormat numbers. */
static uint32_t vk_from_gl(uint32_t gl)
{
    static const uint32_t map[][2] = {
        {0x8229, 9}, {0x822B, 16}, {0x8051, 23}, {0x1907, 23}, {0x8058, 37}, {0x1908, 37},
        {0x8C41, 29}, {0x8C43, 43}, {0x822A, 70}, {0x822C, 77}, {0x805B, 91},
        {0x822D, 76}, {0x822F, 83}, {0x881A, 97}, {0x822E, 100}, {0x8230, 103}, {0x8815, 106}, {0x8814, 109},
        {0x83F0, 131}, {0x8C4C, 132}, {0x83F1, 133}, {0x8C4D, 134}, {0x83F2, 135}, {0x8C4E, 136},
        {0x83F3, 137}, {0x8C4F, 138}, {0x8DBB, 139}, {0x8DBC, 140}, {0x8DBD, 141}, {0x8DBE, 142},
        {0x8E8F, 143}, {0x8E8E, 144}, {0x8E8C, 145}, {0x8E8D, 146},
        {0x9274, 147}, {0x9275, 148}, {0x9278, 151}, {0x9279, 152},
    };
    for (size_t i = 0; i < sizeof map / sizeof map[0]; i++)
        if (map[i][0] == gl) return map[i][1];
    return 0;
}

static int element_size(const ktx_texture *t) { return (int)(t->protected_->formatSize.blockSizeInBits / 8); }

static size_t row_pitch(const ktx_texture *t, uint32_t level)
{
    const ktx_format_size *fs = &t->protected_->formatSize;
    size_t pitch = (size_t)((mip(t->baseWidth, level) + fs->blockWidth - 1) / fs->blockWidth) * element_size(t);
    if (t->classId == CLASS_KTX1) pitch = (pitch + 3) & ~(size_t)3;
    return pitch;
}

/* Size of one image: a face, a layer's face or a depth slice of a level. */
static size_t image_size(const ktx_texture *t, uint32_t level)
{
    const ktx_format_size *fs = &t->protected_->formatSize;
    return row_pitch(t, level) * ((mip(t->baseHeight, level) + fs->blockHeight - 1) / fs->blockHeight);
}

static size_t level_size(const ktx_texture *t, uint32_t level)
{
    return image_size(t, level) * t->numLayers * t->numFaces * mip(t->baseDepth, level);
}

static size_t level_offset(const ktx_texture *t, uint32_t level)
{
    size_t offset = 0;
    for (uint32_t l = 0; l < level; l++) offset += level_size(t, l);
    return offset;
}

/* Fills in the derived fields once the class, format and extents are set. */
static ktx_error_code finish_layout(ktx_texture *t)
{
    int bw, bh;
    if (t->vkFormat == 0 || t->vkFormat > 184) return KTX_UNSUPPORTED_TEXTURE_TYPE;
    int bytes = format_info((int)t->vkFormat, &bw, &bh);
    t->protected_ = &t->protected_storage;
    ktx_format_size *fs = &t->protected_->formatSize;
    fs->blockSizeInBits = (uint32_t)bytes * 8;
    fs->blockWidth = (uint32_t)bw;
    fs->blockHeight = (uint32_t)bh;
    fs->blockDepth = 1;
    fs->minBlocksX = fs->minBlocksY = 1;
    fs->flags = bw > 1 ? 2 : 0;
    t->isCompressed = bw > 1;
    t->isCubemap = t->numFaces == 6;
    if (t->numLevels == 0 || t->numLayers == 0 || (t->numFaces != 1 && t->numFaces != 6) || t->baseWidth == 0)
        return KTX_INVALID_VALUE;
    t->dataSize = level_offset(t, t->numLevels);
    return KTX_SUCCESS;
}

/* Copies the image data out of the kept source file into pData. */
static ktx_error_code load_images(ktx_texture *t)
{
    if (t->pData) return KTX_SUCCESS;
    if (!t->source) return KTX_INVALID_OPERATION;
    uint8_t *data = malloc(t->dataSize ? t->dataSize : 1);
    if (!data) return KTX_OUT_OF_MEMORY;
    const uint8_t *s = t->source;
    if (t->classId == CLASS_KTX2) {
        for (uint32_t l = 0; l < t->numLevels; l++) {
            const uint8_t *entry = s + 80 + 24 * (size_t)l;
            uint64_t offset = rd64(entry), length = rd64(entry + 8);
            if (length != level_size(t, l) || offset + length > t->sourceSize) { free(data); return KTX_FILE_DATA_ERROR; }
            memcpy(data + level_offset(t, l), s + offset, (size_t)length);
        }
    } else {
        size_t offset = 64 + rd32(s + 60);
        for (uint32_t l = 0; l < t->numLevels; l++) {
            size_t length = level_size(t, l);
            offset += 4;
            if (offset + length > t->sourceSize) { free(data); return KTX_FILE_UNEXPECTED_EOF; }
            memcpy(data + level_offset(t, l), s + offset, length);
            offset += (length + 3) & ~(size_t)3;
        }
    }
    t->pData = data;
    free(t->source);
    t->source = NULL;
    return KTX_SUCCESS;
}

/* Reads the header of a KTX 1 or KTX 2 file whose bytes the texture takes over. */
static ktx_error_code open_source(uint8_t *bytes, size_t size, uint32_t flags, ktx_texture **out)
{
    *out = NULL;
    ktx_texture *t = calloc(1, sizeof *t);
    if (!t) { free(bytes); return KTX_OUT_OF_MEMORY; }
    t->source = bytes;
    t->sourceSize = size;
    ktx_error_code rc;
    uint32_t width, height, depth, layers;
    if (size >= 80 && memcmp(bytes, ktx2_id, 12) == 0) {
        t->classId = CLASS_KTX2;
        t->vkFormat = rd32(bytes + 12);
        width = rd32(bytes + 20); height = rd32(bytes + 24); depth = rd32(bytes + 28); layers = rd32(bytes + 32);
        t->numFaces = rd32(bytes + 36);
        t->numLevels = rd32(bytes + 40) ? rd32(bytes + 40) : 1;
        t->supercompressionScheme = rd32(bytes + 44);
        if (size < 80 + 24 * (size_t)t->numLevels) { rc = KTX_FILE_UNEXPECTED_EOF; goto fail; }
        if (t->supercompressionScheme > SUPERCOMPRESSION_BASIS_LZ) { rc = KTX_UNSUPPORTED_FEATURE; goto fail; }
    } else if (size >= 64 && memcmp(bytes, ktx1_id, 12) == 0) {
        if (rd32(bytes + 12) != 0x04030201u) { rc = KTX_FILE_DATA_ERROR; goto fail; }
        t->classId = CLASS_KTX1;
        t->vkFormat = vk_from_gl(rd32(bytes + 28));
        width = rd32(bytes + 36); height = rd32(bytes + 40); depth = rd32(bytes + 44); layers = rd32(bytes + 48);
        t->numFaces = rd32(bytes + 52);
        t->numLevels = rd32(bytes + 56) ? rd32(bytes + 56) : 1;
    } else {
        rc = KTX_UNKNOWN_FILE_FORMAT;
        goto fail;
    }
    t->baseWidth = width;
    t->baseHeight = height ? height : 1;
    t->baseDepth = depth ? depth : 1;
    t->numDimensions = depth ? 3 : height ? 2 : 1;
    t->isArray = layers > 0;
    t->numLayers = layers ? layers : 1;
    if (t->supercompressionScheme == SUPERCOMPRESSION_BASIS_LZ || (t->classId == CLASS_KTX2 && t->vkFormat == 0)) {
        /* Basis data is kept as it is; only its transcoding would give it a layout. */
        t->protected_ = &t->protected_storage;
        *out = t;
        return KTX_SUCCESS;
    }
    if ((rc = finish_layout(t)) != KTX_SUCCESS) goto fail;
    if ((flags & CREATE_LOAD_IMAGE_DATA_BIT) && (rc = load_images(t)) != KTX_SUCCESS) goto fail;
    *out = t;
    return KTX_SUCCESS;
fail:
    free(t->source);
    free(t);
    return rc;
}

EXPORT ktx_error_code ktxTexture_CreateFromNamedFile(const char *path, uint32_t flags, ktx_texture **out)
{
    if (!path || !out) return KTX_INVALID_VALUE;
    *out = NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return KTX_FILE_OPEN_FAILED;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *bytes = size > 0 ? malloc((size_t)size) : NULL;
    if (!bytes || fread(bytes, 1, (size_t)size, f) != (size_t)size) {
        free(bytes);
        fclose(f);
        return KTX_FILE_UNEXPECTED_EOF;
    }
    fclose(f);
    return open_source(bytes, (size_t)size, flags, out);
}

EXPORT ktx_error_code ktxTexture2_CreateFromMemory(const uint8_t *data, size_t size, uint32_t flags, ktx_texture **out)
{
    if (!data || !size || !out) return KTX_INVALID_VALUE;
    *out = NULL;
    if (size < 12 || memcmp(data, ktx2_id, 12) != 0) return KTX_UNKNOWN_FILE_FORMAT;
    uint8_t *bytes = malloc(size);
    if (!bytes) return KTX_OUT_OF_MEMORY;
    memcpy(bytes, data, size);
    return open_source(bytes, size, flags, out);
}

EXPORT ktx_error_code ktxTexture2_Create(const ktx_create_info *info, int allocStorage, ktx_texture **out)
{
    if (!info || !out) return KTX_INVALID_VALUE;
    *out = NULL;
    if (info->numDimensions < 1 || info->numDimensions > 3 || (info->numFaces == 6 && info->baseWidth != info->baseHeight))
        return KTX_INVALID_OPERATION;
    ktx_texture *t = calloc(1, sizeof *t);
    if (!t) return KTX_OUT_OF_MEMORY;
    t->classId = CLASS_KTX2;
    t->vkFormat = info->vkFormat;
    t->baseWidth = info->baseWidth;
    t->baseHeight = info->baseHeight ? info->baseHeight : 1;
    t->baseDepth = info->baseDepth ? info->baseDepth : 1;
    t->numDimensions = info->numDimensions;
    t->numLevels = info->numLevels;
    t->numLayers = info->numLayers;
    t->numFaces = info->numFaces;
    t->isArray = info->isArray;
    t->generateMipmaps = info->generateMipmaps;
    ktx_error_code rc = finish_layout(t);
    if (rc == KTX_SUCCESS && allocStorage) {
        t->pData = calloc(1, t->dataSize ? t->dataSize : 1);
        if (!t->pData) rc = KTX_OUT_OF_MEMORY;
    }
    if (rc != KTX_SUCCESS) { free(t); return rc; }
    *out = t;
    return KTX_SUCCESS;
}

EXPORT void ktxTexture_Destroy(ktx_texture *t)
{
    if (!t) return;
    free(t->pData);
    free(t->source);
    free(t);
}

EXPORT uint8_t *ktxTexture_GetData(ktx_texture *t) { return t ? t->pData : NULL; }
EXPORT size_t ktxTexture_GetDataSize(ktx_texture *t) { return t ? t->dataSize : 0; }
EXPORT uint32_t ktxTexture_GetElementSize(ktx_texture *t) { return t ? (uint32_t)element_size(t) : 0; }
EXPORT uint32_t ktxTexture_GetVkFormat(ktx_texture *t) { return t ? t->vkFormat : 0; }

EXPORT uint32_t ktxTexture_GetRowPitch(ktx_texture *t, uint32_t level)
{
    return t && level < t->numLevels ? (uint32_t)row_pitch(t, level) : 0;
}

EXPORT size_t ktxTexture_GetImageSize(ktx_texture *t, uint32_t level)
{
    return t && level < t->numLevels ? image_size(t, level) : 0;
}

EXPORT ktx_error_code ktxTexture_GetImageOffset(ktx_texture *t, uint32_t level, uint32_t layer, uint32_t faceSlice, size_t *offset)
{
    if (!t || !offset) return KTX_INVALID_VALUE;
    uint32_t depth = mip(t->baseDepth, level);
    if (level >= t->numLevels || layer >= t->numLayers || faceSlice >= (t->numFaces == 6 ? 6 : depth))
        return KTX_INVALID_OPERATION;
    *offset = level_offset(t, level) + ((size_t)layer * t->numFaces * depth + faceSlice) * image_size(t, level);
    return KTX_SUCCESS;
}

EXPORT ktx_error_code ktxTexture_LoadImageData(ktx_texture *t, uint8_t *buffer, size_t bufferSize)
{
    if (!t) return KTX_INVALID_VALUE;
    if (buffer) {
        if (bufferSize < t->dataSize) return KTX_INVALID_VALUE;
        ktx_error_code rc = load_images(t);
        if (rc == KTX_SUCCESS) memcpy(buffer, t->pData, t->dataSize);
        return rc;
    }
    return load_images(t);
}

EXPORT bool ktxTexture_NeedsTranscoding(ktx_texture *t)
{
    return t && t->classId == CLASS_KTX2 && (t->supercompressionScheme == SUPERCOMPRESSION_BASIS_LZ || t->vkFormat == 0);
}

EXPORT ktx_error_code ktxTexture2_TranscodeBasis(ktx_texture *t, int outputFormat, int flags)
{
    (void)outputFormat; (void)flags;
    if (!t) return KTX_INVALID_VALUE;
    return ktxTexture_NeedsTranscoding(t) ? KTX_UNSUPPORTED_FEATURE : KTX_INVALID_OPERATION;
}

/* Writes a KTX 2 file: header, level index, a basic data format descriptor and the levels,
 * smallest first, each aligned to lcm(texel block size, 4). */
EXPORT ktx_error_code ktxTexture_WriteToNamedFile(ktx_texture *t, const char *path)
{
    if (!t || !path) return KTX_INVALID_VALUE;
    if (t->classId != CLASS_KTX2 || ktxTexture_NeedsTranscoding(t)) return KTX_UNSUPPORTED_FEATURE;
    ktx_error_code rc = load_images(t);
    if (rc != KTX_SUCCESS) return rc;

    const ktx_format_size *fs = &t->protected_->formatSize;
    uint32_t block = fs->blockSizeInBits / 8, align = block;
    while (align % 4) align += block;
    uint32_t srgb = (t->vkFormat == 15 || t->vkFormat == 22 || t->vkFormat == 29 || t->vkFormat == 36 || t->vkFormat == 43
                     || t->vkFormat == 50 || t->vkFormat == 57 || (t->vkFormat >= 131 && t->vkFormat <= 184 && t->vkFormat % 2 == 0));

    size_t index_end = 80 + 24 * (size_t)t->numLevels;
    size_t dfd_size = 4 + 24;
    size_t header_size = index_end + dfd_size;
    size_t offsets[64] = {0};
    if (t->numLevels > 64) return KTX_INVALID_VALUE;
    size_t end = header_size;
    for (int l = (int)t->numLevels - 1; l >= 0; l--) {
        end = (end + align - 1) / align * align;
        offsets[l] = end;
        end += level_size(t, (uint32_t)l);
    }

    uint8_t *file = calloc(1, end);
    if (!file) return KTX_OUT_OF_MEMORY;
    memcpy(file, ktx2_id, 12);
    wr32(file + 12, t->vkFormat);
    wr32(file + 16, t->isCompressed ? 1 : block);
    wr32(file + 20, t->baseWidth);
    wr32(file + 24, t->numDimensions >= 2 ? t->baseHeight : 0);
    wr32(file + 28, t->numDimensions == 3 ? t->baseDepth : 0);
    wr32(file + 32, t->isArray ? t->numLayers : 0);
    wr32(file + 36, t->numFaces);
    wr32(file + 40, t->numLevels);
    wr32(file + 44, 0);
    wr32(file + 48, (uint32_t)index_end);
    wr32(file + 52, (uint32_t)dfd_size);
    for (uint32_t l = 0; l < t->numLevels; l++) {
        uint8_t *entry = file + 80 + 24 * (size_t)l;
        wr64(entry, offsets[l]);
        wr64(entry + 8, level_size(t, l));
        wr64(entry + 16, level_size(t, l));
        memcpy(file + offsets[l], t->pData + level_offset(t, l), level_size(t, l));
    }
    /* Basic descriptor block: unspecified colour model, BT.709 primaries, linear or sRGB transfer. */
    uint8_t *dfd = file + index_end;
    wr32(dfd, (uint32_t)dfd_size);
    wr32(dfd + 4, 0);
    wr32(dfd + 8, (2u << 0) | (24u << 16));
    dfd[12] = 0;
    dfd[13] = 1;
    dfd[14] = srgb ? 2 : 1;
    dfd[15] = 0;
    dfd[16] = (uint8_t)(fs->blockWidth - 1);
    dfd[17] = (uint8_t)(fs->blockHeight - 1);
    dfd[20] = (uint8_t)block;

    FILE *f = fopen(path, "wb");
    if (!f) { free(file); return KTX_FILE_OPEN_FAILED; }
    int ok = fwrite(file, 1, end, f) == end;
    ok = (fclose(f) == 0) && ok;
    free(file);
    return ok ? KTX_SUCCESS : KTX_FILE_WRITE_ERROR;
}
