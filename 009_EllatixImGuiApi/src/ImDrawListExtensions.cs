/*
 * Exposes ImGui's draw-list primitives as extension methods on ImDrawListPtr, each forwarding to a
 * private LibraryImport entry point of the same shape. The public methods take points by readonly
 * reference, supply the usual defaults for thickness, rounding and segment count, and rely on
 * implicit conversions from ImDrawListPtr to the raw ImDrawList pointer and from ImColor8 to the
 * packed uint color the C side expects. Only AddPolyline and AddText do work of their own: they
 * pin managed memory so native code can read it during the call. Shapes are appended to the list
 * in call order, so later calls draw over earlier ones.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The ImDrawList drawing functions as extensions of <see cref="ImDrawListPtr"/>. Positions are in
/// screen pixels; a segment count of zero lets ImGui choose it from the size.
/// </summary>
public static unsafe partial class ImDrawListExtensions
{
    /// <summary>
    /// Each in float2 is read and handed to the native call by value, so the caller's variable is
    /// never changed; the default thickness of 1 gives a one-pixel line.
    /// </summary>
    public static void AddLine(this ImDrawListPtr @this, in float2 p1, in float2 p2, ImColor8 color, float thickness = 1f)
        => AddLineNative(@this, p1, p2, color, thickness);

    /// <summary>
    /// Rounding is a corner radius in pixels; at the default 0 the corners stay square, and flags
    /// only matter once rounding is positive, where ImDrawFlags can restrict which corners get
    /// rounded.
    /// </summary>
    public static void AddRect(this ImDrawListPtr @this, in float2 p_min, in float2 p_max, ImColor8 color, float rounding = 0f, ImDrawFlags flags = ImDrawFlags.None, float thickness = 1f)
        => AddRectNative(@this, p_min, p_max, color, rounding, flags, thickness);

    public static void AddRectFilled(this ImDrawListPtr @this, in float2 p_min, in float2 p_max, ImColor8 color, float rounding = 0f, ImDrawFlags flags = ImDrawFlags.None)
        => AddRectFilledNative(@this, p_min, p_max, color, rounding, flags);

    public static void AddQuad(this ImDrawListPtr @this, in float2 p1, in float2 p2, in float2 p3, in float2 p4, ImColor8 color, float thickness = 1f)
        => AddQuadNative(@this, p1, p2, p3, p4, color, thickness);

    public static void AddQuadFilled(this ImDrawListPtr @this, in float2 p1, in float2 p2, in float2 p3, in float2 p4, ImColor8 color)
        => AddQuadFilledNative(@this, p1, p2, p3, p4, color);

    public static void AddTriangle(this ImDrawListPtr @this, in float2 p1, in float2 p2, in float2 p3, ImColor8 color, float thickness = 1f)
        => AddTriangleNative(@this, p1, p2, p3, color, thickness);

    public static void AddTriangleFilled(this ImDrawListPtr @this, in float2 p1, in float2 p2, in float2 p3, ImColor8 color)
        => AddTriangleFilledNative(@this, p1, p2, p3, color);

    /// <summary>
    /// With num_segments at 0, ImGui derives the segment count from the radius, so bigger circles
    /// get more segments; a fixed count such as 6 draws a hexagon instead.
    /// </summary>
    public static void AddCircle(this ImDrawListPtr @this, in float2 center, float radius, ImColor8 color, int num_segments = 0, float thickness = 1f)
        => AddCircleNative(@this, center, radius, color, num_segments, thickness);

    public static void AddCircleFilled(this ImDrawListPtr @this, in float2 center, float radius, ImColor8 color, int num_segments = 0)
        => AddCircleFilledNative(@this, center, radius, color, num_segments);

    public static void AddEllipse(this ImDrawListPtr @this, in float2 center, in float2 radius, ImColor8 color, float rot = 0f, int num_segments = 0, float thickness = 1f)
        => AddEllipseNative(@this, center, radius, color, rot, num_segments, thickness);

    public static void AddEllipseFilled(this ImDrawListPtr @this, in float2 center, in float2 radius, ImColor8 color, float rot = 0f, int num_segments = 0)
        => AddEllipseFilledNative(@this, center, radius, color, rot, num_segments);

    /// <summary>
    /// Unlike the other outline methods, thickness has no default here, so every caller must pass
    /// it; num_segments at 0 lets ImGui subdivide the curve by its own tessellation tolerance.
    /// </summary>
    public static void AddBezierCubic(this ImDrawListPtr @this, in float2 p1, in float2 p2, in float2 p3, in float2 p4, ImColor8 color, float thickness, int num_segments = 0)
        => AddBezierCubicNative(@this, p1, p2, p3, p4, color, thickness, num_segments);

    /// <summary>
    /// Points are joined in span order, and the Closed draw flag adds a last segment back to the
    /// first point.
    /// </summary>
    public static void AddPolyline(this ImDrawListPtr @this, ReadOnlySpan<float2> points, ImColor8 color, ImDrawFlags flags, float thickness)
    {
        // fixed pins the span so the garbage collector cannot move it while native code reads it;
        // the pointer is only valid inside this statement. An empty span yields a null pointer
        // together with a count of 0.
        fixed (float2* pointsPtr = points)
            AddPolylineNative(@this, pointsPtr, points.Length, color, flags, thickness);
    }

    public static void AddText(this ImDrawListPtr @this, in float2 pos, ImColor8 color, in ImString text)
    {
        // Text goes across as a begin pointer and an end pointer at textPtr + Length, so native
        // code reads exactly Length bytes and needs no terminator; for a 5-byte string it stops at
        // textPtr + 5.
        fixed (byte* textPtr = &text.GetPinnableReference())
            AddTextNative(@this, pos, color, textPtr, textPtr + text.Length);
    }

    /// <summary>
    /// Draws the texture over the rectangle; the UVs default to the whole texture and the tint to
    /// opaque white.
    /// </summary>
    public static void AddImage(this ImDrawListPtr @this, ImTextureRef tex_ref, in float2 p_min, in float2 p_max, in float2? uv_min = null, in float2? uv_max = null, ImColor8? color = null)
        => AddImageNative(@this, tex_ref, p_min, p_max, uv_min ?? default, uv_max ?? new float2(1f, 1f), color ?? new ImColor8(0xFFFFFFFF));

    /// <summary>
    /// When intersect is false, the rectangle replaces the current clip rect; when it is true, the
    /// rectangle is cut down to its overlap with the current one. Every push needs a matching
    /// PopClipRect on the same list within the frame.
    /// </summary>
    public static void PushClipRect(this ImDrawListPtr @this, in float2 clip_rect_min, in float2 clip_rect_max, bool intersect_with_current_clip_rect = false)
        => PushClipRectNative(@this, clip_rect_min, clip_rect_max, intersect_with_current_clip_rect);

    /// <summary>
    /// Restores whichever clip rect was current before the most recent PushClipRect on this list.
    /// </summary>
    public static void PopClipRect(this ImDrawListPtr @this) => PopClipRectNative(@this);

    /// <summary>
    /// The LibraryImport source generator writes the body of each private partial method.
    /// Signatures mirror the C functions: points are two-float structs passed by value and colors
    /// are packed uint.
    /// </summary>
    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddLine")]
    private static partial void AddLineNative(ImDrawList* self, float2 p1, float2 p2, uint col, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddRect")]
    private static partial void AddRectNative(ImDrawList* self, float2 p_min, float2 p_max, uint col, float rounding, ImDrawFlags flags, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddRectFilled")]
    private static partial void AddRectFilledNative(ImDrawList* self, float2 p_min, float2 p_max, uint col, float rounding, ImDrawFlags flags);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddQuad")]
    private static partial void AddQuadNative(ImDrawList* self, float2 p1, float2 p2, float2 p3, float2 p4, uint col, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddQuadFilled")]
    private static partial void AddQuadFilledNative(ImDrawList* self, float2 p1, float2 p2, float2 p3, float2 p4, uint col);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddTriangle")]
    private static partial void AddTriangleNative(ImDrawList* self, float2 p1, float2 p2, float2 p3, uint col, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddTriangleFilled")]
    private static partial void AddTriangleFilledNative(ImDrawList* self, float2 p1, float2 p2, float2 p3, uint col);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddCircle")]
    private static partial void AddCircleNative(ImDrawList* self, float2 center, float radius, uint col, int num_segments, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddCircleFilled")]
    private static partial void AddCircleFilledNative(ImDrawList* self, float2 center, float radius, uint col, int num_segments);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddEllipse")]
    private static partial void AddEllipseNative(ImDrawList* self, float2 center, float2 radius, uint col, float rot, int num_segments, float thickness);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddEllipseFilled")]
    private static partial void AddEllipseFilledNative(ImDrawList* self, float2 center, float2 radius, uint col, float rot, int num_segments);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddBezierCubic")]
    private static partial void AddBezierCubicNative(ImDrawList* self, float2 p1, float2 p2, float2 p3, float2 p4, uint col, float thickness, int num_segments);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddPolyline")]
    private static partial void AddPolylineNative(ImDrawList* self, float2* points, int num_points, uint col, ImDrawFlags flags, float thickness);

    /// <summary>
    /// The _Vec2 suffix selects the C overload that takes a position and a text range, rather than
    /// the one taking a font and size.
    /// </summary>
    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddText_Vec2")]
    private static partial void AddTextNative(ImDrawList* self, float2 pos, uint col, byte* text_begin, byte* text_end);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_AddImage")]
    private static partial void AddImageNative(ImDrawList* self, ImTextureRef tex_ref, float2 p_min, float2 p_max, float2 uv_min, float2 uv_max, uint col);

    /// <summary>
    /// Bool8 is the one-byte bool the C side uses; the bool from the public method converts to it
    /// implicitly.
    /// </summary>
    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_PushClipRect")]
    private static partial void PushClipRectNative(ImDrawList* self, float2 clip_rect_min, float2 clip_rect_max, Bool8 intersect_with_current_clip_rect);

    [LibraryImport(Interop.LibraryName, EntryPoint = "ImDrawList_PopClipRect")]
    private static partial void PopClipRectNative(ImDrawList* self);
}
