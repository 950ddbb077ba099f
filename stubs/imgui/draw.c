/*
 * The ImGui replacement's drawing: draw lists at 009's ImDrawList layout filled with triangles for
 * shapes, text and images under a clip rect stack, and the font atlas: each font's TrueType file
 * rasterized with Debian's stb_truetype (libstb) into one RGBA32 texture that the backend creates
 * from its ImTextureData; a white block in it serves the filled shapes.
 */
#include "imgui_stub.h"
#include <stb/stb_truetype.h>

typedef struct { vec2 pos, uv; uint32_t col; } Vert;
typedef struct { vec4 clip; TexRef tex; uint32_t vtx_offset, idx_offset, elem_count, pad; void *cb, *cb_data; int cb_size, cb_offset; } Cmd;

enum {
    DL_CMDS = 0, DL_IDX = 16, DL_VTX = 32, DL_SHARED = 56, DL_CLIPS = 160,
    TEX_SIZE = 0x58, TEX_UNIQUE_ID = 0, TEX_STATUS = 4, TEX_WIDTH = 0x1C, TEX_HEIGHT = 0x20, TEX_BPP = 0x24,
    TEX_PIXELS = 0x28, TEX_USED_RECT = 0x30, TEX_UPDATE_RECT = 0x38,
    TS_OK = 0, TS_DESTROYED = 1, TS_WANT_CREATE = 2, TS_WANT_UPDATES = 3, TS_WANT_DESTROY = 4,
    ATLAS_WIDTH = 1024, EXTRA_GLYPHS = 12, GLYPHS = 224 + EXTRA_GLYPHS, FONT_CONTAINER_ATLAS = 8,
    DF_ROUND_ALL = 0xF0, DF_ROUND_NONE = 0x100,
};

/* Latin-1 is baked, and these few characters the game writes beyond it. */
static const uint32_t extra_glyphs[EXTRA_GLYPHS] = { 0x2013, 0x2014, 0x2022, 0x2026, 0x2192, 0x2500, 0x2514, 0x251C, 0x0394, 0x03A9, 0x03C9, 0xFFFD };

typedef struct { float x0, y0, x1, y1, u0, v0, u1, v1, advance; int w, h, index; } Glyph;
typedef struct { float size, scale; unsigned char *ttf; stbtt_fontinfo info; Glyph glyphs[GLYPHS]; } FontData;
typedef struct { char *tex, *retired; int dirty, next_id; Vec dead_fonts; vec2 white; } Atlas;

#define FD(font) ((FontData *)((font) + FONT_SIZE))
#define AT(atlas) ((Atlas *)((atlas) + ATLAS_SIZE))
#define LIST(dl, off) ((Vec *)((dl) + (off)))

void *vec_add(Vec *v, int elem_size, int n)
{
    if (v->size + n > v->cap) { v->cap = (v->size + n) * 2; v->data = realloc(v->data, (size_t)v->cap * elem_size); }
    v->size += n;
    return v->data + (size_t)(v->size - n) * elem_size;
}

/* ---- fonts and the atlas ---- */

static int glyph_slot(uint32_t c)
{
    if (c >= 32 && c < 256) return (int)c - 32;
    for (int i = 0; i < EXTRA_GLYPHS; i++) if (extra_glyphs[i] == c) return 224 + i;
    return '?' - 32;
}

static char *add_font(char *atlas, const char *filename, float size)
{
    FILE *file = filename ? fopen(filename, "rb") : NULL;
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *ttf = malloc(length > 0 ? length : 1);
    int read = length > 0 && fread(ttf, 1, length, file) == (size_t)length;
    fclose(file);
    char *font = calloc(1, FONT_SIZE + sizeof(FontData));
    FontData *d = FD(font);
    if (!read || !stbtt_InitFont(&d->info, ttf, stbtt_GetFontOffsetForIndex(ttf, 0))) { free(ttf); free(font); return NULL; }
    d->ttf = ttf;
    d->size = size;
    d->scale = stbtt_ScaleForPixelHeight(&d->info, size);
    int ascent, descent, gap;
    stbtt_GetFontVMetrics(&d->info, &ascent, &descent, &gap);
    float baseline = roundf(ascent * d->scale);
    for (int i = 0; i < GLYPHS; i++) {
        Glyph *g = &d->glyphs[i];
        int advance, bearing, x0, y0, x1, y1;
        g->index = stbtt_FindGlyphIndex(&d->info, i < 224 ? (int)i + 32 : (int)extra_glyphs[i - 224]);
        stbtt_GetGlyphHMetrics(&d->info, g->index, &advance, &bearing);
        stbtt_GetGlyphBitmapBox(&d->info, g->index, d->scale, d->scale, &x0, &y0, &x1, &y1);
        g->advance = advance * d->scale;
        g->x0 = x0; g->y0 = y0 + baseline; g->x1 = x1; g->y1 = y1 + baseline;
        g->w = x1 - x0; g->h = y1 - y0;
    }
    F(font, FONT_CONTAINER_ATLAS, char *) = atlas;
    F(font, FONT_LEGACY_SIZE, float) = size;
    *(char **)vec_add((Vec *)(atlas + ATLAS_FONTS), sizeof(char *), 1) = font;
    AT(atlas)->dirty = 1;
    F(atlas, ATLAS_TEX_IS_BUILT, b8) = 0;
    return font;
}

