/*
 * Declares the native entry points of the ImPlot plotting library for the managed ImPlot class.
 * Each member of the nested PInvoke class is a partial static method bound to the native "implot"
 * library through LibraryImport. No member converts managed data: text crosses as byte pointers to
 * null-terminated UTF-8, single C++ reference arguments cross as pointers to one value, and arrays
 * cross as pointers with separate counts, so callers keep every pointed-to buffer fixed and alive
 * for at least the call. Every plot routine that takes typed arrays comes in ten copies, one per
 * element type named by its suffix (float, double, sbyte, byte, short, ushort, int, uint, long,
 * ulong). Within a frame the calls follow ImPlot's order: a context is current, BeginPlot
 * succeeds, Setup calls run, then plot items, then EndPlot.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;


namespace Ellatix.ImPlotApi;


public abstract unsafe partial class ImPlot
{
    public partial class PInvoke
    {
        /// <summary>
        /// No EntryPoint is given, so the exported symbol looked up is the method name itself,
        /// AddColormap_0 here. Renaming any method in this class changes the symbol searched for,
        /// and the mismatch surfaces as EntryPointNotFoundException on the first call, not at build
        /// time; a missing library surfaces as DllNotFoundException. This variant registers a
        /// colormap from size float4 colors read from cols, and the returned ImPlotColormap is the
        /// index later passed as cmap.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotColormap AddColormap_0(byte* name, Ellatix.Numerics.float4* cols, int size, Bool8 qual);

        /// <summary>
        /// Same registration as AddColormap_0, but cols holds size packed 32-bit colors. In ImPlot,
        /// qual marks the map as qualitative, so sampling picks discrete entries instead of
        /// blending; ImPlot expects more than one color and a name not yet registered.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotColormap AddColormap_1(byte* name, uint* cols, int size, Bool8 qual);

        /// <summary>
        /// Draws an annotation at plot coordinates (x, y) shifted by pix_offset pixels. col and
        /// pix_offset are read through their pointers during the call, so both must point at valid
        /// values. With clamp set, ImPlot keeps the label inside the plot area; round selects
        /// rounding of the displayed coordinate text.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void Annotation_0(double x, double y, Ellatix.Numerics.float4* col, Ellatix.Numerics.float2* pix_offset, Bool8 clamp, Bool8 round);

        /// <summary>
        /// Differs from Annotation_0 by showing the text in fmt instead of the coordinate value;
        /// fmt is passed as raw null-terminated bytes.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void Annotation_1(double x, double y, Ellatix.Numerics.float4* col, Ellatix.Numerics.float2* pix_offset, Bool8 clamp, byte* fmt);

        /// <summary>
        /// Starts a group, keyed by group_id, of plots whose axis paddings are aligned so the plot
        /// areas line up, stacked vertically or side by side as vertical chooses. Under ImPlot's
        /// pairing rule, EndAlignedPlots is called only when this returned true; calling it after a
        /// false result unbalances the native stack.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginAlignedPlots(byte* group_id, Bool8 vertical);

        /// <summary>
        /// The drag-and-drop calls follow ImGui's protocol: a true result opens the source or
        /// target, the caller then sets or accepts a payload through ImGui, and closes it with
        /// EndDragDropSource or EndDragDropTarget. A false result needs no closing call. These act
        /// on the current plot, so they run between BeginPlot and EndPlot.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropSourceAxis(ImAxis axis, Ellatix.ImGuiApi.ImGuiDragDropFlags flags);

        /// <summary>
        /// Makes the legend entry of the item labelled label_id a drag source; the text must match
        /// the label_id the item was plotted with in the current plot.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropSourceItem(byte* label_id, Ellatix.ImGuiApi.ImGuiDragDropFlags flags);

        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropSourcePlot(Ellatix.ImGuiApi.ImGuiDragDropFlags flags);

        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropTargetAxis(ImAxis axis);

        /// <summary>
        /// Targets the legend area, so a payload can be dropped onto the legend rather than onto an
        /// axis or the plot area.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropTargetLegend();

        [LibraryImport("implot")]
        public static partial Bool8 BeginDragDropTargetPlot();

        /// <summary>
        /// Opens a popup tied to the legend entry label_id when mouse_button is clicked on it.
        /// Content is added with ImGui calls, and EndLegendPopup closes it only after a true
        /// result.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginLegendPopup(byte* label_id, Ellatix.ImGuiApi.ImGuiMouseButton mouse_button);

        /// <summary>
        /// Begins a plot titled by title_id, with the pixel size read through size. A false result
        /// means the plot is not shown this frame, and then no Setup, plot item or EndPlot call may
        /// follow for it. After a true result, Setup calls must precede the first plot item, and
        /// EndPlot must close the plot in the same frame.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginPlot(byte* title_id, Ellatix.Numerics.float2* size, ImPlotFlags flags);

        /// <summary>
        /// Lays out rows by cols cells; each BeginPlot and EndPlot pair issued before EndSubplots
        /// fills the next cell. row_ratios and col_ratios may be null. When given, they must hold
        /// rows and cols floats, and ImPlot reads them as relative sizes and writes new ratios back
        /// when the user drags a divider, so they must stay valid for the whole block. Example:
        /// rows 2 and cols 3 give six cells and need a 2-float and a 3-float array. EndSubplots
        /// follows only a true result.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 BeginSubplots(byte* title_id, int rows, int cols, Ellatix.Numerics.float2* size, ImPlotSubplotFlags flags, float* row_ratios, float* col_ratios);

        /// <summary>
        /// Clears the item colors ImPlot has remembered for the plot titled plot_title_id, so its
        /// items pick fresh colors from the current colormap. In ImPlot a null title clears the
        /// cache of every plot.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void BustColorCache(byte* plot_title_id);

        /// <summary>
        /// Discards the box selection of the current plot; IsPlotSelected then reports false until
        /// the user selects again.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void CancelPlotSelection();

        /// <summary>
        /// An ImGui button painted with colormap cmap, reporting a click through its result.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 ColormapButton(byte* label, Ellatix.Numerics.float2* size, ImPlotColormap cmap);

        [LibraryImport("implot")]
        public static partial void ColormapIcon(ImPlotColormap cmap);

        /// <summary>
        /// Draws a color bar that maps scale_min..scale_max onto colormap cmap. format is the tick
        /// label format, and size is the pixel size read through its pointer.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void ColormapScale(byte* label, double scale_min, double scale_max, Ellatix.Numerics.float2* size, byte* format, ImPlotColormapScaleFlags flags, ImPlotColormap cmap);

        [LibraryImport("implot")]
        public static partial Bool8 ColormapSlider(byte* label, float* t, Ellatix.Numerics.float4* @out, byte* format, ImPlotColormap cmap);

        /// <summary>
        /// Returns a new native ImPlot context, which in ImPlot also becomes current when no
        /// context is current yet. The pointer belongs to the native side and is released only
        /// through DestroyContext. An ImGui context has to exist as well, because ImPlot draws
        /// through ImGui.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotContext* CreateContext();

        /// <summary>
        /// In ImPlot a null ctx destroys the current context, and destroying the current one leaves
        /// none current, so later calls need SetCurrentContext first. Pointers obtained from
        /// GetStyle, GetInputMap or GetColormapName for that context become invalid.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void DestroyContext(ImPlotContext* ctx);

        /// <summary>
        /// x is read and written in place: the line is drawn at *x, a drag stores the new position
        /// there, and the result reports whether it changed this frame. id must be unique among the
        /// drag tools of the plot. out_clicked, out_hovered and held may be null; when non-null,
        /// each receives its state.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 DragLineX(int id, double* x, Ellatix.Numerics.float4* col, float thickness, ImPlotDragToolFlags flags, Bool8* out_clicked, Bool8* out_hovered, Bool8* held);

        /// <summary>
        /// Horizontal counterpart of DragLineX, editing the y value in place under the same id and
        /// out-parameter rules.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 DragLineY(int id, double* y, Ellatix.Numerics.float4* col, float thickness, ImPlotDragToolFlags flags, Bool8* out_clicked, Bool8* out_hovered, Bool8* held);

        /// <summary>
        /// Edits *x and *y together; size is the point radius in pixels.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 DragPoint(int id, double* x, double* y, Ellatix.Numerics.float4* col, float size, ImPlotDragToolFlags flags, Bool8* out_clicked, Bool8* out_hovered, Bool8* held);

        /// <summary>
        /// Edits the four corner coordinates in place. Dragging an edge changes only that edge's
        /// values, and dragging the body shifts all four. Example: rectangle (0,0)-(2,1) dragged
        /// right by 1 plot unit becomes (1,0)-(3,1).
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 DragRect(int id, double* x1, double* y1, double* x2, double* y2, Ellatix.Numerics.float4* col, ImPlotDragToolFlags flags, Bool8* out_clicked, Bool8* out_hovered, Bool8* held);

        [LibraryImport("implot")]
        public static partial void EndAlignedPlots();

        [LibraryImport("implot")]
        public static partial void EndDragDropSource();

        [LibraryImport("implot")]
        public static partial void EndDragDropTarget();

        [LibraryImport("implot")]
        public static partial void EndLegendPopup();

        /// <summary>
        /// Closes the plot opened by a successful BeginPlot and renders what was submitted for it.
        /// Buffers given to SetupAxisLinks, SetNextAxisLinks, SetupAxisFormat_1 and
        /// SetupAxisScale_1 are still used until this returns.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void EndPlot();

        /// <summary>
        /// Closes a block opened by a successful BeginSubplots, after all of its cell plots have
        /// ended.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void EndSubplots();

        /// <summary>
        /// Returns key color idx of cmap. ImPlot wraps idx modulo the colormap size, so with 10
        /// colors idx 12 returns the same color as idx 2.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float4 GetColormapColor(int idx, ImPlotColormap cmap);

        /// <summary>
        /// Counts the built-in colormaps plus those added by AddColormap; valid ImPlotColormap
        /// values run from zero to this count minus one.
        /// </summary>
        [LibraryImport("implot")]
        public static partial int GetColormapCount();

        /// <summary>
        /// Looks a colormap up by name; in ImPlot an unknown name yields a negative value, not a
        /// usable index.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotColormap GetColormapIndex(byte* name);

        /// <summary>
        /// Returns a pointer into text held by the native context. It must not be freed and stays
        /// valid only while that context lives, so copy it into a managed string before
        /// DestroyContext.
        /// </summary>
        [LibraryImport("implot")]
        public static partial byte* GetColormapName(ImPlotColormap cmap);

        [LibraryImport("implot")]
        public static partial int GetColormapSize(ImPlotColormap cmap);

        /// <summary>
        /// Null when no ImPlot context is current.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotContext* GetCurrentContext();

        /// <summary>
        /// Points at the live input mapping of the current context. Writes through it change which
        /// mouse buttons and modifiers drive panning, zooming and selection from the next
        /// interaction on.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotInputMap* GetInputMap();

        /// <summary>
        /// Color of the most recently submitted plot item, for drawing matching decorations right
        /// after that item's call.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float4 GetLastItemColor();

        [LibraryImport("implot")]
        public static partial byte* GetMarkerName(ImPlotMarker idx);

        /// <summary>
        /// The ImGui draw list of the current plot, for custom drawing between BeginPlot and
        /// EndPlot. Wrap such drawing in PushPlotClipRect and PopPlotClipRect to keep it inside the
        /// plot area.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.ImGuiApi.ImDrawList* GetPlotDrawList();

        /// <summary>
        /// Visible ranges of the chosen x and y axes of the current plot. The rectangle is returned
        /// by value, so later zooming does not change the copy.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotRect GetPlotLimits(ImAxis x_axis, ImAxis y_axis);

        /// <summary>
        /// Mouse position in plot coordinates of the chosen axes; it is meaningful mainly while
        /// IsPlotHovered reports true.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 GetPlotMousePos(ImAxis x_axis, ImAxis y_axis);

        /// <summary>
        /// Top-left corner of the current plot area in screen pixels; with GetPlotSize it bounds
        /// the region that PlotToPixels maps into.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float2 GetPlotPos();

        /// <summary>
        /// Bounds of the current box selection in plot coordinates of the chosen axes; check
        /// IsPlotSelected first.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotRect GetPlotSelection(ImAxis x_axis, ImAxis y_axis);

        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float2 GetPlotSize();

        /// <summary>
        /// Live style of the current context. Fields written through this pointer persist, unlike
        /// PushStyleVar changes, which PopStyleVar undoes.
        /// </summary>
        [LibraryImport("implot")]
        public static partial ImPlotStyle* GetStyle();

        [LibraryImport("implot")]
        public static partial byte* GetStyleColorName(ImPlotCol idx);

        /// <summary>
        /// Sets the legend visibility of the next item. With ImPlotCond Once it applies only the
        /// first time the item appears; with Always it overrides the user's legend toggling every
        /// frame.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void HideNextItem(Bool8 hidden, ImPlotCond cond);

        /// <summary>
        /// Member calls on a native ImPlotRange: target acts as the object, so it must point at a
        /// valid range. Contains tests Min &lt;= value &lt;= Max, inclusive at both ends: for range
        /// [2, 5], 2 and 5 are inside and 5.1 is not.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 ImPlotRange_Contains(ImPlotRange* target, double value);

        /// <summary>
        /// Max minus Min, so range [2, 5] gives 3; a range with Min above Max gives a negative
        /// size.
        /// </summary>
        [LibraryImport("implot")]
        public static partial double ImPlotRange_Size(ImPlotRange* target);

        /// <summary>
        /// Limits value to [Min, Max]: for range [2, 5], 7 becomes 5, 1 becomes 2, and 3 stays 3.
        /// </summary>
        [LibraryImport("implot")]
        public static partial double ImPlotRange_Clamp(ImPlotRange* target, double value);

        /// <summary>
        /// A rectangle holds an X range and a Y range, and a point is inside only when x lies in X
        /// and y lies in Y, both inclusive. This variant reads the point through p, while
        /// ImPlotRect_Contains_1 takes the coordinates directly.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 ImPlotRect_Contains_0(ImPlotRect* target, Ellatix.Numerics.double2* p);

        [LibraryImport("implot")]
        public static partial Bool8 ImPlotRect_Contains_1(ImPlotRect* target, double x, double y);

        /// <summary>
        /// Both range sizes as one pair: a rectangle with X [0, 4] and Y [1, 3] gives (4, 2).
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 ImPlotRect_Size(ImPlotRect* target);

        /// <summary>
        /// Clamps each coordinate into its own range: with X [0, 4] and Y [1, 3], point (5, 0)
        /// becomes (4, 1).
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 ImPlotRect_Clamp_0(ImPlotRect* target, Ellatix.Numerics.double2* p);

        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 ImPlotRect_Clamp_1(ImPlotRect* target, double x, double y);

        /// <summary>
        /// Corner made of both range minimums, while ImPlotRect_Max gives the corner of both
        /// maximums; for X [0, 4] and Y [1, 3] they are (0, 1) and (4, 3).
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 ImPlotRect_Min(ImPlotRect* target);

        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 ImPlotRect_Max(ImPlotRect* target);

        [LibraryImport("implot")]
        public static partial Bool8 IsAxisHovered(ImAxis axis);

        [LibraryImport("implot")]
        public static partial Bool8 IsLegendEntryHovered(byte* label_id);

        /// <summary>
        /// Whether the mouse is over the plot area of the current plot; with GetPlotMousePos it is
        /// the usual basis for custom click handling.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 IsPlotHovered();

        [LibraryImport("implot")]
        public static partial Bool8 IsPlotSelected();

        [LibraryImport("implot")]
        public static partial Bool8 IsSubplotsHovered();

        /// <summary>
        /// Draws a small legend-style color square with ImGui, for custom legends; ItemIcon_1 takes
        /// the same color packed into a uint.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void ItemIcon_0(Ellatix.Numerics.float4* col);

        [LibraryImport("implot")]
        public static partial void ItemIcon_1(uint col);

        /// <summary>
        /// Fills dst with ImPlot's default button and modifier layout, where a null dst targets the
        /// current context's map. MapInputReverse fills the alternative layout, with the pan and
        /// select buttons swapped.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void MapInputDefault(ImPlotInputMap* dst);

        [LibraryImport("implot")]
        public static partial void MapInputReverse(ImPlotInputMap* dst);

        /// <summary>
        /// Returns the next color of the current colormap and advances the per-plot position, so
        /// successive calls give consecutive colors. Items without an explicit color draw from the
        /// same sequence.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float4 NextColormapColor();

        /// <summary>
        /// Converts a screen pixel position to plot coordinates of the chosen axes. It depends on
        /// the plot's final layout, so it is used after setup is locked. PixelsToPlot_1 takes the
        /// two coordinates directly instead of through pix.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 PixelsToPlot_0(Ellatix.Numerics.float2* pix, ImAxis x_axis, ImAxis y_axis);

        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.double2 PixelsToPlot_1(float x, float y, ImAxis x_axis, ImAxis y_axis);

        /// <summary>
        /// Draws item_count series of bars across group_count groups. values is read row-major with
        /// item_count rows and group_count columns, so it needs item_count * group_count elements,
        /// and item i in group g is values[i * group_count + g]. For 2 items and 3 groups that is 6
        /// values, and item 1 in group 2 is index 5. label_ids needs item_count label pointers,
        /// group_size is the width of each group, and shift moves every bar.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBarGroups_float(byte** label_ids, float* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_double(byte** label_ids, double* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_sbyte(byte** label_ids, sbyte* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_byte(byte** label_ids, byte* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_short(byte** label_ids, short* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_ushort(byte** label_ids, ushort* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_int(byte** label_ids, int* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_uint(byte** label_ids, uint* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        /// <summary>
        /// 64-bit elements are turned into double for plotting, so magnitudes above 2^53 lose
        /// precision: 2^53 + 1 plots as 2^53.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBarGroups_long(byte** label_ids, long* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotBarGroups_ulong(byte** label_ids, ulong* values, int item_count, int group_count, double group_size, double shift, ImPlotBarGroupsFlags flags);

        /// <summary>
        /// Draws count bars with heights from values; bar i stands at x = i + shift, and bar_size
        /// is its width in plot units. In ImPlot, stride is the byte distance between consecutive
        /// elements, and offset is the element index where reading starts, wrapping around count.
        /// Example: count 4 with offset 1 reads indices 1, 2, 3, 0.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBars_0_float(byte* label_id, float* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        /// <summary>
        /// stride is usually the element size, 8 bytes for double. A stride of 16 reads every
        /// second double, which lets one field of an interleaved record array be plotted without
        /// copying.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBars_0_double(byte* label_id, double* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        /// <summary>
        /// sbyte values keep their sign: the bit pattern that plots as -128 here plots as 128 in
        /// the byte variant.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBars_0_sbyte(byte* label_id, sbyte* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        /// <summary>
        /// With byte elements, a stride of 1 reads consecutive values, and a stride of 3 over
        /// packed three-byte records reads one field of each record.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBars_0_byte(byte* label_id, byte* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_short(byte* label_id, short* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_ushort(byte* label_id, ushort* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_int(byte* label_id, int* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_uint(byte* label_id, uint* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_long(byte* label_id, long* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_0_ulong(byte* label_id, ulong* values, int count, double bar_size, double shift, ImPlotBarsFlags flags, int offset, int stride);

        /// <summary>
        /// Takes explicit bar centers xs paired with heights ys, both read at the same index with
        /// the same offset and stride. bar_size stays in plot units, so centers 0, 10 and 20 with
        /// bar_size 5 leave gaps of 5 between the bars.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBars_1_float(byte* label_id, float* xs, float* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_double(byte* label_id, double* xs, double* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_byte(byte* label_id, byte* xs, byte* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_short(byte* label_id, short* xs, short* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_int(byte* label_id, int* xs, int* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_uint(byte* label_id, uint* xs, uint* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_long(byte* label_id, long* xs, long* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotBars_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, double bar_size, ImPlotBarsFlags flags, int offset, int stride);

        /// <summary>
        /// Instead of arrays, the native side calls getter for each index from 0 to count - 1,
        /// passing data to it as the user pointer, and plots the point it returns. getter must be
        /// an unmanaged function pointer that stays callable for the whole call, such as one from
        /// an UnmanagedCallersOnly method or a delegate kept alive.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotBarsG(byte* label_id, nint getter, void* data, int count, double bar_size, ImPlotBarsFlags flags);

        /// <summary>
        /// Draws digital signal traces from xs and ys. ImPlot places digital items in their own
        /// band at the bottom of the plot, stacked one above another, with pixel heights set by the
        /// style rather than by the y axis.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotDigital_float(byte* label_id, float* xs, float* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_double(byte* label_id, double* xs, double* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_byte(byte* label_id, byte* xs, byte* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_short(byte* label_id, short* xs, short* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_ushort(byte* label_id, ushort* xs, ushort* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_int(byte* label_id, int* xs, int* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_uint(byte* label_id, uint* xs, uint* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_long(byte* label_id, long* xs, long* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotDigital_ulong(byte* label_id, ulong* xs, ulong* ys, int count, ImPlotDigitalFlags flags, int offset, int stride);

        /// <summary>
        /// Getter form of PlotDigital, with the same function-pointer and data rules as PlotBarsG.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotDigitalG(byte* label_id, nint getter, void* data, int count, ImPlotDigitalFlags flags);

        /// <summary>
        /// Adds only a legend entry under label_id, with no data.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotDummy(byte* label_id, ImPlotDummyFlags flags);

        /// <summary>
        /// Symmetric error bars: at each (xs[i], ys[i]) the bar spans ys[i] - err[i] to ys[i] +
        /// err[i], so point (1, 5) with err 2 covers 3..7. All three arrays are read with the same
        /// offset and stride.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_float(byte* label_id, float* xs, float* ys, float* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_double(byte* label_id, double* xs, double* ys, double* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_sbyte(byte* label_id, sbyte* xs, sbyte* ys, sbyte* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_byte(byte* label_id, byte* xs, byte* ys, byte* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_short(byte* label_id, short* xs, short* ys, short* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_ushort(byte* label_id, ushort* xs, ushort* ys, ushort* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_int(byte* label_id, int* xs, int* ys, int* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_uint(byte* label_id, uint* xs, uint* ys, uint* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_long(byte* label_id, long* xs, long* ys, long* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_0_ulong(byte* label_id, ulong* xs, ulong* ys, ulong* err, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        /// <summary>
        /// Asymmetric form: neg is subtracted and pos is added separately, so point (1, 5) with neg
        /// 1 and pos 3 covers 4..8.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_float(byte* label_id, float* xs, float* ys, float* neg, float* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_double(byte* label_id, double* xs, double* ys, double* neg, double* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, sbyte* neg, sbyte* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_byte(byte* label_id, byte* xs, byte* ys, byte* neg, byte* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_short(byte* label_id, short* xs, short* ys, short* neg, short* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_ushort(byte* label_id, ushort* xs, ushort* ys, ushort* neg, ushort* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_int(byte* label_id, int* xs, int* ys, int* neg, int* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_uint(byte* label_id, uint* xs, uint* ys, uint* neg, uint* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_long(byte* label_id, long* xs, long* ys, long* neg, long* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotErrorBars_1_ulong(byte* label_id, ulong* xs, ulong* ys, ulong* neg, ulong* pos, int count, ImPlotErrorBarsFlags flags, int offset, int stride);

        /// <summary>
        /// values is read as rows by cols elements in row-major order, so it needs rows * cols
        /// entries; row 1, column 2 of a 2 by 3 map is values[5]. The cells fill bounds_min to
        /// bounds_max in plot coordinates, both read through pointers. Colors map
        /// scale_min..scale_max onto the current colormap, and in ImPlot zero for both makes it
        /// take the range from the data. A null label_fmt turns cell labels off.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotHeatmap_float(byte* label_id, float* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_double(byte* label_id, double* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_sbyte(byte* label_id, sbyte* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_byte(byte* label_id, byte* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_short(byte* label_id, short* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_ushort(byte* label_id, ushort* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_int(byte* label_id, int* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_uint(byte* label_id, uint* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_long(byte* label_id, long* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotHeatmap_ulong(byte* label_id, ulong* values, int rows, int cols, double scale_min, double scale_max, byte* label_fmt, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, ImPlotHeatmapFlags flags);

        /// <summary>
        /// Bins count values and draws the result as bars. bins is a bin count, or one of ImPlot's
        /// negative bin-method values that derive the count from the data. range limits which
        /// values are counted, and bar_scale scales the bar width. The result is the largest bin
        /// value. Example: values 1, 2, 2, 3 with 3 bins over [1, 3] give counts 1, 2, 1 and return
        /// 2.
        /// </summary>
        [LibraryImport("implot")]
        public static partial double PlotHistogram_float(byte* label_id, float* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_double(byte* label_id, double* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_sbyte(byte* label_id, sbyte* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_byte(byte* label_id, byte* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_short(byte* label_id, short* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_ushort(byte* label_id, ushort* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_int(byte* label_id, int* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_uint(byte* label_id, uint* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_long(byte* label_id, long* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram_ulong(byte* label_id, ulong* values, int count, int bins, double bar_scale, ImPlotRange range, ImPlotHistogramFlags flags);

        /// <summary>
        /// Bins (xs[i], ys[i]) pairs into an x_bins by y_bins grid and draws it as a heatmap, so
        /// x_bins 4 and y_bins 2 give 8 cells. range bounds the x and y values counted, and the
        /// result is the largest bin value.
        /// </summary>
        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_float(byte* label_id, float* xs, float* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_double(byte* label_id, double* xs, double* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_byte(byte* label_id, byte* xs, byte* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_short(byte* label_id, short* xs, short* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_ushort(byte* label_id, ushort* xs, ushort* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_int(byte* label_id, int* xs, int* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_uint(byte* label_id, uint* xs, uint* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_long(byte* label_id, long* xs, long* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        [LibraryImport("implot")]
        public static partial double PlotHistogram2D_ulong(byte* label_id, ulong* xs, ulong* ys, int count, int x_bins, int y_bins, ImPlotRect range, ImPlotHistogramFlags flags);

        /// <summary>
        /// Stretches texture tex_ref over the plot rectangle bounds_min..bounds_max, sampling
        /// texture coordinates uv0..uv1 and multiplying by tint_col; each pointer is read during
        /// the call. Passing uv0 (0, 1) and uv1 (1, 0) flips the image vertically.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotImage(byte* label_id, Ellatix.ImGuiApi.ImTextureRef tex_ref, Ellatix.Numerics.double2* bounds_min, Ellatix.Numerics.double2* bounds_max, Ellatix.Numerics.float2* uv0, Ellatix.Numerics.float2* uv1, Ellatix.Numerics.float4* tint_col, ImPlotImageFlags flags);

        /// <summary>
        /// Each value becomes a line across the whole plot: vertical at x = value, or horizontal at
        /// y = value when the horizontal flag is set. Values 1, 2 and 4 give three lines.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotInfLines_float(byte* label_id, float* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_double(byte* label_id, double* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_sbyte(byte* label_id, sbyte* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_byte(byte* label_id, byte* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_short(byte* label_id, short* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_ushort(byte* label_id, ushort* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_int(byte* label_id, int* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_uint(byte* label_id, uint* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_long(byte* label_id, long* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotInfLines_ulong(byte* label_id, ulong* values, int count, ImPlotInfLinesFlags flags, int offset, int stride);

        /// <summary>
        /// Plots values against x = xstart + i * xscale, so count 3, xscale 0.5 and xstart 10 put
        /// points at x 10, 10.5 and 11. With offset set to the index of the oldest sample, a ring
        /// buffer is drawn oldest to newest without reordering the array.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotLine_0_float(byte* label_id, float* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_double(byte* label_id, double* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_sbyte(byte* label_id, sbyte* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_byte(byte* label_id, byte* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_short(byte* label_id, short* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_ushort(byte* label_id, ushort* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_int(byte* label_id, int* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_uint(byte* label_id, uint* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_long(byte* label_id, long* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_0_ulong(byte* label_id, ulong* values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset, int stride);

        /// <summary>
        /// Connects (xs[i], ys[i]) in index order; xs need not be sorted, and unsorted xs draw a
        /// line that doubles back on itself.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotLine_1_float(byte* label_id, float* xs, float* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_double(byte* label_id, double* xs, double* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_byte(byte* label_id, byte* xs, byte* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_short(byte* label_id, short* xs, short* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_int(byte* label_id, int* xs, int* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_uint(byte* label_id, uint* xs, uint* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_long(byte* label_id, long* xs, long* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotLine_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, ImPlotLineFlags flags, int offset, int stride);

        /// <summary>
        /// Getter form of PlotLine, with the same function-pointer and data rules as PlotBarsG.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotLineG(byte* label_id, nint getter, void* data, int count, ImPlotLineFlags flags);

        /// <summary>
        /// Draws count slices centered at plot coordinates (x, y), with radius in plot units,
        /// starting at angle0 degrees. label_ids needs count label pointers. Slice labels come from
        /// fmt, an unmanaged formatter function pointer that receives fmt_data; both must stay
        /// valid for the call.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_float(byte** label_ids, float* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_double(byte** label_ids, double* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_sbyte(byte** label_ids, sbyte* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_byte(byte** label_ids, byte* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_short(byte** label_ids, short* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_ushort(byte** label_ids, ushort* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_int(byte** label_ids, int* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_uint(byte** label_ids, uint* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_long(byte** label_ids, long* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_0_ulong(byte** label_ids, ulong* values, int count, double x, double y, double radius, nint fmt, void* fmt_data, double angle0, ImPlotPieChartFlags flags);

        /// <summary>
        /// Same chart, with slice labels from the printf-style label_fmt applied to each value; in
        /// ImPlot a null label_fmt leaves the slices unlabelled.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_float(byte** label_ids, float* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_double(byte** label_ids, double* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_sbyte(byte** label_ids, sbyte* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_byte(byte** label_ids, byte* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_short(byte** label_ids, short* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_ushort(byte** label_ids, ushort* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_int(byte** label_ids, int* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_uint(byte** label_ids, uint* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_long(byte** label_ids, long* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotPieChart_1_ulong(byte** label_ids, ulong* values, int count, double x, double y, double radius, byte* label_fmt, double angle0, ImPlotPieChartFlags flags);

        /// <summary>
        /// Markers only, with x = xstart + i * xscale as in PlotLine_0.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotScatter_0_float(byte* label_id, float* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_double(byte* label_id, double* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_sbyte(byte* label_id, sbyte* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_byte(byte* label_id, byte* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_short(byte* label_id, short* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_ushort(byte* label_id, ushort* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_int(byte* label_id, int* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_uint(byte* label_id, uint* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_long(byte* label_id, long* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_0_ulong(byte* label_id, ulong* values, int count, double xscale, double xstart, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_float(byte* label_id, float* xs, float* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_double(byte* label_id, double* xs, double* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_byte(byte* label_id, byte* xs, byte* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_short(byte* label_id, short* xs, short* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_int(byte* label_id, int* xs, int* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_uint(byte* label_id, uint* xs, uint* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_long(byte* label_id, long* xs, long* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotScatter_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, ImPlotScatterFlags flags, int offset, int stride);

        /// <summary>
        /// Getter form of PlotScatter, with the same rules as PlotBarsG.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotScatterG(byte* label_id, nint getter, void* data, int count, ImPlotScatterFlags flags);

        /// <summary>
        /// Fills the area between the curve of values, placed at x = xstart + i * xscale, and the
        /// line y = yref. In ImPlot, yref may be negative or positive infinity to fill down or up
        /// to the edge of the plot area.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotShaded_0_float(byte* label_id, float* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_double(byte* label_id, double* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_sbyte(byte* label_id, sbyte* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_byte(byte* label_id, byte* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_short(byte* label_id, short* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_ushort(byte* label_id, ushort* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_int(byte* label_id, int* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_uint(byte* label_id, uint* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_long(byte* label_id, long* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_0_ulong(byte* label_id, ulong* values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset, int stride);

        /// <summary>
        /// Fills between (xs[i], ys[i]) and y = yref; a curve that crosses yref is shaded on both
        /// sides.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotShaded_1_float(byte* label_id, float* xs, float* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_double(byte* label_id, double* xs, double* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_byte(byte* label_id, byte* xs, byte* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_short(byte* label_id, short* xs, short* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_int(byte* label_id, int* xs, int* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_uint(byte* label_id, uint* xs, uint* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_long(byte* label_id, long* xs, long* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, double yref, ImPlotShadedFlags flags, int offset, int stride);

        /// <summary>
        /// Fills the band between two curves that share xs: at each xs[i] the fill spans ys1[i] to
        /// ys2[i]. With xs 0 and 1, ys1 0 and 0, and ys2 2 and 4, the shaded region is a trapezoid.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotShaded_2_float(byte* label_id, float* xs, float* ys1, float* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_double(byte* label_id, double* xs, double* ys1, double* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_sbyte(byte* label_id, sbyte* xs, sbyte* ys1, sbyte* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_byte(byte* label_id, byte* xs, byte* ys1, byte* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_short(byte* label_id, short* xs, short* ys1, short* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_ushort(byte* label_id, ushort* xs, ushort* ys1, ushort* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_int(byte* label_id, int* xs, int* ys1, int* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_uint(byte* label_id, uint* xs, uint* ys1, uint* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_long(byte* label_id, long* xs, long* ys1, long* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotShaded_2_ulong(byte* label_id, ulong* xs, ulong* ys1, ulong* ys2, int count, ImPlotShadedFlags flags, int offset, int stride);

        /// <summary>
        /// Two getters, each with its own data pointer: getter1 with data1 gives one boundary and
        /// getter2 with data2 the other, both called for indices 0 to count - 1.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotShadedG(byte* label_id, nint getter1, void* data1, nint getter2, void* data2, int count, ImPlotShadedFlags flags);

        /// <summary>
        /// Step plot at x = xstart + i * xscale. In ImPlot each value holds until the next x by
        /// default, and a flag steps before the point instead.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotStairs_0_float(byte* label_id, float* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_double(byte* label_id, double* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_sbyte(byte* label_id, sbyte* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_byte(byte* label_id, byte* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_short(byte* label_id, short* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_ushort(byte* label_id, ushort* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_int(byte* label_id, int* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_uint(byte* label_id, uint* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_long(byte* label_id, long* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_0_ulong(byte* label_id, ulong* values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_float(byte* label_id, float* xs, float* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_double(byte* label_id, double* xs, double* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_byte(byte* label_id, byte* xs, byte* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_short(byte* label_id, short* xs, short* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_int(byte* label_id, int* xs, int* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_uint(byte* label_id, uint* xs, uint* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_long(byte* label_id, long* xs, long* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairs_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, ImPlotStairsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStairsG(byte* label_id, nint getter, void* data, int count, ImPlotStairsFlags flags);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_float(byte* label_id, float* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_double(byte* label_id, double* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_sbyte(byte* label_id, sbyte* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_byte(byte* label_id, byte* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_short(byte* label_id, short* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_ushort(byte* label_id, ushort* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_int(byte* label_id, int* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_uint(byte* label_id, uint* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_long(byte* label_id, long* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_0_ulong(byte* label_id, ulong* values, int count, double @ref, double scale, double start, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_float(byte* label_id, float* xs, float* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_double(byte* label_id, double* xs, double* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_sbyte(byte* label_id, sbyte* xs, sbyte* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_byte(byte* label_id, byte* xs, byte* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_short(byte* label_id, short* xs, short* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_ushort(byte* label_id, ushort* xs, ushort* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_int(byte* label_id, int* xs, int* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_uint(byte* label_id, uint* xs, uint* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_long(byte* label_id, long* xs, long* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        [LibraryImport("implot")]
        public static partial void PlotStems_1_ulong(byte* label_id, ulong* xs, ulong* ys, int count, double @ref, ImPlotStemsFlags flags, int offset, int stride);

        /// <summary>
        /// Writes text centered at plot coordinates (x, y) plus pix_offset pixels, so the text
        /// keeps the same pixel distance from the point at any zoom.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PlotText(byte* text, double x, double y, Ellatix.Numerics.float2* pix_offset, ImPlotTextFlags flags);

        /// <summary>
        /// Converts plot coordinates to screen pixels of the current plot, the inverse of
        /// PixelsToPlot; the results suit drawing on GetPlotDrawList.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float2 PlotToPixels_0(Ellatix.Numerics.double2* plt, ImAxis x_axis, ImAxis y_axis);

        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float2 PlotToPixels_1(double x, double y, ImAxis x_axis, ImAxis y_axis);

        /// <summary>
        /// Removes count colormaps pushed with PushColormap_0 or PushColormap_1; count must not
        /// exceed the number pushed and not yet popped.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PopColormap(int count);

        [LibraryImport("implot")]
        public static partial void PopPlotClipRect();

        /// <summary>
        /// Pops count colors pushed with PushStyleColor_0 or PushStyleColor_1, restoring earlier
        /// values in reverse push order.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PopStyleColor(int count);

        /// <summary>
        /// Pops count entries whichever of the float, int or float2 variants pushed them; pushing
        /// two variables and popping one leaves the first still in effect.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PopStyleVar(int count);

        /// <summary>
        /// Makes cmap the current colormap for later items until popped; PushColormap_1 selects it
        /// by name instead.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PushColormap_0(ImPlotColormap cmap);

        [LibraryImport("implot")]
        public static partial void PushColormap_1(byte* name);

        /// <summary>
        /// Clips ImGui drawing to the plot area grown by expand pixels on each side; it is paired
        /// with PopPlotClipRect before EndPlot.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PushPlotClipRect(float expand);

        /// <summary>
        /// Overrides style color idx with a packed color; PushStyleColor_1 reads the same override
        /// as four floats through col.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PushStyleColor_0(ImPlotCol idx, uint col);

        [LibraryImport("implot")]
        public static partial void PushStyleColor_1(ImPlotCol idx, Ellatix.Numerics.float4* col);

        /// <summary>
        /// Each variant suits style variables of its own type, and ImPlot checks idx against the
        /// variant used, so a float variable pushed through the int variant is rejected.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void PushStyleVar_0(ImPlotStyleVar idx, float val);

        [LibraryImport("implot")]
        public static partial void PushStyleVar_1(ImPlotStyleVar idx, int val);

        [LibraryImport("implot")]
        public static partial void PushStyleVar_2(ImPlotStyleVar idx, Ellatix.Numerics.float2* val);

        /// <summary>
        /// Samples cmap at t in 0..1. Continuous maps blend between neighbouring key colors, and
        /// qualitative maps return the key color of the segment t falls in.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Ellatix.Numerics.float4 SampleColormap(float t, ImPlotColormap cmap);

        /// <summary>
        /// Selects which x and y axes of the current plot later items use; SetAxis changes only one
        /// of them.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetAxes(ImAxis x_axis, ImAxis y_axis);

        [LibraryImport("implot")]
        public static partial void SetAxis(ImAxis axis);

        /// <summary>
        /// Switches which context later calls act on; pointers from GetStyle and GetInputMap keep
        /// referring to the context that was current when they were fetched.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetCurrentContext(ImPlotContext* ctx);

        /// <summary>
        /// Points the native ImPlot module at an ImGui context. This matters when ImGui and ImPlot
        /// are loaded as separate native modules, because each keeps its own current-context
        /// pointer.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetImGuiContext(Ellatix.ImGuiApi.ImGuiContext* ctx);

        /// <summary>
        /// Affects only the next BeginPlot, so it is called before BeginPlot, whereas the Setup
        /// counterparts run after it. With ImPlotCond Once the limits apply the first time the plot
        /// appears and user zoom then persists; with Always they are reapplied every frame.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetNextAxesLimits(double x_min, double x_max, double y_min, double y_max, ImPlotCond cond);

        /// <summary>
        /// Makes the next plot fit all of its axes to that frame's data, once.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetNextAxesToFit();

        [LibraryImport("implot")]
        public static partial void SetNextAxisLimits(ImAxis axis, double v_min, double v_max, ImPlotCond cond);

        /// <summary>
        /// link_min and link_max point to doubles the axis shares with other plots or code. ImPlot
        /// reads them when the plot begins and writes the axis range back when it ends, so the
        /// memory must stay fixed until EndPlot. Either pointer may be null.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetNextAxisLinks(ImAxis axis, double* link_min, double* link_max);

        [LibraryImport("implot")]
        public static partial void SetNextAxisToFit(ImAxis axis);

        /// <summary>
        /// The SetNext style calls affect only the next plotted item. col is read through its
        /// pointer, and ImPlot's auto constants for color, size or weight leave those parts at the
        /// style defaults.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetNextErrorBarStyle(Ellatix.Numerics.float4* col, float size, float weight);

        [LibraryImport("implot")]
        public static partial void SetNextFillStyle(Ellatix.Numerics.float4* col, float alpha_mod);

        [LibraryImport("implot")]
        public static partial void SetNextLineStyle(Ellatix.Numerics.float4* col, float weight);

        /// <summary>
        /// Sets marker shape, size in pixels, fill color, outline weight and outline color for the
        /// next item only.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetNextMarkerStyle(ImPlotMarker marker, float size, Ellatix.Numerics.float4* fill, float weight, Ellatix.Numerics.float4* outline);

        /// <summary>
        /// Setup calls run after a successful BeginPlot and before the first plot item or
        /// SetupFinish. Once setup is locked, further Setup calls are rejected. A null label leaves
        /// the axis unlabelled.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxes(byte* x_label, byte* y_label, ImPlotAxisFlags x_flags, ImPlotAxisFlags y_flags);

        [LibraryImport("implot")]
        public static partial void SetupAxesLimits(double x_min, double x_max, double y_min, double y_max, ImPlotCond cond);

        /// <summary>
        /// Enables and labels one axis; axes beyond the first x and y pair stay hidden until set up
        /// here.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxis(ImAxis axis, byte* label, ImPlotAxisFlags flags);

        /// <summary>
        /// Sets the printf-style tick label format of axis.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisFormat_0(ImAxis axis, byte* fmt);

        /// <summary>
        /// formatter, an unmanaged function pointer, writes each tick label and receives data.
        /// ImPlot calls it while laying out ticks, which goes on until EndPlot, so both must stay
        /// valid until then.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisFormat_1(ImAxis axis, nint formatter, void* data);

        [LibraryImport("implot")]
        public static partial void SetupAxisLimits(ImAxis axis, double v_min, double v_max, ImPlotCond cond);

        /// <summary>
        /// Keeps the visible range of axis within v_min..v_max however the user pans or zooms.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisLimitsConstraints(ImAxis axis, double v_min, double v_max);

        /// <summary>
        /// Setup-time form of SetNextAxisLinks, with the same lifetime rule for the linked doubles.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisLinks(ImAxis axis, double* link_min, double* link_max);

        /// <summary>
        /// Selects one of ImPlot's built-in scales, such as logarithmic or time, for axis.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisScale_0(ImAxis axis, ImPlotScale scale);

        /// <summary>
        /// Custom scale from two unmanaged function pointers, both receiving data: forward maps a
        /// plot value into the linear drawing space, and inverse maps it back. They must be exact
        /// inverses: with forward log10 and inverse 10^v, 100 maps to 2 and back to 100.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisScale_1(ImAxis axis, nint forward, nint inverse, void* data);

        /// <summary>
        /// Places n_ticks ticks at the doubles in values. labels, when non-null, needs n_ticks
        /// label pointers matched by index. keep_default keeps ImPlot's automatic ticks alongside
        /// the custom ones.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisTicks_0(ImAxis axis, double* values, int n_ticks, byte** labels, Bool8 keep_default);

        /// <summary>
        /// Places n_ticks evenly spaced ticks from v_min to v_max inclusive, with step (v_max -
        /// v_min) / (n_ticks - 1): 0 to 1 with 5 ticks gives 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisTicks_1(ImAxis axis, double v_min, double v_max, int n_ticks, byte** labels, Bool8 keep_default);

        /// <summary>
        /// Limits the visible span of axis: with z_min 1 and z_max 100, the user cannot zoom in
        /// past a width of 1 or out past a width of 100.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupAxisZoomConstraints(ImAxis axis, double z_min, double z_max);

        /// <summary>
        /// Locks setup explicitly; otherwise the first plot item or a coordinate query locks it.
        /// Calls such as PlotToPixels need the locked layout.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupFinish();

        [LibraryImport("implot")]
        public static partial void SetupLegend(ImPlotLocation location, ImPlotLegendFlags flags);

        /// <summary>
        /// Places the readout of mouse coordinates at location within the plot.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void SetupMouseText(ImPlotLocation location, ImPlotMouseTextFlags flags);

        /// <summary>
        /// ImGui combo listing the colormaps; a true result means the selection changed and the
        /// chosen map became the default.
        /// </summary>
        [LibraryImport("implot")]
        public static partial Bool8 ShowColormapSelector(byte* label);

        /// <summary>
        /// p_open may be null. Otherwise the window gets a close button, and the native side clears
        /// the value when it is clicked, so the caller checks it after the call; ShowMetricsWindow
        /// treats p_popen the same way.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void ShowDemoWindow(Bool8* p_open);

        [LibraryImport("implot")]
        public static partial Bool8 ShowInputMapSelector(byte* label);

        [LibraryImport("implot")]
        public static partial void ShowMetricsWindow(Bool8* p_popen);

        [LibraryImport("implot")]
        public static partial void ShowStyleEditor(ImPlotStyle* @ref);

        [LibraryImport("implot")]
        public static partial Bool8 ShowStyleSelector(byte* label);

        [LibraryImport("implot")]
        public static partial void ShowUserGuide();

        /// <summary>
        /// The StyleColors functions overwrite the colors of dst, or of the current style when dst
        /// is null; Auto makes plot colors follow the current ImGui style.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void StyleColorsAuto(ImPlotStyle* dst);

        [LibraryImport("implot")]
        public static partial void StyleColorsClassic(ImPlotStyle* dst);

        [LibraryImport("implot")]
        public static partial void StyleColorsDark(ImPlotStyle* dst);

        [LibraryImport("implot")]
        public static partial void StyleColorsLight(ImPlotStyle* dst);

        /// <summary>
        /// Draws a tag on the x axis at value x showing that value, with round choosing whether it
        /// is rounded; TagX_1 shows fmt instead, and TagY_0 and TagY_1 do the same on the y axis.
        /// </summary>
        [LibraryImport("implot")]
        public static partial void TagX_0(double x, Ellatix.Numerics.float4* col, Bool8 round);

        [LibraryImport("implot")]
        public static partial void TagX_1(double x, Ellatix.Numerics.float4* col, byte* fmt);

        [LibraryImport("implot")]
        public static partial void TagY_0(double y, Ellatix.Numerics.float4* col, Bool8 round);

        [LibraryImport("implot")]
        public static partial void TagY_1(double y, Ellatix.Numerics.float4* col, byte* fmt);
    }
}
