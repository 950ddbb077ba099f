/*
 * A small replacement for the native Dear ImGui library (1.92, docking layout)
 * that 009_EllatixImGuiApi binds as "imgui"; no package registry serves that build.
 * It exports only the functions the managed layer calls and keeps the state
 * its callers read back: the context, IO and style structs at the offsets 009
 * declares, the ID stack and its hashing, window begin/end nesting, the last
 * item's rectangle and state, mouse and key input queued into presses, clicks
 * and drags, and the frame counters. It draws what it lays out (draw.c): one
 * draw list per window, popups and modals over the others, with the style's
 * colours and the atlas's fonts.
 */
#include "imgui_stub.h"

/* Sizes and offsets from 009 (ImGuiContext.cs, ImGui_IO.gen.cs, ImGuiStyle.cs, ...). */
enum {
    CTX_SIZE = 11320, CTX_IO = 8, CTX_PLATFORM_IO = 3072, CTX_STYLE = 3400,
    CTX_TIME = 5312, CTX_FRAME_COUNT = 5320, CTX_FRAME_ENDED = 5324, CTX_FRAME_RENDERED = 5332,
    CTX_WITHIN_FRAME = 5340, CTX_CURRENT_WINDOW = 5504, CTX_HOVERED_WINDOW = 5512,
    CTX_HOVERED_ID = 5596, CTX_ACTIVE_ID = 5620,

    IO_CONFIG_FLAGS = 0, IO_DISPLAY_SIZE = 8, IO_FB_SCALE = 16, IO_DELTA_TIME = 24, IO_INI_RATE = 28,
    IO_INI_FILENAME = 32, IO_FONTS = 56, IO_DOUBLE_CLICK_TIME = 108, IO_DOUBLE_CLICK_DIST = 112,
    IO_DRAG_THRESHOLD = 116, IO_KEY_REPEAT_DELAY = 120, IO_KEY_REPEAT_RATE = 124,
    IO_WANT_CAPTURE_MOUSE = 184, IO_WANT_CAPTURE_KEYBOARD = 185, IO_WANT_TEXT_INPUT = 186,
    IO_FRAMERATE = 192, IO_RENDER_WINDOWS = 204, IO_ACTIVE_WINDOWS = 208, IO_MOUSE_DELTA = 212,
    IO_CTX = 224, IO_MOUSE_POS = 232, IO_MOUSE_DOWN = 240, IO_MOUSE_WHEEL = 248, IO_MOUSE_WHEEL_H = 252,
    IO_KEY_CTRL = 264, IO_KEY_SHIFT = 265, IO_KEY_ALT = 266, IO_KEY_SUPER = 267, IO_KEY_MODS = 268,
    IO_KEYS_DATA = 272, IO_MOUSE_POS_PREV = 2756, IO_MOUSE_CLICKED_POS = 2764,
    IO_MOUSE_CLICKED_TIME = 2808, IO_MOUSE_CLICKED = 2848, IO_MOUSE_DOUBLE_CLICKED = 2853,
    IO_MOUSE_RELEASED = 2878, IO_MOUSE_DOWN_DURATION = 2940, IO_MOUSE_DOWN_DURATION_PREV = 2960,
    IO_APP_FOCUS_LOST = 3044, IO_INPUT_QUEUE_CHARS = 3048,

    ST_FONT_SIZE_BASE = 0x00, ST_ALPHA = 0x0C, ST_DISABLED_ALPHA = 0x10, ST_WINDOW_PADDING = 0x14,
    ST_WINDOW_ROUNDING = 0x1C, ST_WINDOW_BORDER = 0x20, ST_WINDOW_MIN_SIZE = 0x28, ST_WINDOW_TITLE_ALIGN = 0x30,
    ST_CHILD_BORDER = 0x40, ST_POPUP_BORDER = 0x48, ST_FRAME_PADDING = 0x4C, ST_FRAME_ROUNDING = 0x54,
    ST_FRAME_BORDER = 0x58, ST_ITEM_SPACING = 0x5C,
    ST_ITEM_INNER_SPACING = 0x64, ST_CELL_PADDING = 0x6C, ST_INDENT_SPACING = 0x7C,
    ST_COLUMNS_MIN_SPACING = 0x80, ST_SCROLLBAR_SIZE = 0x84, ST_GRAB_MIN_SIZE = 0x8C, ST_BUTTON_TEXT_ALIGN = 0xD8,
    ST_FONT_SCALE_MAIN = 0x04, ST_FONT_SCALE_DPI = 0x08, ST_COLORS = 0x120,

    VP_SIZE = 344, VP_ID = 0, VP_POS = 8, VP_SIZE_F = 16, VP_FB_SCALE = 24, VP_WORK_POS = 32,
    VP_WORK_SIZE = 40, VP_DPI = 48, VP_PLATFORM_HANDLE = 0x58,

    WIN_SIZE = 1224, WIN_CTX = 0, WIN_NAME = 8, WIN_ID = 16, WIN_FLAGS = 20, WIN_POS = 88, WIN_SIZE_F = 96,
    WIN_SIZE_FULL = 104, WIN_PADDING = 136, WIN_SCROLL = 204, WIN_SCROLL_MAX = 212,

    DD_SIZE = 72, DD_VALID = 0, DD_DISPLAY_POS = 32, DD_DISPLAY_SIZE = 40, DD_FB_SCALE = 48,
    DD_CMD_LISTS_COUNT = 4, DD_TOTAL_IDX = 8, DD_TOTAL_VTX = 12, DD_CMD_LISTS = 16,
    DD_OWNER_VIEWPORT = 56, DD_TEXTURES = 64, PIO_TEXTURES = 296,

    COL_TEXT = 0, COL_TEXT_DISABLED = 1, COL_WINDOW_BG = 2, COL_CHILD_BG = 3, COL_POPUP_BG = 4, COL_BORDER = 5,
    COL_FRAME_BG = 7, COL_TITLE_BG = 10, COL_MENU_BAR_BG = 13, COL_SCROLLBAR_BG = 14, COL_SCROLLBAR_GRAB = 15, COL_CHECK_MARK = 18, COL_SLIDER_GRAB = 19,
    COL_BUTTON = 21, COL_HEADER = 24, COL_SEPARATOR = 27, COL_TAB_HOVERED = 34, COL_TAB = 35, COL_TAB_SELECTED = 36,
    COL_TABLE_HEADER_BG = 47, COL_TABLE_ROW_BG = 50, COL_MODAL_DIM_BG = 59, COL_COUNT = 60,
    KEY_NAMED_BEGIN = 512, KEY_COUNT = 155, KEY_BACKSPACE = 523, KEY_ENTER = 525, KEY_KEYPAD_ENTER = 627,
    WF_NO_TITLE_BAR = 1, WF_NO_SCROLLBAR = 8, WF_NO_SCROLL_WITH_MOUSE = 16, WF_ALWAYS_AUTO_RESIZE = 64, WF_NO_BACKGROUND = 128, WF_MENU_BAR = 1024,
    WF_NO_FOCUS_ON_APPEARING = 4096, WF_NO_BRING_TO_FRONT = 8192,
    TN_FRAMED = 2, TN_DEFAULT_OPEN = 32, TN_NO_TREE_PUSH = 8, TN_LEAF = 256,
    LAYER_WINDOW = 0, LAYER_MODAL = 1, LAYER_POPUP = 2, LAYER_TOOLTIP = 3, /* a modal's combos and menus over it */ INPUT_ENTER_RETURNS_TRUE = 64,
};

typedef struct Window {
    char name[128];
    uint32_t id;
    int flags;
    char *native;            /* the ImGuiWindow block handed out by GetCurrentWindow */
    vec2 pos, size;
    vec2 cursor, cursor_start, cursor_max, prev_line_end;
    float prev_line_height, indent, text_wrap;
    int same_line, last_active_frame, appearing, skip_items;
    int columns, column;
    float column_x[16];
    struct Window *parent;   /* the window a child sits in */
    char *dl;                /* its draw list; Begin reserves the background and title rects End sets */
    int layer, bg_vtx, title_vtx, child;
    uint32_t bg_col, title_col, border_col;
    float border, title_h, menu_h, scroll; /* the scroll its contents were laid out with */
    float bar;               /* its vertical scroll bar's width, when last frame's contents overflowed */
    float cell_left, cell_right; /* the table cell items go in, or 0 */
    vec2 menu_cursor;        /* the content's cursor while items go into the menu bar, side by side */
    int in_menu_bar;
    int auto_fit;            /* axes (1: x, 2: y) a size of 0 asked to fit to the contents at End */
    int front;               /* when it last came to the front (created, appearing or clicked) */
    uint32_t popup_id, opener_id; /* a popup's open flag (storage key) and the item that opened it */
} Window;

typedef struct { uint32_t key; int value; } Pair;

typedef struct { int kind; int idx; vec4 value; char *font; } StackEntry; /* 0 color, 1 float var, 2 vec2 var, 3 font */

typedef struct Stub {
    Window windows[128];
    int window_count;
    Window *stack[64];
    int stack_depth;
    uint32_t id_stack[256];
    int id_depth;
    Pair storage[1024];      /* open trees, headers, popups, tabs: id -> state */
    int storage_count;
    StackEntry style_stack[128];
    int style_depth;
    float item_width_stack[64];
    int item_width_depth;
    float next_item_width;
    int item_flag_stack[64];
    int item_flag_depth;
    int disabled_depth;      /* how many of the Begin/EndDisabled entries disable */
    b8 disabled_stack[64];
    int disabled_stack_depth;
    float wrap_stack[64];
    int wrap_depth;
    /* the next window's settings */
    int next_pos_cond, next_size_cond;
    vec2 next_pos, next_pivot, next_size;
    /* last item */
    uint32_t last_id;
    vec2 last_min, last_max;
    int last_hovered, last_active, last_clicked, last_deactivated, last_toggled;
    uint32_t active_id_prev;
    int any_hovered;
    char *main_viewport;
    char *draw_data;
    char *draw_list;         /* the background list; the foreground one */
    char *fg_list;
    Vec cmd_lists;
    Window *order[128];      /* this frame's windows in the order they draw; last frame's */
    int order_count;
    Window *drawn[128];
    int drawn_count;
    Window *hovered;         /* the topmost window under the mouse in last frame's order */
    int front_clock;
    char *font;              /* the pushed font, or none for the atlas's first */
    char *atlas;
    struct { int key; b8 down; } events[64]; /* mouse buttons (0..4) and keys, one change per frame each */
    int event_count;
    vec4 color_u32_scratch;
    int mouse_cursor;
    char *clipboard;
    int focus_next;          /* SetKeyboardFocusHere asked for the next item */
    Window *modal;           /* the last modal popup begun, and the storage key of its open flag */
    uint32_t modal_id;
} Stub;

static char *g_ctx;

static Stub *S(void) { return (Stub *)(g_ctx + CTX_SIZE); }
static char *IO(void) { return g_ctx + CTX_IO; }
static char *ST(void) { return g_ctx + CTX_STYLE; }
static Window *W(void) { return S()->stack_depth ? S()->stack[S()->stack_depth - 1] : NULL; }
/* The window padding the window began with. */
static vec2 win_pad(Window *w) { return F(w->native, WIN_PADDING, vec2); }
static float font_size(void) { return F(ST(), ST_FONT_SIZE_BASE, float); }
/* The right edge items fill to: the table cell's, else the window's content less its scroll bar. */
static float content_right(Window *w) { return w->cell_right > 0 ? w->cell_right : w->pos.x + w->size.x - win_pad(w).x - w->bar; }
static char *font(void) { return S()->font ? S()->font : atlas_default_font(S()->atlas); }

/* ---- ID hashing: CRC32 of the label seeded by the ID stack top; "###" restarts the hash ---- */

static uint32_t crc32_table[256];

static uint32_t hash_data(const void *data, size_t size, uint32_t seed)
{
    if (!crc32_table[1])
        for (uint32_t i = 0; i < 256; i++) {
            uint32_t c = i;
            for (int k = 0; k < 8; k++) c = c & 1 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            crc32_table[i] = c;
        }
    uint32_t crc = ~seed;
    const unsigned char *p = data;
    while (size--) crc = (crc >> 8) ^ crc32_table[(crc ^ *p++) & 0xFF];
    return ~crc;
}

static uint32_t hash_str(const char *s, uint32_t seed)
{
    if (!s) s = "";
    const char *restart = strstr(s, "###");
    if (restart) s = restart;
    return hash_data(s, strlen(s), seed);
}

static uint32_t id_seed(void) { return S()->id_depth ? S()->id_stack[S()->id_depth - 1] : 0; }
static uint32_t get_id(const char *s) { return hash_str(s, id_seed()); }
static void push_id(uint32_t id) { if (S()->id_depth < 256) S()->id_stack[S()->id_depth++] = id; }

static int *storage(uint32_t key, int initial)
{
    Stub *s = S();
    for (int i = 0; i < s->storage_count; i++)
        if (s->storage[i].key == key) return &s->storage[i].value;
    if (s->storage_count == 1024) s->storage_count = 0;
    s->storage[s->storage_count].key = key;
    s->storage[s->storage_count].value = initial;
    return &s->storage[s->storage_count++].value;
}

/* ---- text ---- */

static const char *label_end(const char *text, const char *end, int hide)
{
    if (!text) return text;
    if (!end) end = text + strlen(text);
    if (hide)
        for (const char *p = text; p + 1 < end; p++)
            if (p[0] == '#' && p[1] == '#') return p;
    return end;
}

/* The size of the text in the current font, lines one font size high. */
static vec2 text_size(const char *text, const char *end, int hide, float wrap)
{
    return dl_text(NULL, font(), font_size(), V2(0, 0), 0, text, label_end(text, end, hide), wrap);
}

/* ---- input state ---- */

static int mouse_down(int b) { return b >= 0 && b < 5 && F(IO(), IO_MOUSE_DOWN + b, b8); }
static int mouse_clicked(int b) { return b >= 0 && b < 5 && F(IO(), IO_MOUSE_CLICKED + b, b8); }
static int mouse_released(int b) { return b >= 0 && b < 5 && F(IO(), IO_MOUSE_RELEASED + b, b8); }
static vec2 mouse_pos(void) { return F(IO(), IO_MOUSE_POS, vec2); }

static int mouse_in(vec2 min, vec2 max)
{
    vec2 m = mouse_pos();
    return m.x >= min.x && m.y >= min.y && m.x < max.x && m.y < max.y;
}

static int window_hovered(Window *w) { return w && w == S()->hovered; }

/* ---- layout ---- */