/* ImGui's built-in font is not had: DejaVu Sans Mono (Debian's fonts-dejavu-core) stands for it. */
static char *add_default_font(char *atlas, float size)
{
    return add_font(atlas, "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", size > 0 ? size : 13.0f);
}

API char *ImFontAtlas_AddFontDefault(char *atlas, const char *config)
{
    return add_default_font(atlas, config ? F(config, FONT_CONFIG_SIZE_PIXELS, float) : 0);
}

API char *ImFontAtlas_AddFontFromFileTTF(char *atlas, const char *filename, float size_pixels, const char *config, const void *glyph_ranges)
{
    (void)glyph_ranges;
    float size = size_pixels > 0 ? size_pixels : config ? F(config, FONT_CONFIG_SIZE_PIXELS, float) : 0;
    return add_font(atlas, filename, size > 0 ? size : 13.0f);
}

/* Cleared fonts stay readable until the next frame, as the frame may still hold them. */
API void ImFontAtlas_Clear(char *atlas)
{
    Vec *fonts = (Vec *)(atlas + ATLAS_FONTS);
    for (int i = 0; i < fonts->size; i++) *(char **)vec_add(&AT(atlas)->dead_fonts, sizeof(char *), 1) = ((char **)fonts->data)[i];
    fonts->size = 0;
    AT(atlas)->dirty = 1;
    F(atlas, ATLAS_TEX_IS_BUILT, b8) = 0;
}

char *atlas_new(void) { return calloc(1, ATLAS_SIZE + sizeof(Atlas)); }

char *atlas_default_font(char *atlas)
{
    Vec *fonts = (Vec *)(atlas + ATLAS_FONTS);
    return fonts->size ? ((char **)fonts->data)[0] : add_default_font(atlas, 0);
}

static void free_fonts(Vec *fonts)
{
    for (int i = 0; i < fonts->size; i++) { char *font = ((char **)fonts->data)[i]; free(FD(font)->ttf); free(font); }
    fonts->size = 0;
}

/* Packs every font's glyphs in rows under a 3x3 white block and rasterizes them; the texture is
   updated in place when they fit it, else a new one replaces it. */
