/*
 * Shared by the two files of the ImGui replacement: the layout and state (imgui_stub.c) and the
 * drawing (draw.c): value types, the struct offsets both read, and the drawing calls.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>

#define API __attribute__((visibility("default")))
#define F(base, off, T) (*(T *)((char *)(base) + (off)))

typedef struct { float x, y; } vec2;
typedef struct { float x, y, z, w; } vec4;
typedef uint8_t b8;
typedef struct { void *data; uint64_t id; } TexRef;     /* ImTextureRef: texture data, or a raw id */
typedef struct { int size, cap; char *data; } Vec;      /* ImVector */

enum { FONT_SIZE = 96, FONT_LEGACY_SIZE = 28, ATLAS_SIZE = 736, ATLAS_TEX_IS_BUILT = 82, ATLAS_FONTS = 104,
       FONT_CONFIG_SIZE_PIXELS = 64, DRAWLIST_SIZE = 224 };

static inline vec2 V2(float x, float y) { vec2 v = { x, y }; return v; }
void *vec_add(Vec *v, int elem_size, int n);

/* Draw lists: dl is an ImDrawList block; atlas the font atlas whose texture it draws with. */
void dl_reset(char *dl, char *atlas, vec4 clip);
void dl_free(char *dl);
int dl_empty(char *dl);
vec4 dl_clip(char *dl);
void dl_push_clip(char *dl, vec2 a, vec2 b, int intersect);
void dl_pop_clip(char *dl);
void dl_line(char *dl, vec2 a, vec2 b, uint32_t col, float th);
void dl_rect(char *dl, vec2 a, vec2 b, uint32_t col, float rounding, int flags, float th);
void dl_rect_filled(char *dl, vec2 a, vec2 b, uint32_t col, float rounding, int flags);
void dl_triangle_filled(char *dl, vec2 a, vec2 b, vec2 c, uint32_t col);
void dl_poly(char *dl, const vec2 *p, int n, uint32_t col, int closed, float th, int filled);
void dl_ellipse(char *dl, vec2 c, vec2 r, float rot, uint32_t col, int n, float th, int filled);
void dl_check_mark(char *dl, vec2 pos, uint32_t col, float size);
void dl_image(char *dl, TexRef tex, vec2 a, vec2 b, vec2 uv0, vec2 uv1, uint32_t col);
int dl_reserve_rect(char *dl);
void dl_set_rect(char *dl, int vtx, vec2 a, vec2 b, uint32_t col);
/* Lays text out in the font at the size, wrapping past wrap (> 0); draws it when dl is given. */
vec2 dl_text(char *dl, char *font, float size, vec2 pos, uint32_t col, const char *text, const char *end, float wrap);

/* The font atlas: fonts rasterized into its texture, which joins the context's texture list. */
char *atlas_new(void);
char *atlas_default_font(char *atlas);
void atlas_new_frame(char *atlas);
void atlas_textures(char *atlas, Vec *textures);
void atlas_free(char *atlas);