static float item_width(void)
{
    Stub *s = S();
    Window *w = W();
    float width = s->next_item_width ? s->next_item_width
                : s->item_width_depth ? s->item_width_stack[s->item_width_depth - 1]
                : w ? w->size.x * 0.65f : 100.0f;
    if (width < 0 && w) width = fmaxf(1.0f, content_right(w) - w->cursor.x + width);
    return width;
}

/* Places an item of the given size at the cursor and records it as the last item. */
static int item_add(uint32_t id, vec2 size)
{
    Stub *s = S();
    Window *w = W();
    s->next_item_width = 0;
    s->last_id = id;
    s->last_clicked = s->last_toggled = 0;
    if (!w) { s->last_min = s->last_max = V2(0, 0); s->last_hovered = 0; return 0; }
    vec2 spacing = F(ST(), ST_ITEM_SPACING, vec2);
    vec2 pos = w->cursor;
    if (w->same_line) w->same_line = 0;
    s->last_min = pos;
    s->last_max = V2(pos.x + size.x, pos.y + size.y);
    w->prev_line_end = V2(s->last_max.x, pos.y);
    w->prev_line_height = fmaxf(size.y, w->same_line ? w->prev_line_height : 0);
    w->cursor = V2(w->cell_right > 0 ? w->cell_left : w->pos.x + w->indent + win_pad(w).x
                       + (w->columns > 1 ? w->column_x[w->column] : 0),
                   pos.y + size.y + spacing.y);
    if (w->in_menu_bar) w->cursor = V2(s->last_max.x + spacing.x, pos.y);
    if (s->last_max.x > w->cursor_max.x) w->cursor_max.x = s->last_max.x;
    if (s->last_max.y > w->cursor_max.y) w->cursor_max.y = s->last_max.y;
    s->last_hovered = !s->disabled_depth && window_hovered(w) && mouse_in(s->last_min, s->last_max);
    if (s->last_hovered) { F(g_ctx, CTX_HOVERED_ID, uint32_t) = id; s->any_hovered = 1; }
    s->last_active = id && F(g_ctx, CTX_ACTIVE_ID, uint32_t) == id;
    s->last_deactivated = id && s->active_id_prev == id && !s->last_active;
    return 1;
}

/* Press behaviour: a click on the item makes it active, releasing over it presses it. */
static int button_behavior(void)
{
    Stub *s = S();
    uint32_t *active = &F(g_ctx, CTX_ACTIVE_ID, uint32_t);
    if (!s->last_id) return 0;
    if (s->last_hovered && mouse_clicked(0)) { *active = s->last_id; s->last_active = 1; }
    if (*active == s->last_id && !mouse_down(0)) {
        *active = 0;
        s->last_active = 0;
        if (s->last_hovered && mouse_released(0)) { s->last_clicked = 1; return 1; }
    }
    return 0;
}

static vec2 frame_size(const char *label, float width)
{
    vec2 pad = F(ST(), ST_FRAME_PADDING, vec2);
    vec2 ts = text_size(label, NULL, 1, -1);
    return V2(width > 0 ? width : ts.x + pad.x * 2, font_size() + pad.y * 2);
}

static int widget(const char *label, vec2 size)
{
    uint32_t id = get_id(label);
    item_add(id, size);
    return button_behavior();
}

/* ---- drawing items into the current window's list ---- */

static uint32_t pack_color(vec4 c);
static void begin_popup(uint32_t pid, uint32_t opener, int flags);
API b8 igSelectable(const char *label, b8 selected, int flags, vec2 size);
API b8 igIsKeyPressed(int key, b8 repeat);
API void igBeginDisabled(b8 disabled);
API void igEndDisabled(void);
API uint32_t igColorConvertFloat4ToU32(vec4 c);
static char *DL(void) { return W() ? W()->dl : S()->fg_list; }
static uint32_t col(int idx) { return pack_color(F(ST(), ST_COLORS + idx * 16, vec4)); }
/* A frame's, button's or header's colour as the last item shows it: held (+2), hovered (+1) or not. */
static uint32_t state_col(int idx) { return col(idx + (S()->last_active ? 2 : S()->last_hovered)); }

static vec2 draw_text(vec2 pos, const char *text, const char *end, int hide, float wrap)
{
    return dl_text(DL(), font(), font_size(), pos, col(COL_TEXT), text, label_end(text, end, hide), wrap);
}

static void draw_frame(vec2 a, vec2 b, uint32_t fill)
{
    float rounding = F(ST(), ST_FRAME_ROUNDING, float), border = F(ST(), ST_FRAME_BORDER, float);
    dl_rect_filled(DL(), a, b, fill, rounding, 0);
    if (border > 0) dl_rect(DL(), a, b, col(COL_BORDER), rounding, 0, border);
}

/* The label at x past the last item's left edge, a frame's padding down. */
static void draw_label(float x, const char *label)
{
    draw_text(V2(S()->last_min.x + x, S()->last_min.y + F(ST(), ST_FRAME_PADDING, vec2).y), label, NULL, 1, -1);
}

/* The last item as a button: its frame and the label placed by the style's ButtonTextAlign. */
static void draw_button(const char *label)
{
    Stub *s = S();
    vec2 t = text_size(label, NULL, 1, -1), align = F(ST(), ST_BUTTON_TEXT_ALIGN, vec2);
    draw_frame(s->last_min, s->last_max, state_col(COL_BUTTON));
    draw_text(V2(roundf(s->last_min.x + (s->last_max.x - s->last_min.x - t.x) * align.x),
                 roundf(s->last_min.y + (s->last_max.y - s->last_min.y - t.y) * align.y)), label, NULL, 1, -1);
}

/* A triangle pointing left, right, up or down (ImGuiDir 0..3) around the centre. */
static void draw_arrow(vec2 c, float r, int dir, uint32_t color)
{
    vec2 d = dir == 0 ? V2(-1, 0) : dir == 1 ? V2(1, 0) : dir == 2 ? V2(0, -1) : V2(0, 1), n = V2(-d.y * r * 0.866f, d.x * r * 0.866f);
    vec2 back = V2(c.x - d.x * r * 0.5f, c.y - d.y * r * 0.5f);
    dl_triangle_filled(DL(), V2(c.x + d.x * r, c.y + d.y * r), V2(back.x + n.x, back.y + n.y), V2(back.x - n.x, back.y - n.y), color);
}

/* A selectable, menu item or menu: highlighted while held or hovered, or selected, then its label. */
static void draw_selectable(const char *label, int selected)
{
    Stub *s = S();
    if (selected || s->last_hovered || s->last_active)
        dl_rect_filled(DL(), s->last_min, s->last_max, s->last_hovered || s->last_active ? state_col(COL_HEADER) : col(COL_HEADER), 0, 0);
    draw_text(s->last_min, label, NULL, 1, -1);
}

/* A press on an item of a popup closes it. */
static void close_popup_on_press(int pressed)
{
    Window *w = W();
    while (w && w->parent) w = w->parent;
    if (pressed && w && w->layer == LAYER_POPUP && w->popup_id) *storage(w->popup_id, 0) = 0;
}

/* ---- context ---- */

static void style_defaults(char *st)
{
    F(st, ST_FONT_SCALE_MAIN, float) = F(st, ST_FONT_SCALE_DPI, float) = 1.0f;
    F(st, ST_ALPHA, float) = 1.0f;
    F(st, ST_DISABLED_ALPHA, float) = 0.6f;
    F(st, ST_WINDOW_PADDING, vec2) = V2(8, 8);
    F(st, ST_WINDOW_BORDER, float) = 1.0f;
    F(st, ST_WINDOW_MIN_SIZE, vec2) = V2(32, 32);
    F(st, ST_WINDOW_TITLE_ALIGN, vec2) = V2(0, 0.5f);
    F(st, ST_CHILD_BORDER, float) = 1.0f;
    F(st, ST_POPUP_BORDER, float) = 1.0f;
    F(st, ST_FRAME_PADDING, vec2) = V2(4, 3);
    F(st, ST_ITEM_SPACING, vec2) = V2(8, 4);
    F(st, ST_ITEM_INNER_SPACING, vec2) = V2(4, 4);
    F(st, ST_CELL_PADDING, vec2) = V2(4, 2);
    F(st, ST_INDENT_SPACING, float) = 21.0f;
    F(st, ST_COLUMNS_MIN_SPACING, float) = 6.0f;
    F(st, ST_SCROLLBAR_SIZE, float) = 14.0f;
    F(st, ST_GRAB_MIN_SIZE, float) = 12.0f;
    F(st, ST_BUTTON_TEXT_ALIGN, vec2) = V2(0.5f, 0.5f);
    /* A dark blue-grey theme: ImGuiCol index and colour; the rest a translucent blue. */
    static const float theme[][5] = {
        { COL_TEXT, 0.92f, 0.93f, 0.95f, 1 }, { COL_TEXT_DISABLED, 0.50f, 0.52f, 0.55f, 1 },
        { COL_WINDOW_BG, 0.07f, 0.08f, 0.10f, 0.94f }, { COL_CHILD_BG, 0, 0, 0, 0 }, { COL_POPUP_BG, 0.09f, 0.10f, 0.12f, 0.96f },
        { COL_BORDER, 0.40f, 0.45f, 0.52f, 0.60f }, { 6, 0, 0, 0, 0 },
        { COL_FRAME_BG, 0.17f, 0.23f, 0.32f, 0.65f }, { 8, 0.25f, 0.36f, 0.50f, 0.75f }, { 9, 0.30f, 0.45f, 0.65f, 0.85f },
        { COL_TITLE_BG, 0.12f, 0.20f, 0.32f, 1 }, { 11, 0.14f, 0.26f, 0.42f, 1 }, { COL_MENU_BAR_BG, 0.13f, 0.15f, 0.18f, 1 },
        { COL_SCROLLBAR_BG, 0.05f, 0.06f, 0.08f, 0.60f }, { COL_SCROLLBAR_GRAB, 0.30f, 0.34f, 0.40f, 1 }, { 16, 0.40f, 0.45f, 0.52f, 1 }, { 17, 0.50f, 0.56f, 0.64f, 1 },
        { COL_CHECK_MARK, 0.45f, 0.72f, 1, 1 }, { COL_SLIDER_GRAB, 0.35f, 0.60f, 0.90f, 1 }, { 20, 0.45f, 0.70f, 1, 1 },
        { COL_BUTTON, 0.22f, 0.40f, 0.62f, 0.70f }, { 22, 0.28f, 0.50f, 0.78f, 1 }, { 23, 0.20f, 0.45f, 0.85f, 1 },
        { COL_HEADER, 0.22f, 0.40f, 0.62f, 0.45f }, { 25, 0.28f, 0.50f, 0.78f, 0.75f }, { 26, 0.28f, 0.50f, 0.78f, 1 },
        { COL_SEPARATOR, 0.40f, 0.45f, 0.52f, 0.60f }, { COL_TAB_HOVERED, 0.28f, 0.50f, 0.78f, 0.80f },
        { COL_TAB, 0.16f, 0.28f, 0.44f, 0.85f }, { COL_TAB_SELECTED, 0.22f, 0.40f, 0.62f, 1 },
        { COL_TABLE_HEADER_BG, 0.18f, 0.20f, 0.24f, 1 }, { COL_TABLE_ROW_BG, 0, 0, 0, 0 }, { 51, 1, 1, 1, 0.05f },
        { COL_MODAL_DIM_BG, 0.10f, 0.10f, 0.10f, 0.35f },
    };
    vec4 *colors = &F(st, ST_COLORS, vec4);
    for (int i = 0; i < COL_COUNT; i++) colors[i] = (vec4){ 0.26f, 0.59f, 0.98f, 0.4f };
    for (size_t i = 0; i < sizeof theme / sizeof theme[0]; i++) colors[(int)theme[i][0]] = (vec4){ theme[i][1], theme[i][2], theme[i][3], theme[i][4] };
}

API char *igCreateContext(char *shared_font_atlas)
{
    char *ctx = calloc(1, CTX_SIZE + sizeof(Stub));
    char *prev = g_ctx;
    g_ctx = ctx;
    Stub *s = S();
    char *io = IO();
    F(ctx, 0, b8) = 1; /* Initialized */
    F(io, IO_DISPLAY_SIZE, vec2) = V2(-1, -1);
    F(io, IO_FB_SCALE, vec2) = V2(1, 1);
    F(io, IO_DELTA_TIME, float) = 1.0f / 60.0f;
    F(io, IO_INI_RATE, float) = 5.0f;
    F(io, IO_INI_FILENAME, const char *) = "imgui.ini";
    F(io, IO_DOUBLE_CLICK_TIME, float) = 0.30f;
    F(io, IO_DOUBLE_CLICK_DIST, float) = 6.0f;
    F(io, IO_DRAG_THRESHOLD, float) = 6.0f;
    F(io, IO_KEY_REPEAT_DELAY, float) = 0.275f;
    F(io, IO_KEY_REPEAT_RATE, float) = 0.050f;
    F(io, IO_CTX, char *) = ctx;
    F(io, IO_MOUSE_POS, vec2) = V2(-3.402823e38f, -3.402823e38f);
    F(io, IO_MOUSE_POS_PREV, vec2) = F(io, IO_MOUSE_POS, vec2);
    s->atlas = shared_font_atlas ? shared_font_atlas : atlas_new();
    F(io, IO_FONTS, char *) = s->atlas;
    style_defaults(ST());
    s->main_viewport = calloc(1, VP_SIZE);
    F(s->main_viewport, VP_ID, uint32_t) = 0x11111111u;
    F(s->main_viewport, VP_FB_SCALE, vec2) = V2(1, 1);
    F(s->main_viewport, VP_DPI, float) = 1.0f;
    s->draw_data = calloc(1, DD_SIZE);
    s->draw_list = calloc(1, DRAWLIST_SIZE);
    s->fg_list = calloc(1, DRAWLIST_SIZE);
    s->mouse_cursor = 0;
    g_ctx = prev ? prev : ctx;
    return ctx;
}

API void igDestroyContext(char *ctx)
{
    if (!ctx) ctx = g_ctx;
    if (!ctx) return;
    char *prev = g_ctx;
    g_ctx = ctx;
    Stub *s = S();
    for (int i = 0; i < s->window_count; i++) { free(s->windows[i].native); dl_free(s->windows[i].dl); }
    free(s->main_viewport); free(s->draw_data); dl_free(s->draw_list); dl_free(s->fg_list); free(s->clipboard);
    free(s->cmd_lists.data); free(((Vec *)(g_ctx + CTX_PLATFORM_IO + PIO_TEXTURES))->data);
    if (F(IO(), IO_FONTS, char *) == s->atlas) atlas_free(s->atlas);
    g_ctx = prev == ctx ? NULL : prev;
    free(ctx);
}

