/*
 * Stand-in for the native ImPlot library that 011_EllatixImPlotApi binds as
 * "implot"; no package registry serves it (nor the ImGui 1.92 build it sits on).
 * It exports only the functions the game's plots reach (plus ImPlot's UTC time
 * calls, between ImPlotTime and C's struct tm) and keeps the state they read
 * back: the context with its ImPlotStyle at 011's offsets, the style variable
 * stack, each plot's axis limits across frames (set, or fitted to the
 * plotted data), the plot's place in the ImGui window as an item, its hover
 * state and the mouse position in plot coordinates. It draws nothing. Layout
 * and input go through the ImGui stand-in (libimgui), as ImPlot goes through
 * ImGui.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define API __attribute__((visibility("default")))

typedef struct { float x, y; } vec2;
typedef struct { float x, y, z, w; } vec4;
typedef struct { double x, y; } dvec2;
typedef struct { double min, max; } Range;
typedef uint8_t b8;
typedef struct { int64_t s; int32_t us; } PlotTime;

/* From the ImGui stand-in. */
extern uint32_t igGetID_Str(const char *s);
extern b8 igInvisibleButton(const char *id, vec2 size, int flags);
extern b8 igIsItemHovered(int flags);
extern vec2 igGetItemRectMin(void);
extern vec2 igGetItemRectMax(void);
extern vec2 igGetContentRegionAvail(void);
extern vec2 igGetMousePos(void);
extern char *igGetCurrentWindow(void);

/* Sizes and offsets from 011 (ImPlotApi.gen.cs). */
enum {
    CTX_SIZE = 1584, CTX_STYLE = 256,
    ST_LINE_WEIGHT = 0, ST_FILL_ALPHA = 16, ST_VEC2_FIRST = 44, VAR_VEC2_FIRST = 11, VAR_COUNT = 27,
    ST_PLOT_PADDING = 92, ST_FIT_PADDING = 148, ST_PLOT_DEFAULT_SIZE = 156, ST_PLOT_MIN_SIZE = 164,
    AXIS_COUNT = 6, X1 = 0, Y1 = 3, AXIS_AUTO_FIT = 1 << 11, COND_ALWAYS = 1,
};

#define F(base, off, T) (*(T *)((char *)(base) + (off)))

typedef struct {
    uint32_t id;
    Range limits[AXIS_COUNT];
    int axis_flags[AXIS_COUNT];
    Range fit[AXIS_COUNT];     /* extents of this frame's data, for AutoFit axes */
    vec2 plot_min, plot_max;   /* the plot area inside the frame */
    int hovered, initialized;
} Plot;

typedef struct { int off; vec2 value; } StyleMod;

typedef struct {
    Plot plots[64];
    int plot_count;
    Plot *current;
    StyleMod style_stack[64];
    int style_depth;
    vec4 next_line_col, next_fill_col;
    float next_line_weight, next_fill_alpha;
} State;

static char *g_ctx;

static State *S(void) { return (State *)(g_ctx + CTX_SIZE); }
static char *ST(void) { return g_ctx + CTX_STYLE; }
static vec2 V2(float x, float y) { vec2 v = { x, y }; return v; }

static void require_context(void)
{
    if (!g_ctx) {
        fprintf(stderr, "ImPlot: no current context. Did you call ImPlot::CreateContext()?\n");
        abort();
    }
}

/* ---- context ---- */

API char *CreateContext(void)
{
    char *ctx = calloc(1, CTX_SIZE + sizeof(State));
    char *st = ctx + CTX_STYLE;
    F(st, ST_LINE_WEIGHT, float) = 1.0f;
    F(st, ST_FILL_ALPHA, float) = 1.0f;
    F(st, ST_PLOT_PADDING, vec2) = V2(10, 10);
    F(st, ST_FIT_PADDING, vec2) = V2(0, 0);
    F(st, ST_PLOT_DEFAULT_SIZE, vec2) = V2(400, 300);
    F(st, ST_PLOT_MIN_SIZE, vec2) = V2(200, 150);
    if (!g_ctx) g_ctx = ctx;
    return ctx;
}

API void DestroyContext(char *ctx)
{
    if (!ctx) ctx = g_ctx;
    if (ctx == g_ctx) g_ctx = NULL;
    free(ctx);
}

API char *GetCurrentContext(void) { return g_ctx; }
API void SetCurrentContext(char *ctx) { g_ctx = ctx; }

/* ---- style ---- */

/* The vec2 variables (MajorTickLen .. PlotMinSize) sit 8 bytes apart in ImPlotStyle. */
API void PushStyleVar_2(int idx, const vec2 *val)
{
    require_context();
    State *s = S();
    if (idx < VAR_VEC2_FIRST || idx >= VAR_COUNT || s->style_depth == 64) return;
    int off = ST_VEC2_FIRST + (idx - VAR_VEC2_FIRST) * 8;
    s->style_stack[s->style_depth++] = (StyleMod){ off, F(ST(), off, vec2) };
    F(ST(), off, vec2) = *val;
}