static void atlas_build(char *atlas)
{
    Atlas *a = AT(atlas);
    if (!a->dirty && a->tex) return;
    Vec *fonts = (Vec *)(atlas + ATLAS_FONTS);
    int x = 4, y = 0, row = 4, height = 64;
    for (int f = 0; f < fonts->size; f++)
        for (int i = 0; i < GLYPHS; i++) {
            Glyph *g = &FD(((char **)fonts->data)[f])->glyphs[i];
            if (g->w <= 0 || g->h <= 0) continue;
            if (x + g->w + 1 > ATLAS_WIDTH) { x = 0; y += row; row = 0; }
            g->u0 = x; g->v0 = y;
            x += g->w + 1;
            if (g->h + 1 > row) row = g->h + 1;
        }
    while (height < y + row) height *= 2;
    char *tex = a->tex;
    if (tex && F(tex, TEX_HEIGHT, int) < height) {
        if (a->retired) F(a->retired, TEX_STATUS, int) = TS_WANT_DESTROY;
        a->retired = tex;
        tex = NULL;
    }
    if (!tex) {
        tex = calloc(1, TEX_SIZE);
        F(tex, TEX_UNIQUE_ID, int) = ++a->next_id;
        F(tex, TEX_STATUS, int) = TS_WANT_CREATE;
        F(tex, TEX_WIDTH, int) = ATLAS_WIDTH;
        F(tex, TEX_HEIGHT, int) = height;
        F(tex, TEX_BPP, int) = 4;
        F(tex, TEX_PIXELS, unsigned char *) = malloc((size_t)ATLAS_WIDTH * height * 4);
    } else if (F(tex, TEX_STATUS, int) == TS_OK) F(tex, TEX_STATUS, int) = TS_WANT_UPDATES;
    height = F(tex, TEX_HEIGHT, int);
    uint16_t rect[4] = { 0, 0, ATLAS_WIDTH, (uint16_t)height };
    memcpy(tex + TEX_USED_RECT, rect, 8);
    memcpy(tex + TEX_UPDATE_RECT, rect, 8);
    unsigned char *alpha = calloc((size_t)ATLAS_WIDTH * height, 1);
    for (int r = 0; r < 3; r++) memset(alpha + r * ATLAS_WIDTH, 255, 3);
    for (int f = 0; f < fonts->size; f++) {
        FontData *d = FD(((char **)fonts->data)[f]);
        for (int i = 0; i < GLYPHS; i++) {
            Glyph *g = &d->glyphs[i];
            if (g->w <= 0 || g->h <= 0) continue;
            int gx = (int)g->u0, gy = (int)g->v0;
            stbtt_MakeGlyphBitmap(&d->info, alpha + gy * ATLAS_WIDTH + gx, g->w, g->h, ATLAS_WIDTH, d->scale, d->scale, g->index);
            g->u0 = (float)gx / ATLAS_WIDTH; g->v0 = (float)gy / height;
            g->u1 = (float)(gx + g->w) / ATLAS_WIDTH; g->v1 = (float)(gy + g->h) / height;
        }
    }
    unsigned char *pixels = F(tex, TEX_PIXELS, unsigned char *);
    for (size_t i = 0; i < (size_t)ATLAS_WIDTH * height; i++) {
        memset(pixels + i * 4, 255, 3);
        pixels[i * 4 + 3] = alpha[i];
    }
    free(alpha);
    a->white = V2(1.5f / ATLAS_WIDTH, 1.5f / height);
    a->tex = tex;
    a->dirty = 0;
    F(atlas, ATLAS_TEX_IS_BUILT, b8) = 1;
}

/* A texture replaced in the last frame is let go, as no list draws with it any more. */
void atlas_new_frame(char *atlas)
{
    Atlas *a = AT(atlas);
    free_fonts(&a->dead_fonts);
    if (a->retired) F(a->retired, TEX_STATUS, int) = TS_WANT_DESTROY;
    a->retired = NULL;
}

/* The context's texture list: the atlas's texture (and one being replaced) in, destroyed ones out. */
void atlas_textures(char *atlas, Vec *textures)
{
    Atlas *a = AT(atlas);
    atlas_build(atlas);
    int n = 0, has_tex = 0, has_retired = 0;
    for (int i = 0; i < textures->size; i++) {
        char *t = ((char **)textures->data)[i];
        if (F(t, TEX_STATUS, int) == TS_DESTROYED && t != a->tex && t != a->retired) {
            free(F(t, TEX_PIXELS, void *));
            free(t);
            continue;
        }
        has_tex |= t == a->tex;
        has_retired |= t == a->retired;
        ((char **)textures->data)[n++] = t;
    }
    textures->size = n;
    if (a->retired && !has_retired) *(char **)vec_add(textures, sizeof(char *), 1) = a->retired;
    if (!has_tex) *(char **)vec_add(textures, sizeof(char *), 1) = a->tex;
}

void atlas_free(char *atlas)
{
    Atlas *a = AT(atlas);
    Vec *fonts = (Vec *)(atlas + ATLAS_FONTS);
    free_fonts(fonts);
    free_fonts(&a->dead_fonts);
    free(fonts->data);
    free(a->dead_fonts.data);
    for (int i = 0; i < 2; i++) {
        char *t = i ? a->retired : a->tex;
        if (t) { free(F(t, TEX_PIXELS, void *)); free(t); }
    }
    free(atlas);
}

API void *ImTextureData_GetPixels(char *tex) { return F(tex, TEX_PIXELS, void *); }
API int ImTextureData_GetSizeInBytes(char *tex) { return F(tex, TEX_WIDTH, int) * F(tex, TEX_HEIGHT, int) * F(tex, TEX_BPP, int); }
API void ImTextureData_SetTexID(char *tex, uint64_t id) { F(tex, 0x10, uint64_t) = id; }
API void ImTextureData_SetStatus(char *tex, int status) { F(tex, TEX_STATUS, int) = status; }