API void *igMemAlloc(size_t size) { return malloc(size); }
API void igMemFree(void *ptr) { free(ptr); }

API char *igGetCurrentContext(void) { return g_ctx; }
API void igSetCurrentContext(char *ctx) { g_ctx = ctx; }
API char *igGetIO(void) { return IO(); }
API char *igGetPlatformIO(void) { return g_ctx + CTX_PLATFORM_IO; }
API char *igGetStyle(void) { return ST(); }
API int igGetFrameCount(void) { return F(g_ctx, CTX_FRAME_COUNT, int); }
API char *igGetMainViewport(void) { return S()->main_viewport; }
API char *igGetWindowViewport(void) { return S()->main_viewport; }

API char *igFindViewportByPlatformHandle(void *handle)
{
    return F(S()->main_viewport, VP_PLATFORM_HANDLE, void *) == handle ? S()->main_viewport : NULL;
}

API void igUpdatePlatformWindows(void) {}
API void igRenderPlatformWindowsDefault(void *platform_arg, void *renderer_arg) { (void)platform_arg; (void)renderer_arg; }

/* ---- frame ---- */

API void igNewFrame(void)
{
    Stub *s = S();
    char *io = IO();
    float dt = F(io, IO_DELTA_TIME, float);
    F(g_ctx, CTX_FRAME_COUNT, int)++;
    F(g_ctx, CTX_TIME, double) += dt;
    F(g_ctx, CTX_WITHIN_FRAME, b8) = 1;
    F(io, IO_FRAMERATE, float) = dt > 0 ? 1.0f / dt : 0;
    double time = F(g_ctx, CTX_TIME, double);

    /* Queued button and key changes, one per button or key a frame: a press and a release that
       came within one frame still make a click. */
    int kept = 0, seen[64], seen_count = 0;
    for (int i = 0; i < s->event_count; i++) {
        int key = s->events[i].key, again = 0;
        for (int k = 0; k < seen_count; k++) again |= seen[k] == key;
        if (again) { s->events[kept++] = s->events[i]; continue; }
        seen[seen_count++] = key;
        if (key < 5) F(io, IO_MOUSE_DOWN + key, b8) = s->events[i].down;
        else F(io + IO_KEYS_DATA + (key - KEY_NAMED_BEGIN) * 16, 0, b8) = s->events[i].down;
    }
    s->event_count = kept;

    /* Mouse: clicks, releases, double clicks, durations and the delta since the last frame. */
    vec2 pos = F(io, IO_MOUSE_POS, vec2), prev = F(io, IO_MOUSE_POS_PREV, vec2);
    int valid = pos.x > -1e37f && prev.x > -1e37f;
    F(io, IO_MOUSE_DELTA, vec2) = valid ? V2(pos.x - prev.x, pos.y - prev.y) : V2(0, 0);
    F(io, IO_MOUSE_POS_PREV, vec2) = pos;
    for (int b = 0; b < 5; b++) {
        float *dur = &F(io, IO_MOUSE_DOWN_DURATION + b * 4, float);
        F(io, IO_MOUSE_DOWN_DURATION_PREV + b * 4, float) = *dur;
        int down = F(io, IO_MOUSE_DOWN + b, b8);
        F(io, IO_MOUSE_CLICKED + b, b8) = down && *dur < 0;
        F(io, IO_MOUSE_RELEASED + b, b8) = !down && *dur >= 0;
        F(io, IO_MOUSE_DOUBLE_CLICKED + b, b8) = 0;
        *dur = down ? (*dur < 0 ? 0 : *dur + dt) : -1;
        if (F(io, IO_MOUSE_CLICKED + b, b8)) {
            double *last = &F(io, IO_MOUSE_CLICKED_TIME + b * 8, double);
            F(io, IO_MOUSE_DOUBLE_CLICKED + b, b8) = time - *last < F(io, IO_DOUBLE_CLICK_TIME, float);
            *last = time;
            F(io, IO_MOUSE_CLICKED_POS + b * 8, vec2) = pos;
        }
    }
    for (int k = 0; k < KEY_COUNT; k++) {
        char *key = io + IO_KEYS_DATA + k * 16;
        float *dur = &F(key, 4, float);
        F(key, 8, float) = *dur;
        *dur = F(key, 0, b8) ? (*dur < 0 ? 0 : *dur + dt) : -1;
    }
    F(io, IO_KEY_MODS, int) = (F(io, IO_KEY_CTRL, b8) << 12) | (F(io, IO_KEY_SHIFT, b8) << 13)
                            | (F(io, IO_KEY_ALT, b8) << 14) | (F(io, IO_KEY_SUPER, b8) << 15);

    /* The main viewport covers the display. */
    vec2 display = F(io, IO_DISPLAY_SIZE, vec2);
    F(s->main_viewport, VP_SIZE_F, vec2) = display;
    F(s->main_viewport, VP_WORK_SIZE, vec2) = display;
    F(s->main_viewport, VP_FB_SCALE, vec2) = F(io, IO_FB_SCALE, vec2);

    /* Fonts: those cleared last frame go, the size defaults to the first font's. */
    atlas_new_frame(s->atlas);
    s->font = NULL;
    if (F(ST(), ST_FONT_SIZE_BASE, float) <= 0) F(ST(), ST_FONT_SIZE_BASE, float) = font() ? F(font(), FONT_LEGACY_SIZE, float) : 13.0f;
    vec4 screen = { 0, 0, display.x, display.y };
    dl_reset(s->draw_list, s->atlas, screen);
    dl_reset(s->fg_list, s->atlas, screen);
    s->order_count = 0;

    s->active_id_prev = F(g_ctx, CTX_ACTIVE_ID, uint32_t);
    F(g_ctx, CTX_HOVERED_ID, uint32_t) = 0;
    s->any_hovered = 0;
    s->stack_depth = s->id_depth = s->style_depth = s->item_width_depth = s->item_flag_depth = 0;
    s->disabled_depth = s->disabled_stack_depth = s->wrap_depth = 0;
    F(s->draw_data, DD_VALID, b8) = 0;
    /* The hovered window is the topmost under the mouse as the last frame drew them; tooltips
       take no input, nor do the windows under an open modal. */
    s->hovered = NULL;
    int modal = -1;
    for (int i = 0; i < s->drawn_count; i++) if (s->drawn[i]->layer == LAYER_MODAL && !s->drawn[i]->child) modal = i;
    for (int i = s->drawn_count - 1; i >= 0 && i >= modal && !s->hovered; i--) {
        Window *w = s->drawn[i];
        if (w->layer != LAYER_TOOLTIP && mouse_in(w->pos, V2(w->pos.x + w->size.x, w->pos.y + w->size.y))) s->hovered = w;
    }
    F(g_ctx, CTX_HOVERED_WINDOW, char *) = s->hovered ? s->hovered->native : NULL;
    F(io, IO_WANT_CAPTURE_MOUSE, b8) = s->hovered != NULL || modal >= 0;
    /* The wheel scrolls the hovered window, or the first parent that can scroll when it cannot or
       has NoScrollWithMouse; none at all past a window with that flag and no parent. */
    Window *target = s->hovered;
    while (target && target->parent && (F(target->native, WIN_SCROLL_MAX + 4, float) <= 0 || target->flags & WF_NO_SCROLL_WITH_MOUSE)) target = target->parent;
    float wheel = F(io, IO_MOUSE_WHEEL, float);
    if (target && wheel != 0 && !(target->flags & WF_NO_SCROLL_WITH_MOUSE)) {
        float *scroll = &F(target->native, WIN_SCROLL + 4, float), h = target->size.y - target->title_h - target->menu_h;
        *scroll = fminf(fmaxf(*scroll - wheel * fminf(5 * font_size(), h * 0.67f), 0), F(target->native, WIN_SCROLL_MAX + 4, float));
    }
    F(io, IO_WANT_CAPTURE_KEYBOARD, b8) = F(g_ctx, CTX_ACTIVE_ID, uint32_t) != 0;
}

static Window *root_window(Window *w)
{
    while (w->parent) w = w->parent;
    return w;
}

API void igEndFrame(void)
{
    int frame = F(g_ctx, CTX_FRAME_COUNT, int);
    if (F(g_ctx, CTX_FRAME_ENDED, int) == frame) return;
    F(g_ctx, CTX_FRAME_ENDED, int) = frame;
    F(g_ctx, CTX_WITHIN_FRAME, b8) = 0;
    Stub *s = S();
    int active = 0;
    for (int i = 0; i < s->window_count; i++) active += s->windows[i].last_active_frame == frame;
    F(IO(), IO_ACTIVE_WINDOWS, int) = active;
    F(IO(), IO_RENDER_WINDOWS, int) = active;
    /* A click outside every item clears the active item (a text input stays active until then). */
    if (mouse_clicked(0) && !s->any_hovered) F(g_ctx, CTX_ACTIVE_ID, uint32_t) = 0;
    /* A click outside the popups closes them, but on the item that opened one, which toggles it. */
    Window *root = s->hovered ? root_window(s->hovered) : NULL;
    if (mouse_clicked(0) && root && !(root->flags & WF_NO_BRING_TO_FRONT)) root->front = ++s->front_clock;
    if ((mouse_clicked(0) || mouse_clicked(1)) && !(root && root->layer == LAYER_POPUP))
        for (int i = 0; i < s->order_count; i++)
            if (s->order[i]->popup_id && s->order[i]->opener_id != F(g_ctx, CTX_HOVERED_ID, uint32_t)) *storage(s->order[i]->popup_id, 0) = 0;
    /* The wheel and typed characters were this frame's input. */
    F(IO(), IO_MOUSE_WHEEL, float) = F(IO(), IO_MOUSE_WHEEL_H, float) = 0;
    F(IO(), IO_INPUT_QUEUE_CHARS, int) = 0;
}

API void igRender(void)
{
    igEndFrame();
    Stub *s = S();
    char *dd = s->draw_data;
    memset(dd, 0, DD_SIZE);
    F(dd, DD_VALID, b8) = 1;
    F(dd, DD_DISPLAY_POS, vec2) = F(s->main_viewport, VP_POS, vec2);
    F(dd, DD_DISPLAY_SIZE, vec2) = F(IO(), IO_DISPLAY_SIZE, vec2);
    F(dd, DD_FB_SCALE, vec2) = F(IO(), IO_FB_SCALE, vec2);
    F(dd, DD_OWNER_VIEWPORT, char *) = s->main_viewport;
    F(dd, DD_TEXTURES, char *) = g_ctx + CTX_PLATFORM_IO + PIO_TEXTURES;
    F(g_ctx, CTX_FRAME_RENDERED, int) = F(g_ctx, CTX_FRAME_COUNT, int);
    /* The background list, the windows layer by layer and the foreground list; the order is kept
       for hovering. */
    s->cmd_lists.size = s->drawn_count = 0;
    /* As Dear ImGui's focus order: the window that came to the front last draws over the others,
       a child with its parent (a stable insertion sort by the root's time). */
    for (int i = 1; i < s->order_count; i++) {
        Window *w = s->order[i];
        int j = i;
        for (; j > 0 && root_window(s->order[j - 1])->front > root_window(w)->front; j--) s->order[j] = s->order[j - 1];
        s->order[j] = w;
    }
    for (int layer = -1; layer <= LAYER_TOOLTIP + 1; layer++)
        for (int i = 0; i < (layer >= 0 && layer <= LAYER_TOOLTIP ? s->order_count : 1); i++) {
            Window *w = layer >= 0 && layer <= LAYER_TOOLTIP ? s->order[i] : NULL;
            if (w && w->layer != layer) continue;
            if (w) s->drawn[s->drawn_count++] = w;
            char *dl = w ? w->dl : layer < 0 ? s->draw_list : s->fg_list;
            if (dl_empty(dl)) continue;
            *(char **)vec_add(&s->cmd_lists, sizeof(char *), 1) = dl;
            F(dd, DD_TOTAL_IDX, int) += ((Vec *)(dl + 16))->size;
            F(dd, DD_TOTAL_VTX, int) += ((Vec *)(dl + 32))->size;
        }
    F(dd, DD_CMD_LISTS_COUNT, int) = s->cmd_lists.size;
    memcpy(dd + DD_CMD_LISTS, &s->cmd_lists, sizeof(Vec));
    atlas_textures(s->atlas, (Vec *)(g_ctx + CTX_PLATFORM_IO + PIO_TEXTURES));
}

API char *igGetDrawData(void) { return F(S()->draw_data, DD_VALID, b8) ? S()->draw_data : NULL; }

/* ---- windows ---- */

static Window *find_window(const char *name, int create)
{
    Stub *s = S();
    uint32_t id = hash_str(name, 0);
    for (int i = 0; i < s->window_count; i++)
        if (s->windows[i].id == id) return &s->windows[i];
    if (!create || s->window_count == 128) return NULL;
    Window *w = &s->windows[s->window_count++];
    memset(w, 0, sizeof *w);
    strncpy(w->name, name, sizeof w->name - 1);
    w->id = id;
    w->native = calloc(1, WIN_SIZE);
    w->pos = V2(60, 60);
    w->size = V2(400, 300);
    w->last_active_frame = -1;
    return w;
}

/* The window's rect within its parent's clip rect (auto-resizing ones clip to the display only). */
static vec4 window_clip(Window *w)
{
    vec2 display = F(IO(), IO_DISPLAY_SIZE, vec2);
    vec4 c = w->flags & WF_ALWAYS_AUTO_RESIZE ? (vec4){ 0, 0, display.x, display.y } : (vec4){ w->pos.x, w->pos.y, w->pos.x + w->size.x, w->pos.y + w->size.y };
    vec4 p = w->parent ? dl_clip(w->parent->dl) : c;
    return (vec4){ fmaxf(c.x, p.x), fmaxf(c.y, p.y), fminf(c.z, p.z), fminf(c.w, p.w) };
}

/* A window's first Begin in a frame: its list starts again (a modal's dims the display first),
   background and title bar are reserved for End to place, the title written, and the window
   joins the drawing order; its contents clip to the rect under the title and menu bars. */