API void PopStyleVar(int count)
{
    require_context();
    State *s = S();
    while (count-- > 0 && s->style_depth > 0) {
        StyleMod *m = &s->style_stack[--s->style_depth];
        F(ST(), m->off, vec2) = m->value;
    }
}

/* A negative alpha or weight means "from the style", as in ImPlot. */
API void SetNextLineStyle(const vec4 *col, float weight)
{
    require_context();
    S()->next_line_col = *col;
    S()->next_line_weight = weight;
}

API void SetNextFillStyle(const vec4 *col, float alpha_mod)
{
    require_context();
    S()->next_fill_col = *col;
    S()->next_fill_alpha = alpha_mod;
}

/* ---- plots ---- */

/* Zero takes the default size, a negative size the space left less that much (at least PlotMinSize). */
static float item_extent(float size, float avail, float def, float min)
{
    if (size == 0) return def;
    if (size < 0) return fmaxf(fmaxf(4.0f, avail + size), min);
    return size;
}

API b8 BeginPlot(const char *title_id, const vec2 *size, int flags)
{
    (void)flags;
    require_context();
    State *s = S();
    if (!igGetCurrentWindow()) return 0;
    uint32_t id = igGetID_Str(title_id);
    Plot *p = NULL;
    for (int i = 0; i < s->plot_count; i++)
        if (s->plots[i].id == id) p = &s->plots[i];
    if (!p) {
        if (s->plot_count == 64) return 0;
        p = &s->plots[s->plot_count++];
        memset(p, 0, sizeof *p);
        p->id = id;
        for (int a = 0; a < AXIS_COUNT; a++) p->limits[a] = (Range){ 0, 1 };
    }
    vec2 avail = igGetContentRegionAvail();
    vec2 def = F(ST(), ST_PLOT_DEFAULT_SIZE, vec2), min = F(ST(), ST_PLOT_MIN_SIZE, vec2);
    vec2 frame = V2(item_extent(size->x, avail.x, def.x, min.x), item_extent(size->y, avail.y, def.y, min.y));
    igInvisibleButton(title_id, frame, 0);
    vec2 pad = F(ST(), ST_PLOT_PADDING, vec2), fmin = igGetItemRectMin(), fmax = igGetItemRectMax();
    p->plot_min = V2(fmin.x + pad.x, fmin.y + pad.y);
    p->plot_max = V2(fmax.x - pad.x, fmax.y - pad.y);
    vec2 m = igGetMousePos();
    p->hovered = igIsItemHovered(0) && m.x >= p->plot_min.x && m.y >= p->plot_min.y && m.x < p->plot_max.x && m.y < p->plot_max.y;
    for (int a = 0; a < AXIS_COUNT; a++) p->fit[a] = (Range){ INFINITY, -INFINITY };
    s->current = p;
    return 1;
}

/* Axes with AutoFit take the extents of this frame's data, widened by FitPadding on each side. */
API void EndPlot(void)
{
    require_context();
    Plot *p = S()->current;
    vec2 fit_pad = F(ST(), ST_FIT_PADDING, vec2);
    for (int a = 0; a < AXIS_COUNT; a++) {
        Range r = p->fit[a];
        if (!(p->axis_flags[a] & AXIS_AUTO_FIT) || r.min > r.max) continue;
        double pad = (r.max - r.min) * (a < Y1 ? fit_pad.x : fit_pad.y);
        if (r.min == r.max) pad = 0.5;
        p->limits[a] = (Range){ r.min - pad, r.max + pad };
    }
    p->initialized = 1;
    S()->current = NULL;
}

API void SetupAxes(const char *x_label, const char *y_label, int x_flags, int y_flags)
{
    (void)x_label; (void)y_label;
    require_context();
    S()->current->axis_flags[X1] = x_flags;
    S()->current->axis_flags[Y1] = y_flags;
}

/* Limits are set on the plot's first frame, or on every frame with ImPlotCond_Always. */
API void SetupAxisLimits(int axis, double v_min, double v_max, int cond)
{
    require_context();
    Plot *p = S()->current;
    if (cond == COND_ALWAYS || !p->initialized) p->limits[axis] = (Range){ v_min, v_max };
}

API void SetupLegend(int location, int flags) { (void)location; (void)flags; require_context(); }
API void SetupFinish(void) { require_context(); }

API b8 IsPlotHovered(void) { require_context(); return S()->current->hovered; }