/* ---- draw lists ---- */

void dl_reset(char *dl, char *atlas, vec4 clip)
{
    LIST(dl, DL_CMDS)->size = LIST(dl, DL_IDX)->size = LIST(dl, DL_VTX)->size = LIST(dl, DL_CLIPS)->size = 0;
    F(dl, DL_SHARED, char *) = atlas;
    *(vec4 *)vec_add(LIST(dl, DL_CLIPS), sizeof(vec4), 1) = clip;
}

void dl_free(char *dl)
{
    if (!dl) return;
    for (int off = DL_CMDS; off <= DL_VTX; off += 16) free(LIST(dl, off)->data);
    free(LIST(dl, DL_CLIPS)->data);
    free(dl);
}

/* A list draws when it holds an element; a last command left empty is dropped. */
int dl_empty(char *dl)
{
    Vec *cmds = LIST(dl, DL_CMDS);
    if (cmds->size && !((Cmd *)cmds->data)[cmds->size - 1].elem_count) cmds->size--;
    return !cmds->size;
}

vec4 dl_clip(char *dl)
{
    Vec *clips = LIST(dl, DL_CLIPS);
    return clips->size ? ((vec4 *)clips->data)[clips->size - 1] : (vec4){ -8192, -8192, 8192, 8192 };
}

void dl_push_clip(char *dl, vec2 a, vec2 b, int intersect)
{
    vec4 c = { a.x, a.y, b.x, b.y }, top = dl_clip(dl);
    if (intersect) c = (vec4){ fmaxf(c.x, top.x), fmaxf(c.y, top.y), fminf(c.z, top.z), fminf(c.w, top.w) };
    *(vec4 *)vec_add(LIST(dl, DL_CLIPS), sizeof(vec4), 1) = c;
}

void dl_pop_clip(char *dl) { if (LIST(dl, DL_CLIPS)->size > 1) LIST(dl, DL_CLIPS)->size--; }

static TexRef white(char *dl, vec2 *uv)
{
    char *atlas = F(dl, DL_SHARED, char *);
    atlas_build(atlas);
    *uv = AT(atlas)->white;
    return (TexRef){ AT(atlas)->tex, 0 };
}

/* Room for nv vertices and ni indices drawn under the current clip rect with the texture; a new
   command starts when either changed or its vertices would pass 16-bit indices. */
static Vert *reserve(char *dl, TexRef tex, int nv, int ni, uint16_t **idx, uint32_t *base)
{
    Vec *cmds = LIST(dl, DL_CMDS), *vtx = LIST(dl, DL_VTX), *ix = LIST(dl, DL_IDX);
    vec4 clip = dl_clip(dl);
    Cmd *c = cmds->size ? (Cmd *)cmds->data + cmds->size - 1 : NULL;
    if (!c || memcmp(&c->clip, &clip, sizeof clip) || c->tex.data != tex.data || c->tex.id != tex.id
        || vtx->size - (int)c->vtx_offset + nv > 65535) {
        if (!c || c->elem_count) c = vec_add(cmds, sizeof(Cmd), 1);
        memset(c, 0, sizeof *c);
        c->clip = clip;
        c->tex = tex;
        c->vtx_offset = vtx->size;
        c->idx_offset = ix->size;
    }
    c->elem_count += ni;
    *base = vtx->size - c->vtx_offset;
    *idx = vec_add(ix, sizeof(uint16_t), ni);
    return vec_add(vtx, sizeof(Vert), nv);
}

static void quad(char *dl, TexRef tex, vec2 a, vec2 b, vec2 uv0, vec2 uv1, uint32_t col)
{
    uint16_t *ix;
    uint32_t i;
    Vert *v = reserve(dl, tex, 4, 6, &ix, &i);
    v[0] = (Vert){ a, uv0, col };
    v[1] = (Vert){ V2(b.x, a.y), V2(uv1.x, uv0.y), col };
    v[2] = (Vert){ b, uv1, col };
    v[3] = (Vert){ V2(a.x, b.y), V2(uv0.x, uv1.y), col };
    uint16_t q[6] = { i, i + 1, i + 2, i, i + 2, i + 3 };
    memcpy(ix, q, sizeof q);
}