static void window_frame(Window *w, float title, float menu)
{
    Stub *s = S();
    vec2 display = F(IO(), IO_DISPLAY_SIZE, vec2), pad = F(ST(), ST_FRAME_PADDING, vec2);
    if (!w->dl) w->dl = calloc(1, DRAWLIST_SIZE);
    dl_reset(w->dl, s->atlas, window_clip(w));
    if (s->order_count < 128) s->order[s->order_count++] = w;
    if (w->layer == LAYER_MODAL && !w->child) {
        dl_push_clip(w->dl, V2(0, 0), display, 0);
        dl_rect_filled(w->dl, V2(0, 0), display, col(COL_MODAL_DIM_BG), 0, 0);
        dl_pop_clip(w->dl);
    }
    w->bg_col = w->flags & WF_NO_BACKGROUND ? 0 : col(w->child ? COL_CHILD_BG : w->layer ? COL_POPUP_BG : COL_WINDOW_BG);
    w->border = w->child ? (w->child > 1 ? F(ST(), ST_CHILD_BORDER, float) : 0) : F(ST(), w->layer ? ST_POPUP_BORDER : ST_WINDOW_BORDER, float);
    w->border_col = col(COL_BORDER);
    w->title_col = col(COL_TITLE_BG);
    w->title_h = title;
    w->menu_h = menu;
    w->bg_vtx = dl_reserve_rect(w->dl);
    w->title_vtx = dl_reserve_rect(w->dl);
    if (title > 0) dl_text(w->dl, font(), font_size(), V2(w->pos.x + pad.x, w->pos.y + pad.y), col(COL_TEXT), w->name, label_end(w->name, NULL, 1), -1);
    if (menu > 0) dl_rect_filled(w->dl, V2(w->pos.x, w->pos.y + title), V2(w->pos.x + w->size.x, w->pos.y + title + menu), col(COL_MENU_BAR_BG), 0, 0);
    if (!(w->flags & WF_ALWAYS_AUTO_RESIZE)) dl_push_clip(w->dl, V2(w->pos.x, w->pos.y + title + menu), V2(w->pos.x + w->size.x, w->pos.y + w->size.y), 1);
}

/* The vertical scroll bar along the right edge under the title and menu bars, drawn as the window
   begins: its grab as long as the window's share of last frame's contents, where the scroll puts
   it; dragging it scrolls. */
static void scroll_bar(Window *w)
{
    Stub *s = S();
    float max = F(w->native, WIN_SCROLL_MAX + 4, float), *scroll = &F(w->native, WIN_SCROLL + 4, float);
    vec2 a = V2(w->pos.x + w->size.x - w->bar, w->pos.y + w->title_h + w->menu_h), b = V2(w->pos.x + w->size.x, w->pos.y + w->size.y);
    float h = b.y - a.y, grab = fminf(h, fmaxf(F(ST(), ST_GRAB_MIN_SIZE, float), h * h / (h + max)));
    float y = a.y + (max > 0 ? (h - grab) * fminf(w->scroll / max, 1) : 0);
    uint32_t id = hash_str("#SCROLLY", w->id), *active = &F(g_ctx, CTX_ACTIVE_ID, uint32_t);
    int hovered = window_hovered(w) && mouse_in(a, b);
    if (hovered) { F(g_ctx, CTX_HOVERED_ID, uint32_t) = id; s->any_hovered = 1; }
    if (hovered && mouse_clicked(0)) *active = id;
    if (*active == id && !mouse_down(0)) *active = 0;
    if (*active == id && h > grab) *scroll = fminf(fmaxf(*scroll + F(IO(), IO_MOUSE_DELTA, vec2).y * max / (h - grab), 0), max);
    dl_rect_filled(w->dl, a, b, col(COL_SCROLLBAR_BG), 0, 0);
    dl_rect_filled(w->dl, V2(a.x + 2, y + 2), V2(b.x - 2, y + grab - 2), col(COL_SCROLLBAR_GRAB + (*active == id ? 2 : hovered)), F(ST(), ST_FRAME_ROUNDING, float), 0);
}

static void begin_window(Window *w, int flags)
{
    Stub *s = S();
    int frame = F(g_ctx, CTX_FRAME_COUNT, int), first = w->last_active_frame != frame;
    /* A new window comes to the front, and so does one appearing again, as Dear ImGui focuses it;
       the flags keep either at the back (never raised) or where it was (not focused on appearing). */
    if (!(flags & WF_NO_BRING_TO_FRONT) && (w->last_active_frame < 0 || (w->last_active_frame < frame - 1 && !(flags & WF_NO_FOCUS_ON_APPEARING))))
        w->front = ++s->front_clock;
    w->appearing = w->last_active_frame < frame - 1;
    w->last_active_frame = frame;
    w->flags = flags;
    /* The size first: the pivot places the window by the size it takes this frame. */
    if (s->next_size_cond && (s->next_size_cond & 1 || w->appearing)) {
        w->size = s->next_size;
        w->auto_fit = w->child ? 0 : (w->size.x == 0) | (w->size.y == 0) << 1;
    }
    if (s->next_pos_cond && (s->next_pos_cond & 1 || w->appearing))
        w->pos = V2(s->next_pos.x - w->size.x * s->next_pivot.x, s->next_pos.y - w->size.y * s->next_pivot.y);
    s->next_pos_cond = s->next_size_cond = 0;
    vec2 pad = F(ST(), ST_WINDOW_PADDING, vec2);
    float title = flags & WF_NO_TITLE_BAR ? 0 : font_size() + F(ST(), ST_FRAME_PADDING, vec2).y * 2;
    float menu = flags & WF_MENU_BAR ? font_size() + F(ST(), ST_FRAME_PADDING, vec2).y * 2 : 0;
    float *scroll = &F(w->native, WIN_SCROLL + 4, float);
    w->scroll = *scroll = fminf(fmaxf(*scroll, 0), F(w->native, WIN_SCROLL_MAX + 4, float));
    w->bar = !(flags & WF_NO_SCROLLBAR) && F(w->native, WIN_SCROLL_MAX + 4, float) > 0 ? F(ST(), ST_SCROLLBAR_SIZE, float) : 0;
    w->cell_left = w->cell_right = 0;
    w->cursor_start = w->cursor = V2(w->pos.x + pad.x, w->pos.y + title + menu + pad.y - *scroll);
    w->cursor_max = w->cursor;
    w->indent = 0;
    w->columns = 1;
    w->column = 0;
    w->same_line = w->in_menu_bar = 0;
    char *n = w->native;
    F(n, WIN_CTX, char *) = g_ctx;
    F(n, WIN_NAME, char *) = w->name;
    F(n, WIN_ID, uint32_t) = w->id;
    F(n, WIN_FLAGS, int) = flags;
    F(n, WIN_POS, vec2) = w->pos;
    F(n, WIN_SIZE_F, vec2) = w->size;
    F(n, WIN_SIZE_FULL, vec2) = w->size;
    F(n, WIN_PADDING, vec2) = pad;
    if (first) window_frame(w, title, menu);
    if (first && w->bar > 0) scroll_bar(w);
    s->stack[s->stack_depth++] = w;
    F(g_ctx, CTX_CURRENT_WINDOW, char *) = n;
    if (window_hovered(w)) F(g_ctx, CTX_HOVERED_WINDOW, char *) = n;
    push_id(w->id);
}

static void end_window(void)
{
    Stub *s = S();
    Window *w = W();
    if (!w) return;
    vec2 pad = win_pad(w);
    if (w->flags & WF_ALWAYS_AUTO_RESIZE || w->auto_fit) {
        vec2 fit = V2(w->cursor_max.x - w->pos.x + pad.x, w->cursor_max.y - w->pos.y + pad.y);
        int axes = w->flags & WF_ALWAYS_AUTO_RESIZE ? 3 : w->auto_fit;
        if (axes & 1) w->size.x = fit.x;
        if (axes & 2) w->size.y = fit.y;
        w->auto_fit = 0;
        F(w->native, WIN_SIZE_F, vec2) = w->size;
    }
    /* The content's height past the bottom is how far it scrolls. */
    F(w->native, WIN_SCROLL_MAX + 4, float) = fmaxf(0, w->cursor_max.y + w->scroll - (w->pos.y + w->size.y - pad.y));
    vec2 max = V2(w->pos.x + w->size.x, w->pos.y + w->size.y);
    dl_set_rect(w->dl, w->bg_vtx, w->pos, max, w->bg_col);
    dl_set_rect(w->dl, w->title_vtx, w->pos, V2(max.x, w->pos.y + w->title_h), w->title_h > 0 ? w->title_col : 0);
    if (w->border > 0) {
        vec4 c = window_clip(w);
        dl_push_clip(w->dl, V2(c.x, c.y), V2(c.z, c.w), 0);
        dl_rect(w->dl, w->pos, max, w->border_col, 0, 0, w->border);
        dl_pop_clip(w->dl);
    }
    s->stack_depth--;
    if (s->id_depth) s->id_depth--;
    Window *parent = W();
    F(g_ctx, CTX_CURRENT_WINDOW, char *) = parent ? parent->native : NULL;
}

/* Given p_open, the title bar holds a close button: a click on it clears *p_open. */
API b8 igBegin(const char *name, b8 *p_open, int flags)
{
    Window *w = find_window(name, 1);
    w->layer = LAYER_WINDOW;
    begin_window(w, flags);
    if (p_open && w->title_h > 0) {
        float h = w->title_h, r = font_size() * 0.3f;
        vec2 a = V2(w->pos.x + w->size.x - h, w->pos.y), b = V2(a.x + h, a.y + h), c = V2(a.x + h * 0.5f, a.y + h * 0.5f);
        int hovered = window_hovered(w) && mouse_in(a, b);
        dl_push_clip(w->dl, a, b, 0);
        if (hovered) dl_rect_filled(w->dl, a, b, col(COL_BUTTON + 1), 0, 0);
        dl_line(w->dl, V2(c.x - r, c.y - r), V2(c.x + r, c.y + r), col(COL_TEXT), 1);
        dl_line(w->dl, V2(c.x - r, c.y + r), V2(c.x + r, c.y - r), col(COL_TEXT), 1);
        dl_pop_clip(w->dl);
        if (hovered && mouse_clicked(0)) *p_open = 0;
    }
    return 1;
}

API void igEnd(void) { end_window(); }

API b8 igBeginChild(const char *str_id, vec2 size, int child_flags, int window_flags)
{
    Window *parent = W();
    char name[160];
    uint32_t id = get_id(str_id);
    snprintf(name, sizeof name, "%s/%s_%08X", parent ? parent->name : "", str_id ? str_id : "", id);
    vec2 avail = parent ? V2(parent->pos.x + parent->size.x - parent->bar - parent->cursor.x, parent->pos.y + parent->size.y - parent->cursor.y) : V2(0, 0);
    Window *w = find_window(name, 1);
    /* ImGuiChildFlags_AutoResizeY (32): the height its contents took last frame, fitted at End. */
    int fit_y = child_flags & 32 && size.y <= 0;
    vec2 sz = V2(size.x > 0 ? size.x : avail.x + size.x, fit_y ? (w->last_active_frame < 0 ? 0 : w->size.y) : size.y > 0 ? size.y : avail.y + size.y);
    if (parent) { S()->next_pos = parent->cursor; S()->next_pos_cond = 1; S()->next_pivot = V2(0, 0); }
    S()->next_size = sz;
    S()->next_size_cond = 1;
    w->parent = parent;
    w->layer = parent ? parent->layer : LAYER_WINDOW;
    w->child = 1 + (child_flags & 1); /* 2: ImGuiChildFlags_Borders */
    begin_window(w, window_flags | WF_NO_TITLE_BAR);
    if (fit_y) w->auto_fit = 2;
    return 1;
}

API void igEndChild(void)
{
    Window *child = W();
    end_window();
    if (child && W()) item_add(child->id, child->size);
}

API b8 igIsWindowAppearing(void) { return W() && W()->appearing; }

/* With ImGuiHoveredFlags_ChildWindows, the hovered window may be a child of the current one. */
API b8 igIsWindowHovered(int flags)
{
    Window *h = S()->hovered;
    if (flags & 1) while (h && h != W()) h = h->parent;
    return W() && h == W();
}

API b8 igIsWindowFocused(int flags) { (void)flags; return W() != NULL && W() == S()->stack[S()->stack_depth - 1]; }
API char *igGetWindowDrawList(void) { return DL(); }
API char *igGetForegroundDrawList(void *viewport) { (void)viewport; return S()->fg_list; }
API char *igGetBackgroundDrawList(void *viewport) { (void)viewport; return S()->draw_list; }
API vec2 igGetWindowPos(void) { return W() ? W()->pos : V2(0, 0); }
API vec2 igGetWindowSize(void) { return W() ? W()->size : V2(0, 0); }
API char *igGetCurrentWindow(void) { return W() ? W()->native : NULL; }

API void igSetNextWindowPos(vec2 pos, int cond, vec2 pivot) { S()->next_pos = pos; S()->next_pivot = pivot; S()->next_pos_cond = cond ? cond : 1; }
API void igSetNextWindowSize(vec2 size, int cond) { S()->next_size = size; S()->next_size_cond = cond ? cond : 1; }
API void igSetNextWindowSizeConstraints(vec2 min, vec2 max, void *cb, void *data) { (void)min; (void)max; (void)cb; (void)data; }
API void igSetNextWindowClass(void *window_class) { (void)window_class; }
API void igSetNextWindowViewport(uint32_t id) { (void)id; }

API void igSetWindowPos(vec2 pos, int cond)
{
    Window *w = W();
    if (!w || (cond && !(cond & 1) && !w->appearing)) return;
    w->cursor.x += pos.x - w->pos.x; w->cursor.y += pos.y - w->pos.y;
    w->pos = pos;
    F(w->native, WIN_POS, vec2) = pos;
}

API void igSetWindowSize(vec2 size, int cond)
{
    Window *w = W();
    if (!w || (cond && !(cond & 1) && !w->appearing)) return;
    if (size.x > 0) w->size.x = size.x;
    if (size.y > 0) w->size.y = size.y;
    F(w->native, WIN_SIZE_F, vec2) = w->size;
}

API float igGetScrollY(void) { return W() ? F(W()->native, WIN_SCROLL + 4, float) : 0; }
API float igGetScrollMaxY(void) { return W() ? F(W()->native, WIN_SCROLL_MAX + 4, float) : 0; }
API void igSetScrollY(float y) { if (W()) F(W()->native, WIN_SCROLL + 4, float) = y; }
API void igSetNextFrameWantCaptureMouse(b8 v) { F(IO(), IO_WANT_CAPTURE_MOUSE, b8) = v; }
API void igSetNextFrameWantCaptureKeyboard(b8 v) { F(IO(), IO_WANT_CAPTURE_KEYBOARD, b8) = v; }

/* ---- parameter stacks ---- */

/* A null font keeps the current one, a size of 0 the current size. */
API void igPushFont(char *f, float size)
{
    Stub *s = S();
    if (s->style_depth < 128) s->style_stack[s->style_depth++] = (StackEntry){ 3, 0, { font_size(), 0, 0, 0 }, s->font };
    if (f) s->font = f;
    if (size > 0) F(ST(), ST_FONT_SIZE_BASE, float) = size;
}