API dvec2 GetPlotMousePos(int x_axis, int y_axis)
{
    require_context();
    Plot *p = S()->current;
    Range x = p->limits[x_axis < 0 ? X1 : x_axis], y = p->limits[y_axis < 0 ? Y1 : y_axis];
    vec2 m = igGetMousePos();
    dvec2 r = {
        x.min + (m.x - p->plot_min.x) / (p->plot_max.x - p->plot_min.x) * (x.max - x.min),
        y.min + (p->plot_max.y - m.y) / (p->plot_max.y - p->plot_min.y) * (y.max - y.min),
    };
    return r;
}

/* ---- items: each one widens the fit extents of the current axes and uses up the next-item style ---- */

static void fit(int axis, double v)
{
    Range *r = &S()->current->fit[axis];
    if (isnan(v) || isinf(v)) return;
    if (v < r->min) r->min = v;
    if (v > r->max) r->max = v;
}

/* Element i of a strided array, read from (offset + i) % count as ImPlot does. */
static double at(const double *data, int i, int count, int offset, int stride)
{
    return *(const double *)((const char *)data + (size_t)((offset + i) % count) * stride);
}

static void item_done(void)
{
    State *s = S();
    s->next_line_col = s->next_fill_col = (vec4){ 0, 0, 0, -1 };
    s->next_line_weight = s->next_fill_alpha = -1;
}

API void PlotLine_0_double(const char *label_id, const double *values, int count, double xscale, double xstart, int flags, int offset, int stride)
{
    (void)label_id; (void)flags;
    require_context();
    for (int i = 0; i < count; i++) {
        fit(X1, xstart + i * xscale);
        fit(Y1, at(values, i, count, offset, stride));
    }
    item_done();
}

API void PlotLine_1_double(const char *label_id, const double *xs, const double *ys, int count, int flags, int offset, int stride)
{
    (void)label_id; (void)flags;
    require_context();
    for (int i = 0; i < count; i++) {
        fit(X1, at(xs, i, count, offset, stride));
        fit(Y1, at(ys, i, count, offset, stride));
    }
    item_done();
}

API void PlotShaded_1_double(const char *label_id, const double *xs, const double *ys, int count, double yref, int flags, int offset, int stride)
{
    PlotLine_1_double(label_id, xs, ys, count, flags, offset, stride);
    if (count > 0) fit(Y1, yref);
}

API void PlotShaded_2_double(const char *label_id, const double *xs, const double *ys1, const double *ys2, int count, int flags, int offset, int stride)
{
    PlotLine_1_double(label_id, xs, ys1, count, flags, offset, stride);
    for (int i = 0; i < count; i++) fit(Y1, at(ys2, i, count, offset, stride));
}

API void PlotInfLines_double(const char *label_id, const double *values, int count, int flags, int offset, int stride)
{
    (void)label_id; (void)flags;
    require_context();
    for (int i = 0; i < count; i++) fit(X1, at(values, i, count, offset, stride));
    item_done();
}

/*
 * Counts the values into bins over the range (the data's own when the range is
 * empty) and returns the largest count. A negative bins is a rule; the callers
 * use the default, Sturges: ceil(log2(count) + 1) bins.
 */
API double PlotHistogram_double(const char *label_id, const double *values, int count, int bins, double bar_scale, Range range, int flags)
{
    (void)label_id; (void)bar_scale; (void)flags;
    require_context();
    if (count <= 0) { item_done(); return 0; }
    if (range.min == 0 && range.max == 0) {
        range = (Range){ INFINITY, -INFINITY };
        for (int i = 0; i < count; i++) {
            if (values[i] < range.min) range.min = values[i];
            if (values[i] > range.max) range.max = values[i];
        }
    }
    if (bins < 0) bins = (int)ceil(log2(count) + 1);
    double width = (range.max - range.min) / bins, max_count = 0;
    int *counts = calloc(bins, sizeof *counts);
    for (int i = 0; i < count; i++) {
        if (values[i] < range.min || values[i] > range.max) continue;
        int b = width > 0 ? (int)((values[i] - range.min) / width) : 0;
        if (b >= bins) b = bins - 1;
        if (++counts[b] > max_count) max_count = counts[b];
    }
    free(counts);
    fit(X1, range.min);
    fit(X1, range.max);
    fit(Y1, 0);
    fit(Y1, max_count);
    item_done();
    return max_count;
}

/* ImPlot's GetGmtTime and MkGmtTime: seconds since the epoch to UTC fields and back. */
API struct tm *GetGmtTime_internal(const PlotTime *t, struct tm *ptm)
{
    time_t s = (time_t)t->s;
    return gmtime_r(&s, ptm);
}

API PlotTime MkGmtTime_internal(struct tm *ptm)
{
    PlotTime t = { (int64_t)timegm(ptm), 0 };
    if (t.s < 0) t.s = 0;
    return t;
}