static void fill(char *dl, const vec2 *p, int n, uint32_t col)
{
    if (n < 3 || !(col >> 24)) return;
    vec2 uv;
    TexRef tex = white(dl, &uv);
    uint16_t *ix;
    uint32_t base;
    Vert *v = reserve(dl, tex, n, (n - 2) * 3, &ix, &base);
    for (int i = 0; i < n; i++) v[i] = (Vert){ p[i], uv, col };
    for (int i = 2; i < n; i++) { *ix++ = base; *ix++ = base + i - 1; *ix++ = base + i; }
}

/* Each segment a quad of the thickness across it. */
static void stroke(char *dl, const vec2 *p, int n, uint32_t col, int closed, float th)
{
    int segments = closed ? n : n - 1;
    if (n < 2 || !(col >> 24)) return;
    vec2 uv;
    TexRef tex = white(dl, &uv);
    uint16_t *ix;
    uint32_t base;
    Vert *v = reserve(dl, tex, segments * 4, segments * 6, &ix, &base);
    for (int s = 0; s < segments; s++, v += 4, base += 4) {
        vec2 a = p[s], b = p[(s + 1) % n];
        float len = sqrtf((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
        float nx = len > 0 ? (a.y - b.y) / len * th * 0.5f : 0, ny = len > 0 ? (b.x - a.x) / len * th * 0.5f : 0;
        v[0] = (Vert){ V2(a.x + nx, a.y + ny), uv, col };
        v[1] = (Vert){ V2(b.x + nx, b.y + ny), uv, col };
        v[2] = (Vert){ V2(b.x - nx, b.y - ny), uv, col };
        v[3] = (Vert){ V2(a.x - nx, a.y - ny), uv, col };
        uint16_t q[6] = { base, base + 1, base + 2, base, base + 2, base + 3 };
        memcpy(ix + s * 6, q, sizeof q);
    }
}

/* The rect's outline, its rounded corners (those the ImDrawFlags keep) as quarter arcs. */
static int rect_path(vec2 *p, vec2 a, vec2 b, float r, int flags)
{
    int corners = flags & DF_ROUND_NONE ? 0 : flags & DF_ROUND_ALL ? flags & DF_ROUND_ALL : DF_ROUND_ALL;
    r = fminf(r, fminf(fabsf(b.x - a.x), fabsf(b.y - a.y)) * 0.5f);
    vec2 centers[4] = { { a.x + r, a.y + r }, { b.x - r, a.y + r }, { b.x - r, b.y - r }, { a.x + r, b.y - r } };
    static const int bits[4] = { 0x10, 0x20, 0x80, 0x40 };   /* top-left, top-right, bottom-right, bottom-left */
    int n = 0;
    for (int k = 0; k < 4; k++) {
        if (r < 0.5f || !(corners & bits[k])) { p[n++] = V2(k == 1 || k == 2 ? b.x : a.x, k < 2 ? a.y : b.y); continue; }
        for (int i = 0; i <= 4; i++) {
            float t = (float)M_PI * (1.0f + k * 0.5f + i * 0.125f);
            p[n++] = V2(centers[k].x + cosf(t) * r, centers[k].y + sinf(t) * r);
        }
    }
    return n;
}

static int ellipse_path(vec2 *p, vec2 c, vec2 r, float rot, int n)
{
    if (n <= 0) n = (int)fminf(fmaxf(fmaxf(r.x, r.y) * 0.6f + 8, 12), 128);
    if (n > 255) n = 255;
    for (int i = 0; i < n; i++) {
        float t = 2 * (float)M_PI * i / n, x = cosf(t) * r.x, y = sinf(t) * r.y;
        p[i] = V2(c.x + x * cosf(rot) - y * sinf(rot), c.y + x * sinf(rot) + y * cosf(rot));
    }
    return n;
}

void dl_line(char *dl, vec2 a, vec2 b, uint32_t col, float th) { vec2 p[2] = { a, b }; stroke(dl, p, 2, col, 0, th); }
void dl_triangle_filled(char *dl, vec2 a, vec2 b, vec2 c, uint32_t col) { vec2 p[3] = { a, b, c }; fill(dl, p, 3, col); }

void dl_rect(char *dl, vec2 a, vec2 b, uint32_t col, float rounding, int flags, float th)
{
    vec2 p[20];
    stroke(dl, p, rect_path(p, V2(a.x + 0.5f, a.y + 0.5f), V2(b.x - 0.5f, b.y - 0.5f), rounding, flags), col, 1, th);
}

void dl_rect_filled(char *dl, vec2 a, vec2 b, uint32_t col, float rounding, int flags)
{
    vec2 p[20];
    fill(dl, p, rect_path(p, a, b, rounding, flags), col);
}

void dl_poly(char *dl, const vec2 *p, int n, uint32_t col, int closed, float th, int filled)
{
    if (filled) fill(dl, p, n, col); else stroke(dl, p, n, col, closed, th);
}

void dl_ellipse(char *dl, vec2 c, vec2 r, float rot, uint32_t col, int n, float th, int filled)
{
    vec2 p[255];
    dl_poly(dl, p, ellipse_path(p, c, r, rot, n), col, 1, th, filled);
}

void dl_check_mark(char *dl, vec2 pos, uint32_t col, float size)
{
    float th = fmaxf(size / 5.0f, 1.0f);
    size -= th * 0.5f;
    pos = V2(pos.x + th * 0.25f, pos.y + th * 0.25f);
    float third = size / 3.0f;
    vec2 p[3] = { { pos.x + third * 0.5f, pos.y + size * 0.5f }, { pos.x + third * 1.2f, pos.y + size * 0.75f }, { pos.x + size * 0.95f, pos.y + size * 0.2f } };
    stroke(dl, p, 3, col, 0, th);
}

void dl_image(char *dl, TexRef tex, vec2 a, vec2 b, vec2 uv0, vec2 uv1, uint32_t col) { if (col >> 24) quad(dl, tex, a, b, uv0, uv1, col); }

/* A rect whose place and colour are set later, drawn under what comes after it (window backgrounds). */
int dl_reserve_rect(char *dl)
{
    vec2 uv;
    TexRef tex = white(dl, &uv);
    quad(dl, tex, V2(0, 0), V2(0, 0), uv, uv, 0);
    return LIST(dl, DL_VTX)->size - 4;
}

void dl_set_rect(char *dl, int vtx, vec2 a, vec2 b, uint32_t col)
{
    Vert *v = (Vert *)LIST(dl, DL_VTX)->data + vtx;
    vec2 pos[4] = { a, { b.x, a.y }, b, { a.x, b.y } };
    for (int i = 0; i < 4; i++) { v[i].pos = pos[i]; v[i].col = col; }
}

static const char *utf8(const char *p, const char *end, uint32_t *c)
{
    unsigned char b = (unsigned char)*p;
    int n = b < 0x80 ? 0 : b < 0xE0 ? 1 : b < 0xF0 ? 2 : 3;
    *c = n ? b & (0x3F >> n) : b;
    for (p++; n-- && p < end && ((unsigned char)*p & 0xC0) == 0x80; p++) *c = (*c << 6) | ((unsigned char)*p & 0x3F);
    return p;
}

static float advance(FontData *d, float scale, uint32_t c) { return d ? d->glyphs[glyph_slot(c)].advance * scale : scale * 0.5f; }

vec2 dl_text(char *dl, char *font, float size, vec2 pos, uint32_t col, const char *text, const char *end, float wrap)
{
    FontData *d = font ? FD(font) : NULL;
    float scale = d ? size / d->size : size, x = 0, y = 0, width = 0;
    vec4 clip = dl ? dl_clip(dl) : (vec4){ 0 };
    TexRef tex = { 0 };
    if (dl && d) { vec2 uv; tex = white(dl, &uv); }
    if (!end) end = text ? text + strlen(text) : text;
    for (const char *p = text; p && p < end;) {
        uint32_t c;
        const char *next = utf8(p, end, &c);
        if (c == '\n') { x = 0; y += size; p = next; continue; }
        if (c == '\r') { p = next; continue; }
        float w = advance(d, scale, c);
        if (wrap > 0 && x > 0 && c != ' ') {
            /* At a word's start the whole word goes to the next line when it passes the width. */
            float word = w;
            if (p[-1] == ' ')
                for (const char *q = next; q < end && *q != ' ' && *q != '\n';) { uint32_t k; q = utf8(q, end, &k); word += advance(d, scale, k); }
            if (x + word > wrap) { x = 0; y += size; }
        }
        if (dl && d && (col >> 24) && pos.y + y < clip.w && pos.y + y + size > clip.y) {
            Glyph *g = &d->glyphs[glyph_slot(c)];
            vec2 a = V2(roundf(pos.x + x + g->x0 * scale), roundf(pos.y + y + g->y0 * scale));
            if (g->w > 0) quad(dl, tex, a, V2(a.x + g->w * scale, a.y + g->h * scale), V2(g->u0, g->v0), V2(g->u1, g->v1), col);
        }
        x += w;
        if (x > width) width = x;
        p = next;
    }
    return V2(width, y + size);
}