static void pop_style(int kind, int count)
{
    Stub *s = S();
    while (count-- > 0 && s->style_depth > 0) {
        StackEntry *e = &s->style_stack[--s->style_depth];
        if (e->kind == 0) F(ST(), ST_COLORS + e->idx * 16, vec4) = e->value;
        else if (e->kind == 1) F(ST(), e->idx, float) = e->value.x;
        else if (e->kind == 2) F(ST(), e->idx, vec2) = V2(e->value.x, e->value.y);
        else { F(ST(), ST_FONT_SIZE_BASE, float) = e->value.x; s->font = e->font; }
        (void)kind;
    }
}

API void igPopFont(void) { pop_style(3, 1); }
API char *igGetFont(void) { return font(); }
/* Fonts keep no baked sizes: callers take their fallbacks. */
API void *igGetFontBaked(void) { return NULL; }
API void *ImFont_GetFontBaked(char *font, float size, float density) { (void)font; (void)size; (void)density; return NULL; }
API float igGetFontSize(void) { return font_size(); }

API void igPushStyleColor_Vec4(int idx, vec4 col)
{
    Stub *s = S();
    if (idx < 0 || idx >= COL_COUNT || s->style_depth == 128) return;
    s->style_stack[s->style_depth++] = (StackEntry){ 0, idx, F(ST(), ST_COLORS + idx * 16, vec4) };
    F(ST(), ST_COLORS + idx * 16, vec4) = col;
}

API void igPushStyleColor_U32(int idx, uint32_t c)
{
    vec4 col = { (c & 0xFF) / 255.0f, ((c >> 8) & 0xFF) / 255.0f, ((c >> 16) & 0xFF) / 255.0f, (c >> 24) / 255.0f };
    igPushStyleColor_Vec4(idx, col);
}

API void igPopStyleColor(int count) { pop_style(0, count); }
API vec4 *igGetStyleColorVec4(int idx) { return &F(ST(), ST_COLORS + idx * 16, vec4); }

/* ImGuiStyleVar index -> (style offset, number of floats). */
static int style_var(int idx, int *floats)
{
    static const int table[][3] = {
        { 0, ST_ALPHA, 1 }, { 2, ST_WINDOW_PADDING, 2 }, { 3, ST_WINDOW_ROUNDING, 1 },
        { 4, ST_WINDOW_BORDER, 1 }, { 5, ST_WINDOW_MIN_SIZE, 2 }, { 11, ST_FRAME_PADDING, 2 },
        { 12, ST_FRAME_ROUNDING, 1 }, { 13, ST_FRAME_BORDER, 1 }, { 14, ST_ITEM_SPACING, 2 }, { 15, ST_ITEM_INNER_SPACING, 2 },
        { 16, ST_INDENT_SPACING, 1 }, { 17, ST_CELL_PADDING, 2 }, { 18, ST_SCROLLBAR_SIZE, 1 },
        { 20, ST_GRAB_MIN_SIZE, 1 },
    };
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i][0] == idx) { *floats = table[i][2]; return table[i][1]; }
    return -1;
}

API void igPushStyleVar_Float(int idx, float val)
{
    Stub *s = S();
    int floats, off = style_var(idx, &floats);
    if (off < 0 || floats != 1 || s->style_depth == 128) return;
    s->style_stack[s->style_depth++] = (StackEntry){ 1, off, { F(ST(), off, float), 0, 0, 0 } };
    F(ST(), off, float) = val;
}

API void igPushStyleVar_Vec2(int idx, vec2 val)
{
    Stub *s = S();
    int floats, off = style_var(idx, &floats);
    if (off < 0 || floats != 2 || s->style_depth == 128) return;
    vec2 old = F(ST(), off, vec2);
    s->style_stack[s->style_depth++] = (StackEntry){ 2, off, { old.x, old.y, 0, 0 } };
    F(ST(), off, vec2) = val;
}

API void igPopStyleVar(int count) { pop_style(1, count); }
API void igPushItemFlag(int option, b8 enabled) { Stub *s = S(); if (s->item_flag_depth < 64) s->item_flag_stack[s->item_flag_depth++] = enabled ? option : 0; }
API void igPopItemFlag(void) { if (S()->item_flag_depth) S()->item_flag_depth--; }
API void igPushItemWidth(float w) { Stub *s = S(); if (s->item_width_depth < 64) s->item_width_stack[s->item_width_depth++] = w; }
API void igPopItemWidth(void) { if (S()->item_width_depth) S()->item_width_depth--; }
API void igSetNextItemWidth(float w) { S()->next_item_width = w; }
API void igPushTextWrapPos(float x) { Stub *s = S(); if (s->wrap_depth < 64) s->wrap_stack[s->wrap_depth++] = x; }
API void igPopTextWrapPos(void) { if (S()->wrap_depth) S()->wrap_depth--; }

/* The style's alpha applies, and its DisabledAlpha within BeginDisabled(true). */
static uint32_t pack_color(vec4 c)
{
    float a = c.w * F(ST(), ST_ALPHA, float) * (S()->disabled_depth ? F(ST(), ST_DISABLED_ALPHA, float) : 1);
#define SAT(v) ((uint32_t)(fminf(fmaxf(v, 0.0f), 1.0f) * 255.0f + 0.5f))
    return SAT(c.x) | SAT(c.y) << 8 | SAT(c.z) << 16 | SAT(a) << 24;
}

API uint32_t igGetColorU32_Vec4(vec4 col) { return pack_color(col); }

API uint32_t igColorConvertFloat4ToU32(vec4 c)
{
    return SAT(c.x) | SAT(c.y) << 8 | SAT(c.z) << 16 | SAT(c.w) << 24;
}

API void igColorConvertHSVtoRGB(float h, float s, float v, float *r, float *g, float *b)
{
    if (s == 0.0f) { *r = *g = *b = v; return; }
    h = fmodf(h, 1.0f) / (60.0f / 360.0f);
    int i = (int)h;
    float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
    switch (i) {
    case 0: *r = v; *g = t; *b = p; break;
    case 1: *r = q; *g = v; *b = p; break;
    case 2: *r = p; *g = v; *b = t; break;
    case 3: *r = p; *g = q; *b = v; break;
    case 4: *r = t; *g = p; *b = v; break;
    default: *r = v; *g = p; *b = q; break;
    }
}

/* ---- layout ---- */

/* A line across the window from the item's left edge, under the separator colour. */
static void draw_separator(void)
{
    Stub *s = S();
    if (!W()) return;
    float y = floorf(s->last_min.y) + 0.5f, right = content_right(W());
    dl_line(DL(), V2(s->last_min.x, y), V2(fmaxf(right, s->last_min.x + 1), y), col(COL_SEPARATOR), 1);
}

API void igSeparator(void) { item_add(0, V2(W() ? W()->size.x : 0, 1)); draw_separator(); }

API void igSameLine(float offset_from_start_x, float spacing)
{
    Window *w = W();
    if (!w) return;
    float x = offset_from_start_x != 0
        ? w->pos.x + win_pad(w).x + offset_from_start_x + (spacing < 0 ? 0 : spacing)
        : w->prev_line_end.x + (spacing < 0 ? F(ST(), ST_ITEM_SPACING, vec2).x : spacing);
    w->cursor = V2(x, w->prev_line_end.y);
    w->same_line = 1;
}

API void igNewLine(void) { if (W()) { W()->cursor.y += font_size() + F(ST(), ST_ITEM_SPACING, vec2).y; } }
API void igSpacing(void) { item_add(0, V2(0, 0)); }
API void igDummy(vec2 size) { item_add(0, size); }
API void igIndent(float w) { Window *win = W(); if (win) { float d = w ? w : F(ST(), ST_INDENT_SPACING, float); win->indent += d; win->cursor.x += d; } }
API void igUnindent(float w) { Window *win = W(); if (win) { float d = w ? w : F(ST(), ST_INDENT_SPACING, float); win->indent -= d; win->cursor.x -= d; } }
API void igBeginGroup(void) {}
API void igEndGroup(void) {}
/* Window-local positions are in the contents, which the scroll moves up. */
API vec2 igGetCursorPos(void) { Window *w = W(); return w ? V2(w->cursor.x - w->pos.x, w->cursor.y - w->pos.y + w->scroll) : V2(0, 0); }
API void igSetCursorPos(vec2 p) { Window *w = W(); if (w) w->cursor = V2(w->pos.x + p.x, w->pos.y + p.y - w->scroll); }
API void igSetCursorPosX(float x) { Window *w = W(); if (w) w->cursor.x = w->pos.x + x; }
API void igSetCursorPosY(float y) { Window *w = W(); if (w) w->cursor.y = w->pos.y + y - w->scroll; }
API vec2 igGetCursorScreenPos(void) { return W() ? W()->cursor : V2(0, 0); }
API void igSetCursorScreenPos(vec2 p) { if (W()) W()->cursor = p; }

API vec2 igGetContentRegionAvail(void)
{
    Window *w = W();
    if (!w) return V2(0, 0);
    vec2 pad = win_pad(w);
    return V2(fmaxf(0, content_right(w) - w->cursor.x), fmaxf(0, w->pos.y + w->size.y - pad.y - w->cursor.y));
}

API float igGetTextLineHeight(void) { return font_size(); }
API float igGetTextLineHeightWithSpacing(void) { return font_size() + F(ST(), ST_ITEM_SPACING, vec2).y; }
API float igGetFrameHeight(void) { return font_size() + F(ST(), ST_FRAME_PADDING, vec2).y * 2; }
API vec2 igCalcTextSize(const char *text, const char *end, b8 hide, float wrap) { return text_size(text, end, hide, wrap); }

/* ---- ID stack ---- */

API void igPushID_Str(const char *s) { push_id(get_id(s)); }
API void igPushID_Int(int i) { push_id(hash_data(&i, sizeof i, id_seed())); }
API void igPopID(void) { if (S()->id_depth) S()->id_depth--; }
API uint32_t igGetID_Str(const char *s) { return get_id(s); }

/* ---- text and widgets ---- */

API void igTextUnformatted(const char *text, const char *end)
{
    Stub *s = S();
    float wrap = -1, x = s->wrap_depth ? s->wrap_stack[s->wrap_depth - 1] : -1;
    /* The wrap position is window-local, 0 for the content's right edge. */
    if (x >= 0 && W()) wrap = (x > 0 ? W()->pos.x + x : content_right(W())) - W()->cursor.x;
    item_add(0, text_size(text, end, 0, wrap));
    draw_text(s->last_min, text, end, 0, wrap);
}

API void igLabelText(const char *label, const char *text)
{
    vec2 a = text_size(text, NULL, 0, -1), b = text_size(label, NULL, 1, -1);
    float x = item_width() + F(ST(), ST_ITEM_INNER_SPACING, vec2).x;
    item_add(get_id(label), V2(x + b.x, fmaxf(a.y, b.y)));
    draw_text(S()->last_min, text, NULL, 0, -1);
    draw_text(V2(S()->last_min.x + x, S()->last_min.y), label, NULL, 1, -1);
}

API void igSeparatorText(const char *label)
{
    item_add(0, text_size(label, NULL, 1, -1));
    vec2 t = draw_text(S()->last_min, label, NULL, 1, -1);
    S()->last_min = V2(S()->last_min.x + t.x + F(ST(), ST_ITEM_SPACING, vec2).x, S()->last_min.y + t.y * 0.5f);
    draw_separator();
}

API void igBullet(void)
{
    item_add(0, V2(font_size(), font_size()));
    dl_ellipse(DL(), V2(S()->last_min.x + font_size() * 0.5f, S()->last_min.y + font_size() * 0.5f), V2(font_size() * 0.2f, font_size() * 0.2f), 0, col(COL_TEXT), 0, 1, 1);
}

API b8 igButton(const char *label, vec2 size)
{
    vec2 f = frame_size(label, 0);
    int pressed = widget(label, V2(size.x > 0 ? size.x : f.x, size.y > 0 ? size.y : f.y));
    draw_button(label);
    return pressed;
}

API b8 igSmallButton(const char *label) { vec2 f = frame_size(label, 0); int pressed = widget(label, V2(f.x, font_size())); draw_button(label); return pressed; }
API b8 igInvisibleButton(const char *id, vec2 size, int flags) { (void)flags; return widget(id, size); }

API b8 igArrowButton(const char *id, int dir)
{
    float h = igGetFrameHeight();
    int pressed = widget(id, V2(h, h));
    draw_frame(S()->last_min, S()->last_max, state_col(COL_BUTTON));
    draw_arrow(V2(S()->last_min.x + h * 0.5f, S()->last_min.y + h * 0.5f), font_size() * 0.3f, dir, col(COL_TEXT));
    return pressed;
}

API b8 igCheckbox(const char *label, b8 *v)
{
    float h = igGetFrameHeight(), pad = fmaxf(1.0f, floorf(h / 6));
    int pressed = widget(label, V2(h + F(ST(), ST_ITEM_INNER_SPACING, vec2).x + text_size(label, NULL, 1, -1).x, h));
    if (pressed) *v = !*v;
    vec2 a = S()->last_min;
    draw_frame(a, V2(a.x + h, a.y + h), state_col(COL_FRAME_BG));
    if (*v) dl_check_mark(DL(), V2(a.x + pad, a.y + pad), col(COL_CHECK_MARK), h - pad * 2);
    draw_label(h + F(ST(), ST_ITEM_INNER_SPACING, vec2).x, label);
    return pressed;
}

API b8 igCheckboxFlags(const char *label, int *flags, int value)
{
    b8 all = (*flags & value) == value;
    int pressed = igCheckbox(label, &all);
    if (pressed) *flags = all ? *flags | value : *flags & ~value;
    return pressed;
}

API b8 igRadioButton(const char *label, b8 active)
{
    float h = igGetFrameHeight(), r = h * 0.5f;
    int pressed = widget(label, V2(h + F(ST(), ST_ITEM_INNER_SPACING, vec2).x + text_size(label, NULL, 1, -1).x, h));
    vec2 c = V2(S()->last_min.x + r, S()->last_min.y + r);
    dl_ellipse(DL(), c, V2(r, r), 0, state_col(COL_FRAME_BG), 0, 1, 1);
    if (active) dl_ellipse(DL(), c, V2(r - fmaxf(1.0f, floorf(h / 6)) - 1, r - fmaxf(1.0f, floorf(h / 6)) - 1), 0, col(COL_CHECK_MARK), 0, 1, 1);
    draw_label(h + F(ST(), ST_ITEM_INNER_SPACING, vec2).x, label);
    return pressed;
}

API void igImage(TexRef tex, vec2 size, vec2 uv0, vec2 uv1) { item_add(0, size); dl_image(DL(), tex, S()->last_min, S()->last_max, uv0, uv1, 0xFFFFFFFF); }

API void igImageWithBg(TexRef tex, vec2 size, vec2 uv0, vec2 uv1, vec4 bg, vec4 tint)
{
    item_add(0, size);
    dl_rect_filled(DL(), S()->last_min, S()->last_max, pack_color(bg), 0, 0);
    dl_image(DL(), tex, S()->last_min, S()->last_max, uv0, uv1, pack_color(tint));
}

API b8 igImageButton(const char *id, TexRef tex, vec2 size, vec2 uv0, vec2 uv1, vec4 bg, vec4 tint)
{
    int pressed = widget(id, size);
    draw_frame(S()->last_min, S()->last_max, state_col(COL_BUTTON));
    dl_rect_filled(DL(), S()->last_min, S()->last_max, pack_color(bg), 0, 0);
    dl_image(DL(), tex, S()->last_min, S()->last_max, uv0, uv1, pack_color(tint));
    return pressed;
}

/* Popups, menus, combos and tree nodes keep their open state per ID. */
static int toggle_open(uint32_t id, int pressed, int initial)
{
    int *open = storage(id, initial);
    if (pressed) *open = !*open;
    return *open;
}

/* A combo: its frame with the preview and an arrow, the label past it; open, its items list in
   a popup under it, which a click outside or on an item closes. */
API b8 igBeginCombo(const char *label, const char *preview, int flags)
{
    (void)flags;
    Stub *s = S();
    float w = item_width(), h = igGetFrameHeight();
    int pressed = widget(label, frame_size(label, w));
    uint32_t id = s->last_id;
    vec2 a = s->last_min, b = s->last_max, pad = F(ST(), ST_FRAME_PADDING, vec2);
    draw_frame(a, b, state_col(COL_FRAME_BG));
    dl_rect_filled(DL(), V2(b.x - h, a.y), b, state_col(COL_BUTTON), 0, 0);
    draw_arrow(V2(b.x - h * 0.5f, a.y + h * 0.5f), font_size() * 0.3f, 3, col(COL_TEXT));
    dl_push_clip(DL(), a, V2(b.x - h, b.y), 1);
    if (preview) draw_label(pad.x, preview);
    dl_pop_clip(DL());
    draw_label(w + F(ST(), ST_ITEM_INNER_SPACING, vec2).x, label);
    if (!toggle_open(id, pressed, 0)) return 0;
    s->next_pos = V2(a.x, b.y); s->next_pivot = V2(0, 0); s->next_pos_cond = 1;
    begin_popup(id, id, 0);
    igPushItemWidth(w);
    return 1;
}

API void igEndCombo(void) { igPopItemWidth(); end_window(); }

/* A combo of the items, the current one shown; picking one makes it current. */
static int combo_items(const char *label, int *current, int count, const char *(*item)(const void *, int), const void *items)
{
    int changed = 0;
    if (*current >= count) *current = count - 1;
    if (!igBeginCombo(label, *current >= 0 ? item(items, *current) : NULL, 0)) return 0;
    for (int i = 0; i < count; i++) {
        igPushID_Int(i);
        if (igSelectable(item(items, i), i == *current, 0, V2(0, 0))) { *current = i; changed = 1; }
        igPopID();
    }
    igEndCombo();
    return changed;
}

typedef struct { const char *(*get)(void *user, int i); void *user; } ItemGetter;
static const char *array_item(const void *items, int i) { return ((const char *const *)items)[i]; }
static const char *zero_separated_item(const void *items, int i) { const char *p = items; while (i--) p += strlen(p) + 1; return p; }
static const char *getter_item(const void *items, int i) { const ItemGetter *g = items; return g->get(g->user, i); }

API b8 igCombo_Str_arr(const char *label, int *current, const char **items, int count, int max_h) { (void)max_h; return combo_items(label, current, count, array_item, items); }
API b8 igCombo_Str(const char *label, int *current, const char *items, int max_h)
{
    int count = 0;
    for (const char *p = items; p && *p; p += strlen(p) + 1) count++;
    (void)max_h;
    return combo_items(label, current, count, zero_separated_item, items);
}
API b8 igCombo_FnStrPtr(const char *label, int *current, void *getter, void *user, int count, int max_h) { (void)max_h; ItemGetter g = { (const char *(*)(void *, int))getter, user }; return combo_items(label, current, count, getter_item, &g); }

/* Reads and writes one component of a scalar of the given ImGuiDataType as a double. */
static double get_scalar(int type, const void *p, int i)
{
    switch (type) {
    case 0: return ((const int8_t *)p)[i];   case 1: return ((const uint8_t *)p)[i];
    case 2: return ((const int16_t *)p)[i];  case 3: return ((const uint16_t *)p)[i];
    case 4: return ((const int32_t *)p)[i];  case 5: return ((const uint32_t *)p)[i];
    case 6: return (double)((const int64_t *)p)[i]; case 7: return (double)((const uint64_t *)p)[i];
    case 8: return ((const float *)p)[i];    default: return ((const double *)p)[i];
    }
}

static void set_scalar(int type, void *p, int i, double v)
{
    if (type < 8) v = round(v);
    switch (type) {
    case 0: ((int8_t *)p)[i] = (int8_t)v; break;   case 1: ((uint8_t *)p)[i] = (uint8_t)v; break;
    case 2: ((int16_t *)p)[i] = (int16_t)v; break; case 3: ((uint16_t *)p)[i] = (uint16_t)v; break;
    case 4: ((int32_t *)p)[i] = (int32_t)v; break; case 5: ((uint32_t *)p)[i] = (uint32_t)v; break;
    case 6: ((int64_t *)p)[i] = (int64_t)v; break; case 7: ((uint64_t *)p)[i] = (uint64_t)v; break;
    case 8: ((float *)p)[i] = (float)v; break;     default: ((double *)p)[i] = v; break;
    }
}

/* The component as its format shows it (ImGui's default without one): a float conversion gets
   the value as a double, an integer one as an integer, any other none. */
static void format_scalar(char *out, size_t n, int type, const void *data, int i, const char *format)
{
    double v = get_scalar(type, data, i);
    if (!format || !*format) format = type >= 8 ? "%.3f" : "%d";
    const char *p = format;
    while ((p = strchr(p, '%')) && p[1] == '%') p += 2;
    char conversion = p ? p[1 + strcspn(p + 1, "diouxXeEfFgGaAcspn")] : 0;
    if (conversion && strchr("eEfFgGaA", conversion)) snprintf(out, n, format, v);
    else if (conversion && strchr("diouxX", conversion)) snprintf(out, n, format, (long long)v);
    else snprintf(out, n, type >= 8 ? "%.3f" : "%.0f", v);
}

/* The last item's components as frames across the width, each with its value (a slider's with its
   grab between min and max), and the label past them. */
static void draw_scalars(const char *label, int type, const void *data, int components, float w, int slider, double min, double max, const char *format)
{
    Stub *s = S();
    float each = w / components, spacing = F(ST(), ST_ITEM_INNER_SPACING, vec2).x, grab = F(ST(), ST_GRAB_MIN_SIZE, float);
    char text[64];
    for (int i = 0; i < components; i++) {
        vec2 a = V2(s->last_min.x + i * each, s->last_min.y), b = V2(a.x + each - (i + 1 < components ? spacing : 0), a.y + igGetFrameHeight());
        draw_frame(a, b, state_col(COL_FRAME_BG));
        if (slider && max > min) {
            float x = a.x + 2 + (b.x - a.x - 4 - grab) * fminf(fmaxf((float)((get_scalar(type, data, i) - min) / (max - min)), 0), 1);
            dl_rect_filled(DL(), V2(x, a.y + 2), V2(x + grab, b.y - 2), col(COL_SLIDER_GRAB + s->last_active), 0, 0);
        }
        format_scalar(text, sizeof text, type, data, i, format);
        dl_push_clip(DL(), a, b, 1);
        draw_label(i * each + (b.x - a.x - text_size(text, NULL, 0, -1).x) * 0.5f, text);
        dl_pop_clip(DL());
    }
    draw_label(w + spacing, label);
}

/* One frame per component across the item width; the active component follows the mouse. */
static int scalar_widget(const char *label, int type, void *data, int components, int drag, float speed, const void *pmin, const void *pmax, const char *format)
{
    Stub *s = S();
    uint32_t id = get_id(label);
    float w = item_width();
    vec2 size = frame_size(label, w);
    size.x += F(ST(), ST_ITEM_INNER_SPACING, vec2).x + text_size(label, NULL, 1, -1).x;
    item_add(id, size);
    uint32_t *active = &F(g_ctx, CTX_ACTIVE_ID, uint32_t);
    double min = pmin ? get_scalar(type, pmin, 0) : 0, max = pmax ? get_scalar(type, pmax, 0) : 0;
    int changed = 0;
    if (s->last_hovered && mouse_clicked(0)) *active = id;
    if (*active == id && !mouse_down(0)) *active = 0;
    if (*active == id) {
        s->last_active = 1;
        float each = w / components;
        int c = (int)((mouse_pos().x - s->last_min.x) / each);
        if (c < 0) c = 0;
        if (c >= components) c = components - 1;
        double old = get_scalar(type, data, c), v = old;
        if (drag) v += F(IO(), IO_MOUSE_DELTA, vec2).x * (speed ? speed : 1.0f);
        else if (max > min) v = min + (max - min) * fminf(fmaxf((mouse_pos().x - s->last_min.x - c * each) / each, 0), 1);
        if (max > min) v = fmin(fmax(v, min), max);
        set_scalar(type, data, c, v);
        changed = get_scalar(type, data, c) != old;
    }
    draw_scalars(label, type, data, components, w, !drag, min, max, format);
    return changed;
}

API b8 igDragScalar(const char *l, int t, void *d, float sp, const void *mn, const void *mx, const char *f, int fl) { (void)fl; return scalar_widget(l, t, d, 1, 1, sp, mn, mx, f); }
API b8 igDragScalarN(const char *l, int t, void *d, int n, float sp, const void *mn, const void *mx, const char *f, int fl) { (void)fl; return scalar_widget(l, t, d, n, 1, sp, mn, mx, f); }
API b8 igSliderScalar(const char *l, int t, void *d, const void *mn, const void *mx, const char *f, int fl) { (void)fl; return scalar_widget(l, t, d, 1, 0, 0, mn, mx, f); }
API b8 igSliderScalarN(const char *l, int t, void *d, int n, const void *mn, const void *mx, const char *f, int fl) { (void)fl; return scalar_widget(l, t, d, n, 0, 0, mn, mx, f); }

API b8 igInputScalarN(const char *l, int t, void *d, int n, const void *st, const void *sf, const char *f, int fl)
{
    (void)st; (void)sf; (void)fl;
    float w = item_width();
    item_add(get_id(l), frame_size(l, w));
    draw_scalars(l, t, d, n, w, 0, 0, 0, f);
    return 0;
}

API b8 igInputScalar(const char *l, int t, void *d, const void *st, const void *sf, const char *f, int fl) { return igInputScalarN(l, t, d, 1, st, sf, f, fl); }

/* A text field: typed characters (io.InputQueueCharacters) append to the buffer while it is
   active, Backspace takes the last one off. With EnterReturnsTrue it answers true when Enter is
   pressed, else when the text changed. Drawn as its frame, the text (its end in view) and, while
   active, the cursor after it. */
API b8 igInputText(const char *label, char *buf, size_t size, int flags, void *cb, void *user)
{
    (void)cb; (void)user;
    Stub *s = S();
    uint32_t id = get_id(label);
    float w = item_width();
    item_add(id, frame_size(label, w));
    uint32_t *active = &F(g_ctx, CTX_ACTIVE_ID, uint32_t);
    if ((s->last_hovered && mouse_clicked(0)) || s->focus_next) *active = id;
    s->focus_next = 0;
    int changed = 0, enter = 0;
    if (*active == id) {
        s->last_active = 1;
        F(IO(), IO_WANT_TEXT_INPUT, b8) = 1;
        Vec *chars = (Vec *)(IO() + IO_INPUT_QUEUE_CHARS);
        size_t len = strlen(buf);
        for (int i = 0; i < chars->size; i++) {
            uint32_t c = ((uint32_t *)chars->data)[i];
            if (c >= 0x20 && c < 0x80 && len + 1 < size) { buf[len++] = (char)c; buf[len] = 0; changed = 1; }
        }
        chars->size = 0;
        if (len && igIsKeyPressed(KEY_BACKSPACE, 1)) {
            while (len && ((unsigned char)buf[--len] & 0xC0) == 0x80) {}
            buf[len] = 0;
            changed = 1;
        }
        enter = igIsKeyPressed(KEY_ENTER, 0) || igIsKeyPressed(KEY_KEYPAD_ENTER, 0);
    }
    vec2 a = s->last_min, b = V2(a.x + w, s->last_max.y), pad = F(ST(), ST_FRAME_PADDING, vec2);
    float text_w = text_size(buf, NULL, 0, -1).x, scroll = fmaxf(0, text_w + 2 - (w - pad.x * 2));
    draw_frame(a, b, state_col(COL_FRAME_BG));
    dl_push_clip(DL(), a, b, 1);
    draw_text(V2(a.x + pad.x - scroll, a.y + pad.y), buf, NULL, 0, -1);
    if (*active == id) {
        float x = roundf(a.x + pad.x - scroll + text_w) + 0.5f;
        dl_line(DL(), V2(x, a.y + pad.y), V2(x, a.y + pad.y + font_size()), col(COL_TEXT), 1);
    }
    dl_pop_clip(DL());
    draw_label(w + F(ST(), ST_ITEM_INNER_SPACING, vec2).x, label);
    return flags & INPUT_ENTER_RETURNS_TRUE ? enter : changed;
}

API b8 igColorEdit3(const char *l, float *c, int f) { (void)f; return scalar_widget(l, 8, c, 3, 1, 1.0f / 255, &(float){ 0 }, &(float){ 1 }, NULL); }
API b8 igColorEdit4(const char *l, float *c, int f) { (void)f; return scalar_widget(l, 8, c, 4, 1, 1.0f / 255, &(float){ 0 }, &(float){ 1 }, NULL); }
API b8 igColorPicker3(const char *l, float *c, int f) { return igColorEdit3(l, c, f); }
API b8 igColorButton(const char *id, vec4 color, int flags, vec2 size)
{
    (void)flags;
    float h = igGetFrameHeight();
    int pressed = widget(id, V2(size.x > 0 ? size.x : h, size.y > 0 ? size.y : h));
    dl_rect_filled(DL(), S()->last_min, S()->last_max, igColorConvertFloat4ToU32(color), F(ST(), ST_FRAME_ROUNDING, float), 0);
    dl_rect(DL(), S()->last_min, S()->last_max, col(COL_BORDER), F(ST(), ST_FRAME_ROUNDING, float), 0, 1);
    return pressed;
}

/* A tree node or header: framed ones (headers) on a header frame, others highlighted when hovered;
   an arrow right or down unless a leaf, then the label. */
API b8 igTreeNodeEx(const char *label, int flags)
{
    Stub *s = S();
    float fs = font_size();
    int pressed = widget(label, V2(item_width(), fs));
    int open = (flags & TN_LEAF) ? 1 : toggle_open(S()->last_id, pressed, (flags & TN_DEFAULT_OPEN) != 0);
    if (pressed) S()->last_toggled = 1;
    if (flags & TN_FRAMED) draw_frame(s->last_min, s->last_max, state_col(COL_HEADER));
    else if (s->last_hovered || s->last_active) dl_rect_filled(DL(), s->last_min, s->last_max, state_col(COL_HEADER), 0, 0);
    if (!(flags & TN_LEAF)) draw_arrow(V2(s->last_min.x + fs * 0.5f, s->last_min.y + fs * 0.5f), fs * 0.25f, open ? 3 : 1, col(COL_TEXT));
    draw_text(V2(s->last_min.x + fs + F(ST(), ST_FRAME_PADDING, vec2).x, s->last_min.y), label, NULL, 1, -1);
    if (open && !(flags & TN_NO_TREE_PUSH)) { igIndent(0); push_id(S()->last_id); }
    return open;
}

API void igTreePop(void) { igUnindent(0); igPopID(); }

API b8 igCollapsingHeader(const char *label, b8 *p_visible, int flags)
{
    if (p_visible && !*p_visible) return 0;
    return igTreeNodeEx(label, flags | TN_NO_TREE_PUSH);
}

/* Pressed in a popup, it closes the popup unless ImGuiSelectableFlags_NoAutoClosePopups. */
API b8 igSelectable(const char *label, b8 selected, int flags, vec2 size)
{
    vec2 t = text_size(label, NULL, 1, -1);
    int pressed = widget(label, V2(size.x > 0 ? size.x : fmaxf(t.x, item_width()), size.y > 0 ? size.y : t.y));
    draw_selectable(label, selected);
    close_popup_on_press(pressed && !(flags & 1));
    return pressed;
}

/* The menu bar's items go side by side in the bar under the title. */
API b8 igBeginMenuBar(void)
{
    Window *w = W();
    if (!w || !(w->flags & WF_MENU_BAR)) return 0;
    w->menu_cursor = w->cursor;
    w->cursor = V2(w->pos.x + win_pad(w).x, w->pos.y + w->title_h + F(ST(), ST_FRAME_PADDING, vec2).y);
    w->in_menu_bar = 1;
    dl_push_clip(w->dl, V2(w->pos.x, w->pos.y + w->title_h), V2(w->pos.x + w->size.x, w->pos.y + w->title_h + w->menu_h), 0);
    return 1;
}

API void igEndMenuBar(void) { Window *w = W(); if (w && w->in_menu_bar) { w->cursor = w->menu_cursor; w->in_menu_bar = 0; dl_pop_clip(w->dl); } }

/* An open menu lists its items in a popup under its label. In a menu bar, the pointer on a menu's
   label while another of the bar's menus is open opens this one instead. */
API b8 igBeginMenu(const char *label, b8 enabled)
{
    Stub *s = S();
    int pressed = enabled && widget(label, text_size(label, NULL, 1, -1));
    int *bar_open = W() && W()->in_menu_bar ? storage(W()->id ^ 0x3E7B, 0) : NULL;
    if (bar_open && enabled && s->last_hovered && *bar_open && *bar_open != (int)s->last_id && *storage(*bar_open, 0)) {
        *storage(*bar_open, 0) = 0;
        *storage(s->last_id, 0) = 1;
    }
    int open = toggle_open(s->last_id, pressed, 0) && enabled;
    if (bar_open && open) *bar_open = (int)s->last_id;
    if (enabled) draw_selectable(label, open);
    if (!open) return 0;
    s->next_pos = V2(s->last_min.x, s->last_max.y); s->next_pivot = V2(0, 0); s->next_pos_cond = 1;
    begin_popup(s->last_id, s->last_id, 0);
    return 1;
}

API void igEndMenu(void) { end_window(); }

/* Disabled, it is drawn faded and not pressed; its shortcut follows it faded. */
API b8 igMenuItem(const char *label, const char *shortcut, b8 selected, b8 enabled)
{
    igBeginDisabled(!enabled);
    int pressed = widget(label, text_size(label, NULL, 1, -1)) && enabled;
    draw_selectable(label, selected);
    if (shortcut) dl_text(DL(), font(), font_size(), V2(S()->last_max.x + F(ST(), ST_ITEM_SPACING, vec2).x * 2, S()->last_min.y), col(COL_TEXT_DISABLED), shortcut, NULL, -1);
    igEndDisabled();
    close_popup_on_press(pressed);
    return pressed;
}

API b8 igBeginTooltip(void)
{
    vec2 m = mouse_pos();
    S()->next_pos = V2(m.x + 16, m.y + 8); S()->next_pivot = V2(0, 0); S()->next_pos_cond = 1;
    Window *w = find_window("##Tooltip", 1);
    w->layer = LAYER_TOOLTIP;
    begin_window(w, WF_NO_TITLE_BAR | WF_ALWAYS_AUTO_RESIZE);
    return 1;
}

API void igEndTooltip(void) { end_window(); }
API void igOpenPopup(const char *id, int flags) { (void)flags; *storage(get_id(id), 0) = 1; }

/* An open popup's window fits its contents and appears at the mouse unless placed; a click
   outside it closes it, but on its opener. */
static void begin_popup(uint32_t pid, uint32_t opener, int flags)
{
    Stub *s = S();
    char name[32];
    snprintf(name, sizeof name, "##Popup_%08x", pid);
    if (!s->next_pos_cond) { s->next_pos = mouse_pos(); s->next_pivot = V2(0, 0); s->next_pos_cond = 2; }
    Window *w = find_window(name, 1);
    w->layer = LAYER_POPUP;
    w->popup_id = pid;
    w->opener_id = opener;
    begin_window(w, flags | WF_NO_TITLE_BAR | WF_ALWAYS_AUTO_RESIZE);
}

API b8 igBeginPopup(const char *id, int flags)
{
    uint32_t pid = get_id(id);
    if (!*storage(pid, 0)) return 0;
    begin_popup(pid, 0, flags);
    return 1;
}

API b8 igBeginPopupContextItem(const char *id, int flags)
{
    Stub *s = S();
    uint32_t pid = id ? get_id(id) : s->last_id;
    if (s->last_hovered && mouse_released((flags & 0x1F) ? 1 : 0)) *storage(pid, 0) = 1;
    if (!*storage(pid, 0)) return 0;
    begin_popup(pid, s->last_id, 0);
    return 1;
}

API void igEndPopup(void) { end_window(); }

API b8 igIsPopupOpen_Str(const char *id, int flags) { (void)flags; return *storage(get_id(id), 0) != 0; }

/* A modal is a popup window under its own name; a false *p_open closes it. */
API b8 igBeginPopupModal(const char *name, b8 *p_open, int flags)
{
    Stub *s = S();
    int *open = storage(get_id(name), 0);
    if (p_open && !*p_open) *open = 0;
    if (!*open) return 0;
    Window *w = find_window(name, 1);
    w->layer = LAYER_MODAL;
    begin_window(w, flags);
    s->modal = w;
    s->modal_id = get_id(name);
    return 1;
}

API char *igGetTopMostPopupModal(void)
{
    Stub *s = S();
    if (!s->modal || s->modal->last_active_frame < F(g_ctx, CTX_FRAME_COUNT, int) - 1 || !*storage(s->modal_id, 0)) return NULL;
    return s->modal->native;
}

API b8 igBeginTabBar(const char *id, int flags) { (void)flags; push_id(get_id(id)); *storage(id_seed() ^ 0x7AB, 0) = 0; return 1; }
API void igEndTabBar(void) { igPopID(); }

/* The first tab of a bar is selected until another one is clicked. */
API b8 igBeginTabItem(const char *label, b8 *p_open, int flags)
{
    (void)p_open; (void)flags;
    int pressed = widget(label, frame_size(label, 0));
    int *selected = storage(id_seed(), 0);
    int *count = storage(id_seed() ^ 0x7AB, 0);
    if (pressed || (!*selected && *count == 0)) *selected = (int)S()->last_id;
    (*count)++;
    Stub *s = S();
    dl_rect_filled(DL(), s->last_min, s->last_max, col(*selected == (int)s->last_id ? COL_TAB_SELECTED : s->last_hovered ? COL_TAB_HOVERED : COL_TAB), F(ST(), ST_FRAME_ROUNDING, float), 0x30);
    draw_label(F(ST(), ST_FRAME_PADDING, vec2).x, label);
    igSameLine(0, -1);
    return *selected == (int)S()->last_id;
}

API void igEndTabItem(void) {}
/* BeginDisabled(false) still takes an entry that its EndDisabled gives back. */
API void igBeginDisabled(b8 disabled)
{
    Stub *s = S();
    if (s->disabled_stack_depth == 64) return;
    s->disabled_stack[s->disabled_stack_depth++] = disabled;
    s->disabled_depth += disabled != 0;
}

API void igEndDisabled(void)
{
    Stub *s = S();
    if (s->disabled_stack_depth) s->disabled_depth -= s->disabled_stack[--s->disabled_stack_depth] != 0;
}
API void igSetItemDefaultFocus(void) {}
/* Only the next item (offset 0) is focused: a text input then takes the keyboard. */
API void igSetKeyboardFocusHere(int offset) { if (offset == 0) S()->focus_next = 1; }
API void igSetNextItemAllowOverlap(void) {}

/* ---- tables and columns: cells laid out left to right, a row per line ---- */

/* A table's rows each start under the last; with ImGuiTableFlags_RowBg (64) a row's background,
   reserved as it starts, spans it once it ends, in alternating colours. Its columns start at off[]
   past x0; a cell's items go within its column less the cell padding, clipped to the column. */
typedef struct {
    int columns, column, row, flags, setup, row_vtx, laid_out, clipped;
    float x0, total, row_y, off[17], init[16];
    int col_flags[16];
    char *dl;
    char labels[16][64];
} Table;
static Table g_tables[16];
static int g_table_depth;

/* ImGuiTableColumnFlags_WidthFixed (16) columns take the width given, or their label's; the others
   share the rest by their weights (1 where none is given). */
static void table_layout(Table *t)
{
    float width[16], fixed = 0, weights = 0, pad = F(ST(), ST_CELL_PADDING, vec2).x * 2;
    for (int i = 0; i < t->columns; i++) {
        int is_fixed = i < t->setup && t->col_flags[i] & 16;
        float init = i < t->setup && t->init[i] > 0 ? t->init[i] : 0;
        width[i] = is_fixed ? (init > 0 ? init : text_size(t->labels[i], NULL, 1, -1).x) + pad : 0;
        fixed += width[i];
        if (!is_fixed) weights += init > 0 ? init : 1;
    }
    for (int i = 0; i < t->columns; i++) {
        float init = i < t->setup && t->init[i] > 0 ? t->init[i] : 1;
        if (!(i < t->setup && t->col_flags[i] & 16)) width[i] = fmaxf(0, t->total - fixed) * init / weights;
        t->off[i + 1] = t->off[i] + width[i];
    }
    t->laid_out = 1;
}

static void table_row_end(Table *t)
{
    Window *w = W();
    if (t->clipped) { dl_pop_clip(t->dl); t->clipped = 0; }
    if (!w || t->row < 0) return;
    w->cell_left = w->cell_right = 0;
    w->cursor = V2(t->x0, fmaxf(w->cursor.y, w->cursor_max.y + F(ST(), ST_ITEM_SPACING, vec2).y));
    if (t->flags & 64) dl_set_rect(t->dl, t->row_vtx, V2(t->x0, t->row_y), V2(t->x0 + t->total, w->cursor_max.y), col(COL_TABLE_ROW_BG + (t->row & 1)));
}

API b8 igBeginTableEx(const char *name, uint32_t id, int columns, int flags, vec2 outer, float inner)
{
    (void)name; (void)inner;
    if (!W() || columns < 1 || columns > 16 || g_table_depth == 16) return 0;
    Table *t = &g_tables[g_table_depth++];
    memset(t, 0, sizeof *t);
    t->columns = columns; t->column = -1; t->row = -1; t->flags = flags;
    t->x0 = W()->cursor.x;
    t->total = outer.x > 0 ? outer.x : igGetContentRegionAvail().x;
    push_id(id);
    return 1;
}

API b8 igBeginTable(const char *id, int columns, int flags, vec2 outer, float inner) { return igBeginTableEx(id, get_id(id), columns, flags, outer, inner); }

API void igEndTable(void) { if (g_table_depth) { table_row_end(&g_tables[--g_table_depth]); igPopID(); } }

API void igTableNextRow(int flags, float h)
{
    (void)flags; (void)h;
    if (!g_table_depth || !W()) return;
    Table *t = &g_tables[g_table_depth - 1];
    table_row_end(t);
    if (!t->laid_out) table_layout(t);
    t->row++;
    t->column = -1;
    t->row_y = W()->cursor.y;
    t->dl = DL();
    if (t->flags & 64) t->row_vtx = dl_reserve_rect(t->dl);
}

API b8 igTableSetColumnIndex(int n)
{
    if (!g_table_depth || !W()) return 0;
    Table *t = &g_tables[g_table_depth - 1];
    if (n < 0 || n >= t->columns) return 0;
    if (t->row < 0) igTableNextRow(0, 0);
    Window *w = W();
    float pad = t->flags & (1 << 23) ? 0 : F(ST(), ST_CELL_PADDING, vec2).x; /* ImGuiTableFlags_NoPadInnerX */
    t->column = n;
    w->cell_left = t->x0 + t->off[n] + pad;
    w->cell_right = fmaxf(w->cell_left + 1, t->x0 + t->off[n + 1] - pad);
    w->cursor = V2(w->cell_left, t->row_y);
    if (t->clipped) dl_pop_clip(t->dl);
    dl_push_clip(t->dl, V2(t->x0 + t->off[n], -8192), V2(t->x0 + t->off[n + 1], 8192), 1);
    t->clipped = 1;
    return 1;
}

API b8 igTableNextColumn(void)
{
    if (!g_table_depth) return 0;
    Table *t = &g_tables[g_table_depth - 1];
    if (t->column + 1 >= t->columns) { igTableNextRow(0, 0); }
    return igTableSetColumnIndex(t->column + 1);
}

API void igTableSetupColumn(const char *label, int flags, float w, uint32_t user_id)
{
    (void)user_id;
    Table *t = g_table_depth ? &g_tables[g_table_depth - 1] : NULL;
    if (!t || t->setup >= t->columns) return;
    t->col_flags[t->setup] = flags;
    t->init[t->setup] = w;
    snprintf(t->labels[t->setup++], sizeof t->labels[0], "%s", label ? label : "");
}

API void igTableSetupScrollFreeze(int cols, int rows) { (void)cols; (void)rows; }

/* A row of the columns' labels on the header colour. */
API void igTableHeadersRow(void)
{
    igTableNextRow(0, 0);
    Table *t = g_table_depth ? &g_tables[g_table_depth - 1] : NULL;
    for (int i = 0; t && i < t->setup && igTableSetColumnIndex(i); i++) {
        vec2 a = W()->cursor;
        dl_rect_filled(DL(), V2(t->x0 + t->off[i], a.y), V2(t->x0 + t->off[i + 1], a.y + font_size()), col(COL_TABLE_HEADER_BG), 0, 0);
        item_add(0, text_size(t->labels[i], NULL, 1, -1));
        draw_text(a, t->labels[i], NULL, 1, -1);
    }
}
API void *igTableGetSortSpecs(void) { return NULL; }

API void igColumns(int count, const char *id, b8 borders)
{
    Window *w = W();
    (void)id; (void)borders;
    if (!w) return;
    if (count < 1) count = 1;
    if (count > 16) count = 16;
    w->columns = count;
    w->column = 0;
    float width = igGetContentRegionAvail().x / count;
    for (int i = 0; i < count; i++) w->column_x[i] = i * width;
}

API void igEndColumns(void)
{
    Window *w = W();
    if (!w || w->columns <= 1) return;
    w->columns = 1;
    w->column = 0;
    w->cursor.x = w->pos.x + win_pad(w).x + w->indent;
    if (w->cursor_max.y > w->cursor.y) w->cursor.y = w->cursor_max.y + F(ST(), ST_ITEM_SPACING, vec2).y;
}

API void igNextColumn(void)
{
    Window *w = W();
    if (!w || w->columns <= 1) return;
    w->column = (w->column + 1) % w->columns;
    w->cursor.x = w->pos.x + win_pad(w).x + w->indent + w->column_x[w->column];
    if (w->column) w->cursor.y = w->prev_line_end.y;
}

API float igGetColumnWidth(int i)
{
    Window *w = W();
    if (!w || w->columns <= 1) return igGetContentRegionAvail().x;
    if (i < 0) i = w->column;
    float end = i + 1 < w->columns ? w->column_x[i + 1] : w->size.x - 2 * win_pad(w).x;
    return end - w->column_x[i];
}

API void igSetColumnWidth(int i, float width)
{
    Window *w = W();
    if (!w || i < 0 || i + 1 >= w->columns) return;
    float delta = w->column_x[i] + width - w->column_x[i + 1];
    for (int k = i + 1; k < w->columns; k++) w->column_x[k] += delta;
}

/* ---- queries ---- */

/* ---- draw lists: the game's shapes, text, images and clip rects (draw.c) ---- */

API void ImDrawList_AddLine(char *dl, vec2 a, vec2 b, uint32_t c, float th) { dl_line(dl, a, b, c, th); }
API void ImDrawList_AddRect(char *dl, vec2 a, vec2 b, uint32_t c, float r, int fl, float th) { dl_rect(dl, a, b, c, r, fl, th); }
API void ImDrawList_AddRectFilled(char *dl, vec2 a, vec2 b, uint32_t c, float r, int fl) { dl_rect_filled(dl, a, b, c, r, fl); }
API void ImDrawList_AddQuad(char *dl, vec2 a, vec2 b, vec2 c, vec2 d, uint32_t color, float th) { vec2 p[4] = { a, b, c, d }; dl_poly(dl, p, 4, color, 1, th, 0); }
API void ImDrawList_AddQuadFilled(char *dl, vec2 a, vec2 b, vec2 c, vec2 d, uint32_t color) { vec2 p[4] = { a, b, c, d }; dl_poly(dl, p, 4, color, 1, 1, 1); }
API void ImDrawList_AddTriangle(char *dl, vec2 a, vec2 b, vec2 c, uint32_t color, float th) { vec2 p[3] = { a, b, c }; dl_poly(dl, p, 3, color, 1, th, 0); }
API void ImDrawList_AddTriangleFilled(char *dl, vec2 a, vec2 b, vec2 c, uint32_t color) { dl_triangle_filled(dl, a, b, c, color); }
API void ImDrawList_AddCircle(char *dl, vec2 c, float r, uint32_t color, int n, float th) { dl_ellipse(dl, c, V2(r, r), 0, color, n, th, 0); }
API void ImDrawList_AddCircleFilled(char *dl, vec2 c, float r, uint32_t color, int n) { dl_ellipse(dl, c, V2(r, r), 0, color, n, 1, 1); }
API void ImDrawList_AddEllipse(char *dl, vec2 c, vec2 r, uint32_t color, float rot, int n, float th) { dl_ellipse(dl, c, r, rot, color, n, th, 0); }
API void ImDrawList_AddEllipseFilled(char *dl, vec2 c, vec2 r, uint32_t color, float rot, int n) { dl_ellipse(dl, c, r, rot, color, n, 1, 1); }

API void ImDrawList_AddBezierCubic(char *dl, vec2 a, vec2 b, vec2 c, vec2 d, uint32_t color, float th, int n)
{
    vec2 p[129];
    if (n <= 0 || n > 128) n = 24;
    for (int i = 0; i <= n; i++) {
        float t = (float)i / n, u = 1 - t, w0 = u * u * u, w1 = 3 * u * u * t, w2 = 3 * u * t * t, w3 = t * t * t;
        p[i] = V2(w0 * a.x + w1 * b.x + w2 * c.x + w3 * d.x, w0 * a.y + w1 * b.y + w2 * c.y + w3 * d.y);
    }
    dl_poly(dl, p, n + 1, color, 0, th, 0);
}

API void ImDrawList_AddPolyline(char *dl, const vec2 *pts, int n, uint32_t c, int fl, float th) { dl_poly(dl, pts, n, c, fl & 1, th, 0); }
API void ImDrawList_AddText_Vec2(char *dl, vec2 pos, uint32_t c, const char *b, const char *e) { dl_text(dl, font(), font_size(), pos, c, b, e, -1); }
API void ImDrawList_AddImage(char *dl, TexRef tex, vec2 a, vec2 b, vec2 uva, vec2 uvb, uint32_t c) { dl_image(dl, tex, a, b, uva, uvb, c); }
API void ImDrawList_PushClipRect(char *dl, vec2 a, vec2 b, b8 intersect) { dl_push_clip(dl, a, b, intersect); }
API void ImDrawList_PopClipRect(char *dl) { dl_pop_clip(dl); }

/* ---- internal ---- */

API uint32_t igGetActiveID(void) { return F(g_ctx, CTX_ACTIVE_ID, uint32_t); }
/* The stand-in has no text input that replaces a slider or drag. */
API b8 igTempInputIsActive(uint32_t id) { (void)id; return 0; }
/* Nor a focus order: the current window is the focused one. */
API void igFocusWindow(char *window, int flags) { (void)window; (void)flags; }

/* Corners 0..3 and borders (4 + direction) hash under "#RESIZE" seeded by the window's ID. */
static uint32_t resize_id(char *window, int n) { return hash_data(&n, sizeof n, hash_str("#RESIZE", F(window, WIN_ID, uint32_t))); }
API uint32_t igGetWindowResizeCornerID(char *window, int n) { return resize_id(window, n); }
API uint32_t igGetWindowResizeBorderID(char *window, int dir) { return resize_id(window, dir + 4); }

API void igSeparatorEx(int flags, float thickness)
{
    if (!W()) return;
    item_add(0, flags & 2 ? V2(thickness, font_size()) : V2(W()->size.x, thickness)); /* 2: vertical */
    if (flags & 2) dl_rect_filled(DL(), S()->last_min, S()->last_max, col(COL_SEPARATOR), 0, 0);
    else draw_separator();
}

API void igRenderCheckMark(char *draw_list, vec2 pos, uint32_t c, float sz) { dl_check_mark(draw_list, pos, c, sz); }

API b8 igIsItemHovered(int flags) { (void)flags; return S()->last_hovered; }
API b8 igIsItemActive(void) { return S()->last_active; }
API b8 igIsItemFocused(void) { return S()->last_active; }
API b8 igIsItemClicked(int b) { return S()->last_hovered && mouse_clicked(b); }
API b8 igIsItemDeactivated(void) { return S()->last_deactivated; }
API b8 igIsItemToggledOpen(void) { return S()->last_toggled; }
API b8 igIsAnyItemHovered(void) { return S()->any_hovered; }
API b8 igIsAnyItemActive(void) { return F(g_ctx, CTX_ACTIVE_ID, uint32_t) != 0; }
API b8 igIsAnyItemFocused(void) { return F(g_ctx, CTX_ACTIVE_ID, uint32_t) != 0; }
API vec2 igGetItemRectMin(void) { return S()->last_min; }
API vec2 igGetItemRectMax(void) { return S()->last_max; }

API b8 igIsKeyPressed(int key, b8 repeat)
{
    if (key < KEY_NAMED_BEGIN || key >= KEY_NAMED_BEGIN + KEY_COUNT) return 0;
    char *k = IO() + IO_KEYS_DATA + (key - KEY_NAMED_BEGIN) * 16;
    float t = F(k, 4, float), rate = F(IO(), IO_KEY_REPEAT_RATE, float), delay = F(IO(), IO_KEY_REPEAT_DELAY, float);
    if (t == 0) return 1;
    if (!repeat || t <= delay || rate <= 0) return 0;
    float prev = F(k, 8, float);
    return (int)((prev - delay) / rate) != (int)((t - delay) / rate);
}

API b8 igIsMouseDown(int b) { return mouse_down(b); }
API b8 igIsMouseClicked(int b, b8 repeat) { (void)repeat; return mouse_clicked(b); }
API b8 igIsMouseDoubleClicked(int b) { return b >= 0 && b < 5 && F(IO(), IO_MOUSE_DOUBLE_CLICKED + b, b8); }
API b8 igIsMouseHoveringRect(vec2 min, vec2 max, b8 clip) { (void)clip; return mouse_in(min, max); }

static vec2 drag_delta(int b, float threshold)
{
    if (!mouse_down(b)) return V2(0, 0);
    vec2 p = mouse_pos(), c = F(IO(), IO_MOUSE_CLICKED_POS + b * 8, vec2);
    vec2 d = V2(p.x - c.x, p.y - c.y);
    if (threshold < 0) threshold = F(IO(), IO_DRAG_THRESHOLD, float);
    return d.x * d.x + d.y * d.y >= threshold * threshold ? d : V2(0, 0);
}

API b8 igIsMouseDragging(int b, float threshold) { vec2 d = drag_delta(b, threshold); return d.x != 0 || d.y != 0; }
API vec2 igGetMousePos(void) { return mouse_pos(); }
API vec2 igGetMouseDragDelta(int b, float threshold) { return drag_delta(b, threshold); }
API void igResetMouseDragDelta(int b) { if (b >= 0 && b < 5) F(IO(), IO_MOUSE_CLICKED_POS + b * 8, vec2) = mouse_pos(); }
API void igSetMouseCursor(int cursor) { S()->mouse_cursor = cursor; }
API const char *igGetClipboardText(void) { return S()->clipboard ? S()->clipboard : ""; }
API void igSetClipboardText(const char *text) { free(S()->clipboard); S()->clipboard = strdup(text ? text : ""); }

/* ---- IO input events, applied to the IO state at once ---- */

API void ImGuiIO_AddMousePosEvent(char *io, float x, float y) { F(io, IO_MOUSE_POS, vec2) = V2(x, y); }
/* A button's or key's change joins the queue NewFrame takes them from, unless it changes nothing. */
static void queue_event(char *io, int key, b8 down)
{
    Stub *s = (Stub *)(io - CTX_IO + CTX_SIZE);
    b8 *state = key < 5 ? &F(io, IO_MOUSE_DOWN + key, b8) : &F(io + IO_KEYS_DATA + (key - KEY_NAMED_BEGIN) * 16, 0, b8), last = *state;
    for (int i = 0; i < s->event_count; i++) if (s->events[i].key == key) last = s->events[i].down;
    if (last == down) return;
    if (s->event_count == 64) { *state = down; return; }
    s->events[s->event_count].key = key;
    s->events[s->event_count++].down = down;
}

API void ImGuiIO_AddMouseButtonEvent(char *io, int b, b8 down) { if (b >= 0 && b < 5) queue_event(io, b, down != 0); }
API void ImGuiIO_AddMouseWheelEvent(char *io, float x, float y) { F(io, IO_MOUSE_WHEEL_H, float) += x; F(io, IO_MOUSE_WHEEL, float) += y; }
API void ImGuiIO_AddFocusEvent(char *io, b8 focused) { F(io, IO_APP_FOCUS_LOST, b8) = !focused; }

API void ImGuiIO_AddKeyEvent(char *io, int key, b8 down)
{
    if (key == 1 << 12) F(io, IO_KEY_CTRL, b8) = down;
    else if (key == 1 << 13) F(io, IO_KEY_SHIFT, b8) = down;
    else if (key == 1 << 14) F(io, IO_KEY_ALT, b8) = down;
    else if (key == 1 << 15) F(io, IO_KEY_SUPER, b8) = down;
    else if (key >= KEY_NAMED_BEGIN && key < KEY_NAMED_BEGIN + KEY_COUNT) queue_event(io, key, down != 0);
}

API void ImGuiIO_AddKeyAnalogEvent(char *io, int key, b8 down, float value)
{
    ImGuiIO_AddKeyEvent(io, key, down);
    if (key >= KEY_NAMED_BEGIN && key < KEY_NAMED_BEGIN + KEY_COUNT) F(io + IO_KEYS_DATA + (key - KEY_NAMED_BEGIN) * 16, 12, float) = value;
}

API void ImGuiIO_AddInputCharacter(char *io, uint32_t c)
{
    struct { int size, cap; uint32_t *data; } *v = (void *)(io + IO_INPUT_QUEUE_CHARS);
    if (v->size == v->cap) { v->cap = v->cap ? v->cap * 2 : 16; v->data = realloc(v->data, v->cap * sizeof *v->data); }
    v->data[v->size++] = c;
}
