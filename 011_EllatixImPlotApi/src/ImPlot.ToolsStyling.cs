using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using Ellatix.Attributes;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

#pragma warning disable CS9107
#pragma warning disable CA1707

namespace Ellatix.ImPlotApi;
#pragma warning disable CA1034, IDE1006
public abstract unsafe partial class ImPlot
{
    #region ImPlot.h

    #region Plotting <0>

    // Plots digital data given x and y values.
    public static void PlotDigital(ImString labelId, ReadOnlySpan<long> xs, ReadOnlySpan<long> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = 8)
    {
        // The element count sent to native code comes from xs.Length only, so ys must hold at
        // least as many values or it is read past its end. An empty xs pins to a null pointer and
        // sends a count of zero.
        fixed (long* ys_ptr = &ys.GetPinnableReference())
        fixed (long* xs_ptr = &xs.GetPinnableReference())
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            // The default stride of 8 is the byte size of one long, so elements are read back to
            // back. A larger stride skips interleaved data; 16, for example, reads every other
            // long.
            PInvoke.PlotDigital_long(labelId_ptr, xs_ptr, ys_ptr, xs.Length, flags, offset, stride);
        }
    }

    // Plots digital data given x and y values.
    public static void PlotDigital(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = 8)
    {
        // Only the label is pinned here. The caller must keep xs and ys valid and unmoved for the
        // whole call, and each must cover count elements at the given stride.
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotDigital_ulong(labelId_ptr, (ulong*)xs, (ulong*)ys, count, flags, offset, stride);
        }
    }

    // Plots digital data given x and y values.
    public static void PlotDigital(ImString labelId, ReadOnlySpan<ulong> xs, ReadOnlySpan<ulong> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = 8)
    {
        // As in the long overload, the count is xs.Length, so ys must be at least that long. The
        // default stride of 8 equals sizeof(ulong).
        fixed (ulong* ys_ptr = &ys.GetPinnableReference())
        fixed (ulong* xs_ptr = &xs.GetPinnableReference())
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotDigital_ulong(labelId_ptr, xs_ptr, ys_ptr, xs.Length, flags, offset, stride);
        }
    }

    /// <summary>
    /// Plots digital data whose points come from a callback instead of arrays. data is handed to
    /// the getter as is, so it must point at whatever the getter expects and stay valid until this
    /// returns.
    /// </summary>
    public static void PlotDigitalG(ImString labelId, ImPlotGetter getter, Ptr data, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None)
    {
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            // The delegate is marshalled to an unmanaged function pointer, which stays callable
            // only while the delegate object is reachable.
            PInvoke.PlotDigitalG(labelId_ptr, Marshal.GetFunctionPointerForDelegate<ImPlotGetter>(getter), (void*)data, count, flags);
            GC.KeepAlive(getter);
        }
    }

    // adds an image
    public static void PlotImage(ImString labelId, ImTextureRef texRef, in double2 boundsMin, in double2 boundsMax, in float2? uv0 = null, in float2? uv1 = null, in float4? tintCol = null, ImPlotImageFlags flags = ImPlotImageFlags.None)
    {
        // The defaults map the whole texture, from uv0 (0,0) to uv1 (1,1). The opaque white tint
        // leaves texel colors unchanged.
        var uv0_with_default = uv0 ?? new float2(0, 0);
        var uv1_with_default = uv1 ?? new float2(1, 1);
        var tintCol_with_default = tintCol ?? new float4(1, 1, 1, 1);

        // The in parameters may refer to fields of heap objects, so they are pinned before their
        // addresses are passed. The defaulted locals above live on the stack and are passed by
        // address without pinning.
        fixed (double2* boundsMax_ptr = &boundsMax)
        fixed (double2* boundsMin_ptr = &boundsMin)
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotImage(labelId_ptr, texRef, boundsMin_ptr, boundsMax_ptr, &uv0_with_default, &uv1_with_default, &tintCol_with_default, flags);
        }
    }

    // adds a text label at pixel position with pixel_offset from x,y as per pix_offset (e.g. pos = ImVec2(5,5) will be 5
    // pixels to the right and 5 pixels below the x,y coord), color defaults to ImGuiCol_Text.
    public static void PlotText(ImString text, double x, double y, in float2? pixOffset = null, ImPlotTextFlags flags = ImPlotTextFlags.None)
    {
        // A zero offset places the text exactly at (x, y). Positive offsets move it right and down
        // in pixels; (5, 5) puts it 5 pixels right of and 5 below the point.
        var pixOffset_with_default = pixOffset ?? new float2(0, 0);

        fixed (byte* text_ptr = &text.GetPinnableReference())
        {
            PInvoke.PlotText(text_ptr, x, y, &pixOffset_with_default, flags);
        }
    }

    // plots a dummy item. has no effect if called outside of a BeginPlot/EndPlot block
    public static void PlotDummy(ImString labelId, ImPlotDummyFlags flags = ImPlotDummyFlags.None)
    {
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            PInvoke.PlotDummy(labelId_ptr, flags);
        }
    }

    #endregion Plotting

    #region Tools

    #region Draggable Points and Lines <0>

    // Enables interactive dragging of a point in plot units. Returns true if dragged. The coordinate arguments
    // may NOT be null. Clicked is true the frame the point is clicked, hovered is true if the point is hovered and
    // held is true while the point is being interacted with. These output variables may be null.
    public static bool DragPoint(int id, Ptr<double> x, Ptr<double> y, in float4 col, float size = 4, ImPlotDragToolFlags flags = ImPlotDragToolFlags.None, Ptr<bool> outClicked = default, Ptr<bool> outHovered = default, Ptr<bool> held = default)
    {
        // col is pinned because it arrives by reference. The Ptr<bool> outputs default to null and
        // are reinterpreted as the one-byte Bool8, which relies on a managed bool occupying one
        // byte. x and y must be non-null and are overwritten while the point is dragged.
        fixed (float4* col_ptr = &col)
        {
            return (bool)PInvoke.DragPoint(id, (double*)x, (double*)y, col_ptr, size, flags, (Bool8*)(void*)outClicked, (Bool8*)(void*)outHovered, (Bool8*)(void*)held);
        }
    }

    // Enables interactive dragging of a vertical line in plot x units. Returns true if dragged.
    // The x argument may NOT be null; the output variables may be null.
    public static bool DragLineX(int id, Ptr<double> x, in float4 col, float thickness = 1, ImPlotDragToolFlags flags = ImPlotDragToolFlags.None, Ptr<bool> outClicked = default, Ptr<bool> outHovered = default, Ptr<bool> held = default)
    {
        fixed (float4* col_ptr = &col)
        {
            // x is read as the line's position and overwritten in plot units while the line is
            // dragged.
            return (bool)PInvoke.DragLineX(id, (double*)x, col_ptr, thickness, flags, (Bool8*)(void*)outClicked, (Bool8*)(void*)outHovered, (Bool8*)(void*)held);
        }
    }

    // Enables interactive dragging of a horizontal line in plot y units. Returns true if dragged.
    // The y argument may NOT be null; the output variables may be null.
    public static bool DragLineY(int id, Ptr<double> y, in float4 col, float thickness = 1, ImPlotDragToolFlags flags = ImPlotDragToolFlags.None, Ptr<bool> outClicked = default, Ptr<bool> outHovered = default, Ptr<bool> held = default)
    {
        fixed (float4* col_ptr = &col)
        {
            return (bool)PInvoke.DragLineY(id, (double*)y, col_ptr, thickness, flags, (Bool8*)(void*)outClicked, (Bool8*)(void*)outHovered, (Bool8*)(void*)held);
        }
    }

    // Enables interactive dragging of a rectangle defined by two corner coordinates in plot units. Returns true if
    // dragged. The output variables may be null.
    public static bool DragRect(int id, Ptr<double> x1, Ptr<double> y1, Ptr<double> x2, Ptr<double> y2, in float4 col, ImPlotDragToolFlags flags = ImPlotDragToolFlags.None, Ptr<bool> outClicked = default, Ptr<bool> outHovered = default, Ptr<bool> held = default)
    {
        fixed (float4* col_ptr = &col)
        {
            // All four corner pointers must be valid, because any of them may be written while the
            // rectangle is dragged.
            return (bool)PInvoke.DragRect(id, (double*)x1, (double*)y1, (double*)x2, (double*)y2, col_ptr, flags, (Bool8*)(void*)outClicked, (Bool8*)(void*)outHovered, (Bool8*)(void*)held);
        }
    }

    #endregion Draggable Points and Lines

    #region Plot Annotations <1>

    // Shows an annotation callout at a chosen point. Clamping keeps annotations in the plot area.
    public static void Annotation(double x, double y, in float4 col, in float2 pixOffset, bool clamp, bool round = false)
    {
        fixed (float2* pixOffset_ptr = &pixOffset)
        fixed (float4* col_ptr = &col)
        {
            // clamp and round are converted to the one-byte Bool8 that the native signature takes.
            PInvoke.Annotation_0(x, y, col_ptr, pixOffset_ptr, (Bool8)clamp, (Bool8)round);
        }
    }

    // Shows an annotation callout at a chosen point. Clamping keeps annotations in the plot area.
    public static void Annotation(double x, double y, in float4 col, in float2 pixOffset, bool clamp, ImString text)
    {
        fixed (byte* text_ptr = &text.GetPinnableReference())
        fixed (float2* pixOffset_ptr = &pixOffset)
        fixed (float4* col_ptr = &col)
        {
            // This overload takes the callout text in place of the round flag.
            PInvoke.Annotation_1(x, y, col_ptr, pixOffset_ptr, (Bool8)clamp, text_ptr);
        }
    }

    #endregion Plot Annotations

    #region Plot Tags <0>

    // Shows a x-axis tag at the specified coordinate value.
    public static void TagX(double x, in float4 col, bool round = false)
    {
        fixed (float4* col_ptr = &col)
        {
            PInvoke.TagX_0(x, col_ptr, (Bool8)round);
        }
    }

    // Shows a x-axis tag at the specified coordinate value.
    public static void TagX(double x, in float4 col, ImString text)
    {
        fixed (byte* text_ptr = &text.GetPinnableReference())
        fixed (float4* col_ptr = &col)
        {
            // Same tag as the overload above, but with caller-supplied text in place of the round
            // flag.
            PInvoke.TagX_1(x, col_ptr, text_ptr);
        }
    }

    // Shows a y-axis tag at the specified coordinate value.
    public static void TagY(double y, in float4 col, bool round = false)
    {
        fixed (float4* col_ptr = &col)
        {
            PInvoke.TagY_0(y, col_ptr, (Bool8)round);
        }
    }

    // Shows a y-axis tag at the specified coordinate value.
    public static void TagY(double y, in float4 col, ImString text)
    {
        fixed (byte* text_ptr = &text.GetPinnableReference())
        fixed (float4* col_ptr = &col)
        {
            PInvoke.TagY_1(y, col_ptr, text_ptr);
        }
    }

    #endregion Plot Tags

    #endregion Tools

    #region Plot Utils <0>

    // Select which axis/axes will be used for subsequent plot elements.
    public static void SetAxis(ImAxis axis)
    {
        PInvoke.SetAxis(axis);
    }

    // Select which axis/axes will be used for subsequent plot elements.
    public static void SetAxes(ImAxis xAxis, ImAxis yAxis)
    {
        PInvoke.SetAxes(xAxis, yAxis);
    }

    // Convert pixels to a position in the current plot's coordinate system. Passing IMPLOT_AUTO uses the current axes.
    public static double2 PixelsToPlot(in float2 pix, ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        // ImAxis.Auto makes the native side use the axes last selected with SetAxis or SetAxes.
        fixed (float2* pix_ptr = &pix)
        {
            return PInvoke.PixelsToPlot_0(pix_ptr, xAxis, yAxis);
        }
    }

    // Convert pixels to a position in the current plot's coordinate system. Passing IMPLOT_AUTO uses the current axes.
    public static double2 PixelsToPlot(float x, float y, ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        return PInvoke.PixelsToPlot_1(x, y, xAxis, yAxis);
    }

    // Convert a position in the current plot's coordinate system to pixels. Passing IMPLOT_AUTO uses the current axes.
    public static float2 PlotToPixels(in double2 plt, ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        fixed (double2* plt_ptr = &plt)
        {
            return PInvoke.PlotToPixels_0(plt_ptr, xAxis, yAxis);
        }
    }

    // Convert a position in the current plot's coordinate system to pixels. Passing IMPLOT_AUTO uses the current axes.
    public static float2 PlotToPixels(double x, double y, ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        return PInvoke.PlotToPixels_1(x, y, xAxis, yAxis);
    }

    // Get the current Plot position (top-left) in pixels.
    public static float2 GetPlotPos()
    {
        return PInvoke.GetPlotPos();
    }

    // Get the curent Plot size in pixels.
    public static float2 GetPlotSize()
    {
        return PInvoke.GetPlotSize();
    }

    // Get the current Plot mouse position in plot coordinates. Passing IMPLOT_AUTO uses the current axes.
    public static double2 GetPlotMousePos(ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        return PInvoke.GetPlotMousePos(xAxis, yAxis);
    }

    // Get the current Plot axis range. Passing IMPLOT_AUTO uses the current axes.
    public static ImPlotRect GetPlotLimits(ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        return PInvoke.GetPlotLimits(xAxis, yAxis);
    }

    // Returns true if the current plot is being hovered.
    public static bool IsPlotHovered()
    {
        return (bool)PInvoke.IsPlotHovered();
    }

    // Returns true if the given axis is being hovered.
    public static bool IsAxisHovered(ImAxis axis)
    {
        return (bool)PInvoke.IsAxisHovered(axis);
    }

    // Returns true if any plot or its axes are being hovered.
    public static bool IsSubplotsHovered()
    {
        return (bool)PInvoke.IsSubplotsHovered();
    }

    // Returns true if the current plot area is being selected.
    public static bool IsPlotSelected()
    {
        return (bool)PInvoke.IsPlotSelected();
    }

    // Returns the currently selected plot area. Passing IMPLOT_AUTO uses the current axes.
    public static ImPlotRect GetPlotSelection(ImAxis xAxis = ImAxis.Auto, ImAxis yAxis = ImAxis.Auto)
    {
        return PInvoke.GetPlotSelection(xAxis, yAxis);
    }

    // Cancels a the currently selected plot region.
    public static void CancelPlotSelection()
    {
        PInvoke.CancelPlotSelection();
    }

    // Hides or shows the next plot item (i.e. as if it were toggled from the legend). You should call this function
    // immediately before any item you want to hide.
    public static void HideNextItem(bool hidden = true, ImPlotCond cond = ImPlotCond.Once)
    {
        // The hide request applies only to the next item submitted. With ImPlotCond.Once it is
        // applied the first time only, so the user can still toggle the item from the legend
        // afterwards.
        PInvoke.HideNextItem((Bool8)hidden, cond);
    }

    // Aligns the axis padding of the plots submitted inside the block, stacked vertically or in a row.
    // groupId must be unique. If this function returns true, EndAlignedPlots must be called.
    public static bool BeginAlignedPlots(ImString groupId, bool vertical = true)
    {
        fixed (byte* groupId_ptr = &groupId.GetPinnableReference())
        {
            // The native result is a one-byte Bool8. Only a true result obliges the matching
            // EndAlignedPlots call.
            return (bool)PInvoke.BeginAlignedPlots(groupId_ptr, (Bool8)vertical);
        }
    }

    // Ends a new aligned plot block. Call this function only if BeginAlignedPlots returns true. See BeginAlignedPlots
    // for more information.
    public static void EndAlignedPlots()
    {
        PInvoke.EndAlignedPlots();
    }

    // Begins a popup for a legend entry. If it returns true, submit ImGui items on your own (e.g. Selectable,
    // MenuItem...) and then call EndLegendPopup.
    public static bool BeginLegendPopup(ImString labelId, ImGuiMouseButton mouseButton = ImGuiMouseButton.Right)
    {
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            // Call EndLegendPopup only when this returns true. labelId must match the label the
            // item was plotted with.
            return (bool)PInvoke.BeginLegendPopup(labelId_ptr, mouseButton);
        }
    }

    // Ends a legend popup.
    public static void EndLegendPopup()
    {
        PInvoke.EndLegendPopup();
    }

    // Returns true if the legend entry for the given label ID is being hovered.
    public static bool IsLegendEntryHovered(ImString labelId)
    {
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            return (bool)PInvoke.IsLegendEntryHovered(labelId_ptr);
        }
    }

    // Turns the current plot's plotting area into a drag and drop target. Don't forget to call EndDragDropTarget!
    public static bool BeginDragDropTargetPlot()
    {
        // Following the ImGui drag and drop convention, call EndDragDropTarget only when a
        // BeginDragDropTarget call returned true.
        return (bool)PInvoke.BeginDragDropTargetPlot();
    }

    // Turns the given axis of the current plot into a drag and drop target. Don't forget to call EndDragDropTarget!
    public static bool BeginDragDropTargetAxis(ImAxis axis)
    {
        return (bool)PInvoke.BeginDragDropTargetAxis(axis);
    }

    // Turns the current plot's legend into a drag and drop target. Don't forget to call EndDragDropTarget!
    public static bool BeginDragDropTargetLegend()
    {
        return (bool)PInvoke.BeginDragDropTargetLegend();
    }

    // Ends a drag and drop target.
    public static void EndDragDropTarget()
    {
        PInvoke.EndDragDropTarget();
    }

    // Turns the current plot's plotting area into a drag and drop source. Don't forget to call EndDragDropSource!
    public static bool BeginDragDropSourcePlot(ImGuiDragDropFlags flags = ImGuiDragDropFlags.None)
    {
        // Likewise, call EndDragDropSource only after a true return from a BeginDragDropSource
        // call.
        return (bool)PInvoke.BeginDragDropSourcePlot(flags);
    }

    // Turns the given axis of the current plot into a drag and drop source. Don't forget to call EndDragDropSource!
    public static bool BeginDragDropSourceAxis(ImAxis axis, ImGuiDragDropFlags flags = ImGuiDragDropFlags.None)
    {
        return (bool)PInvoke.BeginDragDropSourceAxis(axis, flags);
    }

    // Turns an item in the current plot's legend into a drag and drop source. Don't forget to call EndDragDropSource!
    public static bool BeginDragDropSourceItem(ImString labelId, ImGuiDragDropFlags flags = ImGuiDragDropFlags.None)
    {
        fixed (byte* labelId_ptr = &labelId.GetPinnableReference())
        {
            return (bool)PInvoke.BeginDragDropSourceItem(labelId_ptr, flags);
        }
    }

    // End a drag and drop source.
    public static void EndDragDropSource()
    {
        PInvoke.EndDragDropSource();
    }

    #endregion Plot Utils

    #region Styling <3>

    // Returns a pointer to the global style. Edit its fields directly.
    public static ImPlotStylePtr GetStyle()
    {
        // The pointer refers to the live style, so writes through it affect later plots with no
        // separate apply step.
        return (ImPlotStylePtr)PInvoke.GetStyle();
    }

    // Styles plot colors to match the current ImGui style.
    public static void StyleColorsAuto(ImPlotStylePtr dst = default)
    {
        // ImPlot treats a null dst as the current global style, so the call edits the style
        // returned by GetStyle in that case.
        PInvoke.StyleColorsAuto((ImPlotStyle*)dst);
    }

    // Styles plot colors for the classic ImGui style.
    public static void StyleColorsClassic(ImPlotStylePtr dst = default)
    {
        PInvoke.StyleColorsClassic((ImPlotStyle*)dst);
    }

    // Styles plot colors for the dark ImGui style.
    public static void StyleColorsDark(ImPlotStylePtr dst = default)
    {
        PInvoke.StyleColorsDark((ImPlotStyle*)dst);
    }

    // Styles plot colors for the light ImGui style.
    public static void StyleColorsLight(ImPlotStylePtr dst = default)
    {
        PInvoke.StyleColorsLight((ImPlotStyle*)dst);
    }

    // Temporarily modify a style color. Don't forget to call PopStyleColor!
    public static void PushStyleColor(ImPlotCol idx, ImColor8 col) { PInvoke.PushStyleColor_0(idx, (ImU32)col); }

    // Temporarily modify a style color. Don't forget to call PopStyleColor!
    public static void PushStyleColor(ImPlotCol idx, in float4 col)
    {
        // This overload takes normalized RGBA components. Every push must be matched by a
        // PopStyleColor.
        fixed (float4* col_ptr = &col)
        {
            PInvoke.PushStyleColor_1(idx, col_ptr);
        }
    }

    // Undo temporary style color modification(s). Undo multiple pushes at once by increasing count.
    public static void PopStyleColor(int count = 1)
    {
        // count must not exceed the pushes still outstanding. PopStyleColor(3) undoes the last
        // three pushes.
        PInvoke.PopStyleColor(count);
    }

    // Temporarily modify a style variable of float type. Don't forget to call PopStyleVar!
    public static void PushStyleVar(ImPlotStyleVar idx, float val)
    {
        // The float, int and float2 overloads must match the type ImPlot stores for idx. Each push
        // needs a matching PopStyleVar.
        PInvoke.PushStyleVar_0(idx, val);
    }

    // Temporarily modify a style variable of int type. Don't forget to call PopStyleVar!
    public static void PushStyleVar(ImPlotStyleVar idx, int val)
    {
        PInvoke.PushStyleVar_1(idx, val);
    }

    // Temporarily modify a style variable of float2 type. Don't forget to call PopStyleVar!
    public static void PushStyleVar(ImPlotStyleVar idx, in float2 val)
    {
        fixed (float2* val_ptr = &val)
        {
            PInvoke.PushStyleVar_2(idx, val_ptr);
        }
    }

    // Undo temporary style variable modification(s). Undo multiple pushes at once by increasing count.
    public static void PopStyleVar(int count = 1)
    {
        // count must not exceed the style variable pushes still outstanding.
        PInvoke.PopStyleVar(count);
    }

    // Sets the line color and weight for the next item only.
    public static void SetNextLineStyle(in float4? col = null, float lineWeight = -1)
    {
        // (0,0,0,-1) is ImPlot's automatic color. The negative alpha lets the native side choose
        // the color, and a weight of -1 keeps the style's value. A caller color with alpha -1 is
        // therefore also treated as automatic.
        var col_with_default = col ?? new float4(0, 0, 0, -1);

        PInvoke.SetNextLineStyle(&col_with_default, lineWeight);
    }

    // Sets the fill color for the next item only.
    public static void SetNextFillStyle(in float4? col = null, float fillAlpha = -1)
    {
        // Same automatic sentinels as SetNextLineStyle. A fillAlpha of -1 keeps the style's fill
        // alpha.
        var col_with_default = col ?? new float4(0, 0, 0, -1);

        PInvoke.SetNextFillStyle(&col_with_default, fillAlpha);
    }

    // Sets the marker style for the next item only.
    public static void SetNextMarkerStyle(ImPlotMarker marker = ImPlotMarker.None, float size = -1, in float4? fill = null, float weight = -1, in float4? outline = null)
    {
        // Both colors use the automatic sentinel when omitted. Size and weight of -1 keep the
        // style's values.
        var fill_with_default = fill ?? new float4(0, 0, 0, -1);
        var outline_with_default = outline ?? new float4(0, 0, 0, -1);

        PInvoke.SetNextMarkerStyle(marker, size, &fill_with_default, weight, &outline_with_default);
    }

    // Sets the error bar style for the next item only.
    public static void SetNextErrorBarStyle(in float4? col = null, float size = -1, float weight = -1)
    {
        // The automatic color and the -1 size and weight fall back to the style, as for the other
        // SetNext calls.
        var col_with_default = col ?? new float4(0, 0, 0, -1);

        PInvoke.SetNextErrorBarStyle(&col_with_default, size, weight);
    }

    // Gets the last item primary color (i.e. its legend icon color)
    public static float4 GetLastItemColor()
    {
        return PInvoke.GetLastItemColor();
    }

    // Returns the string name for an ImPlotCol.
    public static ImString GetStyleColorName(ImPlotCol idx)
    {
        // The native name is read up to its null terminator and wrapped as an ImString.
        return (ImString)Utf8.GetNullTerminatedSpan((Ptr<byte>)PInvoke.GetStyleColorName(idx));
    }

    // Returns the string name for an ImPlotMarker.
    public static Ptr<byte> GetMarkerName(ImPlotMarker idx)
    {
        // Unlike GetStyleColorName, this returns the raw native pointer. The caller reads it up to
        // the terminator.
        return (Ptr<byte>)PInvoke.GetMarkerName(idx);
    }

    #endregion Styling

    #region Colormaps <0>

    // Adds a new colormap. The color data will be copied. The colormap can be used by pushing the returned index or
    // its name with PushColormap. Set qual to true if the colormap is qualitative (i.e. does not interpolate).
    public static ImPlotColormap AddColormap(ImString name, ReadOnlySpan<float4> cols, bool qual = true)
    {
        fixed (float4* cols_ptr = &cols.GetPinnableReference())
        fixed (byte* name_ptr = &name.GetPinnableReference())
        {
            // The count is cols.Length, and an empty span pins to a null pointer with a count of
            // zero. The native side copies the colors, so the span only needs to stay valid for
            // this call.
            return PInvoke.AddColormap_0(name_ptr, cols_ptr, cols.Length, (Bool8)qual);
        }
    }

    // Adds a new colormap. The color data will be copied. The colormap can be used by pushing the returned index or
    // its name with PushColormap. Set qual to true if the colormap is qualitative (i.e. does not interpolate).
    public static ImPlotColormap AddColormap(ImString name, ReadOnlySpan<uint> cols, bool qual = true)
    {
        fixed (uint* cols_ptr = &cols.GetPinnableReference())
        fixed (byte* name_ptr = &name.GetPinnableReference())
        {
            // Each uint is a packed 32-bit ImU32 color. The count again comes from the span
            // length.
            return PInvoke.AddColormap_1(name_ptr, cols_ptr, cols.Length, (Bool8)qual);
        }
    }

    // Returns the number of available colormaps.
    public static int GetColormapCount()
    {
        return PInvoke.GetColormapCount();
    }

    // Returns a string name for a colormap given an index. Returns null if index is invalid.
    public static ImString GetColormapName(ImPlotColormap cmap)
    {
        return (ImString)Utf8.GetNullTerminatedSpan((Ptr<byte>)PInvoke.GetColormapName(cmap));
    }

    // Returns an index number for a colormap given a valid string name. Returns -1 if name is invalid.
    public static ImPlotColormap GetColormapIndex(ImString name)
    {
        fixed (byte* name_ptr = &name.GetPinnableReference())
        {
            // An unknown name comes back as -1 cast to the enum. Check for it before passing the
            // value to PushColormap or the other colormap calls.
            return PInvoke.GetColormapIndex(name_ptr);
        }
    }

    // Temporarily pushes a colormap onto the stack. Don't forget to call PopColormap!
    public static void PushColormap(ImPlotColormap cmap) { PInvoke.PushColormap_0(cmap); }

    // Temporarily pushes a colormap onto the stack. Don't forget to call PopColormap!
    public static void PushColormap(ImString name)
    {
        fixed (byte* name_ptr = &name.GetPinnableReference())
        {
            PInvoke.PushColormap_1(name_ptr);
        }
    }

    // Undo temporary colormap modification(s). Undo multiple pushes at once by increasing count.
    public static void PopColormap(int count = 1)
    {
        PInvoke.PopColormap(count);
    }

    // Returns the next color from the current colormap and advances the colormap for the current plot. Can also be used
    // outside of a plot context.
    public static float4 NextColormapColor()
    {
        return PInvoke.NextColormapColor();
    }

    // Returns the number of colors in a colormap. Can also be used outside of a plot context.
    public static int GetColormapSize(ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        // ImPlotColormap.Auto_ selects the current colormap, the one on top of the push stack.
        return PInvoke.GetColormapSize(cmap);
    }

    // Returns a color from a colormap given an index. Can also be used outside of a plot context.
    public static float4 GetColormapColor(int idx, ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        // idx picks a color from the colormap's list; with a size of 5, index 4 is the last color.
        return PInvoke.GetColormapColor(idx, cmap);
    }

    // Samples a color from the current colormap given t between 0 and 1. Can also be used outside of a plot context.
    public static float4 SampleColormap(float t, ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        // t is a fraction along the map: 0 gives the first color, 1 the last and 0.5 the middle.
        return PInvoke.SampleColormap(t, cmap);
    }

    // Shows a vertical color scale with linear spaced ticks using the specified color map. Use double hashes to hide the
    // label (e.g. "##NoLabel"). If you are using a categorical colormap, your scale MUST be in [0 Colormap::Size] where
    // Size is the number of colors in your colormap.
    public static void ColormapScale(ImString label, double scaleMin, double scaleMax, in float2? size = null, [DefaultValue("%g")] ImString format = default, ImPlotColormapScaleFlags flags = ImPlotColormapScaleFlags.None, ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        // A zero size leaves the scale's width and height to the native side.
        var size_with_default = size ?? new float2(0, 0);

        // An unset format is replaced with "%g" before pinning, so the native side always receives
        // a format string. The u8 literal is null-terminated static data, so it stays valid for
        // the whole call.
        if (format.IsUnset)
        {
            format = (ImString)"%g"u8;
        }

        fixed (byte* format_ptr = &format.GetPinnableReference())
        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            PInvoke.ColormapScale(label_ptr, scaleMin, scaleMax, &size_with_default, format_ptr, flags, cmap);
        }
    }

    // Shows a horizontal slider with a colormap gradient background. Optionally returns a color sample at t in [0 1]. If
    // you need a vertical slider, use ImGui::VSliderFloat with ImPlot::SampleColormap.
    public static bool ColormapSlider(ImString label, Ptr<float> t, Ptr<float4> @out, ImString format = default, ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        fixed (byte* format_ptr = &format.GetPinnableReference())
        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            // t is read and written in place as the slider moves. @out receives the color sampled
            // at t.
            return (bool)PInvoke.ColormapSlider(label_ptr, (float*)t, (float4*)@out, format_ptr, cmap);
        }
    }

    // Shows a button with a colormap gradient brackground.
    public static bool ColormapButton(ImString label, in float2? size = null, ImPlotColormap cmap = ImPlotColormap.Auto_)
    {
        // A zero size leaves the button's size to ImGui.
        var size_with_default = size ?? new float2(0, 0);

        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            return (bool)PInvoke.ColormapButton(label_ptr, &size_with_default, cmap);
        }
    }

    // When items in a plot sample their color from a colormap, the color is cached and does not change unless explicitly
    // overriden. Therefore, if you change the colormap after the item has already been plotted, item colors will NOT
    // update. If you need item colors to resample the new colormap, then use this function to bust the cached colors. If
    // plot_title_id is nullptr, then every item in every plot, including those in the ImPlot demo, will be cache busted.
    // Otherwise only the plot specified by plot_title_id will be busted. For the latter, this function must be called
    // in the same ImGui ID scope that the plot is in. You should rarely if ever need this function, but it is available
    // for applications that require runtime colormap swaps (e.g. Heatmaps demo).
    public static void BustColorCache(ImString plotTitleId = default)
    {
        fixed (byte* plotTitleId_ptr = &plotTitleId.GetPinnableReference())
        {
            // Pass the same ID string the plot was begun with, from the same ImGui ID scope, or no
            // plot matches.
            PInvoke.BustColorCache(plotTitleId_ptr);
        }
    }

    #endregion Colormaps

    #region Input Mapping <0>

    // Returns a pointer to the global input map. Edit its fields directly.
    public static ImPlotInputMapPtr GetInputMap()
    {
        // The pointer refers to the live global input map, so edits apply to input handled
        // afterwards.
        return (ImPlotInputMapPtr)PInvoke.GetInputMap();
    }

    // Applies the default input mapping.
    public static void MapInputDefault(ImPlotInputMapPtr dst = default)
    {
        // As with the style functions, ImPlot applies the mapping to the global input map when dst
        // is null.
        PInvoke.MapInputDefault((ImPlotInputMap*)dst);
    }

    // Applies the reversed input mapping.
    public static void MapInputReverse(ImPlotInputMapPtr dst = default)
    {
        PInvoke.MapInputReverse((ImPlotInputMap*)dst);
    }

    #endregion Input Mapping

    #region Miscellaneous <0>

    // Renders a small color vignette with a border. Useful for plot legends or tables.
    public static void ItemIcon(in float4 col)
    {
        fixed (float4* col_ptr = &col)
        {
            PInvoke.ItemIcon_0(col_ptr);
        }
    }

    // Renders a small color vignette with a border. Useful for plot legends or tables.
    public static void ItemIcon(ImColor8 col) { PInvoke.ItemIcon_1((ImU32)col); }

    // Renders a small gradient vignette of a colormap with a border. Useful for legends or leveraging the plot UI to
    // select a gradient color set.
    public static void ColormapIcon(ImPlotColormap cmap)
    {
        PInvoke.ColormapIcon(cmap);
    }

    // Returns the plot draw list. Can be used for custom drawing when a plot is active.
    public static ImDrawListPtr GetPlotDrawList()
    {
        // The draw list is valid only while a plot is active, between BeginPlot and EndPlot.
        return (ImDrawListPtr)PInvoke.GetPlotDrawList();
    }

    // Pushes a clip rect for rendering to the current plot area. The rect can be expanded or contracted by expand
    // pixels. Call between BeginPlot/EndPlot and don't forget to call PopPlotClipRect!
    public static void PushPlotClipRect(float expand = 0.0f)
    {
        // A positive expand grows the clip rect by that many pixels on each side, and a negative
        // one shrinks it. Each push must be matched by PopPlotClipRect.
        PInvoke.PushPlotClipRect(expand);
    }

    // Pops the plot clip rect.
    public static void PopPlotClipRect()
    {
        PInvoke.PopPlotClipRect();
    }

    // Shows ImPlot style selector dropdown menu. Returns true if style was changed this frame.
    public static bool ShowStyleSelector(ImString label)
    {
        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            return (bool)PInvoke.ShowStyleSelector(label_ptr);
        }
    }

    // Shows ImPlot colormap selector dropdown menu. Returns true if colormap was changed this frame.
    public static bool ShowColormapSelector(ImString label)
    {
        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            return (bool)PInvoke.ShowColormapSelector(label_ptr);
        }
    }

    // Shows ImPlot input map selector dropdown menu. Returns true if input map was changed this frame.
    public static bool ShowInputMapSelector(ImString label)
    {
        fixed (byte* label_ptr = &label.GetPinnableReference())
        {
            return (bool)PInvoke.ShowInputMapSelector(label_ptr);
        }
    }

    // Shows ImPlot style editor block (not a window).
    public static void ShowStyleEditor(ImPlotStylePtr @ref = default)
    {
        PInvoke.ShowStyleEditor((ImPlotStyle*)@ref);
    }

    // Add basic help/info block (not a window)
    public static void ShowUserGuide()
    {
        PInvoke.ShowUserGuide();
    }

    // Shows ImPlot metrics/debug information window.
    public static void ShowMetricsWindow(ref bool pPopen)
    {
        // The bool is pinned and read as a one-byte Bool8. The native window sets it to false when
        // the user closes it.
        fixed (bool* pPopen_ptr = &pPopen)
        {
            PInvoke.ShowMetricsWindow((Bool8*)pPopen_ptr);
        }
    }

    // Shows ImPlot metrics/debug information window.
    public static void ShowMetricsWindow()
    {
        // A null open flag gives the window no close button, so it shows for as long as this is
        // called each frame.
        PInvoke.ShowMetricsWindow(null);
    }

    // Shows ImPlot demo window (warning: very slow to build!)
    public static void ShowDemoWindow(ref bool pOpen)
    {
        fixed (bool* pOpen_ptr = &pOpen)
        {
            PInvoke.ShowDemoWindow((Bool8*)pOpen_ptr);
        }
    }

    // Shows ImPlot demo window (warning: very slow to build!)
    public static void ShowDemoWindow()
    {
        // Same as above: with no open flag there is no close button.
        PInvoke.ShowDemoWindow(null);
    }

    #endregion Miscellaneous

    #region MISC

    /// <summary>
    ///     Plots a standard 2D line plot.
    /// </summary>

    public static void PlotLine(ImString labelId, ReadOnlySpan<float2> values, ImPlotLineFlags flags = ImPlotLineFlags.None, int offset = 0)
    {
        fixed (float2* valuesPtr = &values.GetPinnableReference())
        {
            // The span holds interleaved (x, y) pairs, so xs starts at the first float and ys one
            // float later. With a stride of sizeof(float2) = 8 bytes, point i has x at byte 8*i
            // and y at byte 8*i + 4.
            var xsPtr = (float*)valuesPtr;
            var ysPtr = xsPtr + 1;

            // values.Length counts points, not floats. Both base pointers advance by the same
            // 8-byte stride.
            PlotLine(labelId, (Ptr<float>)xsPtr, (Ptr<float>)ysPtr, values.Length, flags, offset, sizeof(float2));
        }
    }

    /// <summary>
    ///     Plots a standard 2D line plot.
    /// </summary>

    public static void PlotLine(ImString labelId, ReadOnlySpan<double2> values, ImPlotLineFlags flags = ImPlotLineFlags.None, int offset = 0)
    {
        fixed (double2* valuesPtr = &values.GetPinnableReference())
        {
            // Same interleaving for doubles. With a stride of sizeof(double2) = 16 bytes, point i
            // has x at byte 16*i and y at byte 16*i + 8.
            var xsPtr = (double*)valuesPtr;
            var ysPtr = xsPtr + 1;

            PlotLine(labelId, (Ptr<double>)xsPtr, (Ptr<double>)ysPtr, values.Length, flags, offset, sizeof(double2));
        }
    }

    /// <summary>
    ///     Plots a shaded (filled) 2D sequence of lines that optionally range from -INFINITY or +INFINITY to yref.
    /// </summary>
    public static void PlotShaded(ImString labelId, ReadOnlySpan<float2> values, double yref = 0.0, ImPlotShadedFlags flags = ImPlotShadedFlags.None, int offset = 0)
    {
        fixed (float2* valuesPtr = &values.GetPinnableReference())
        {
            // Same split as PlotLine. yref is the baseline the shading fills to and is passed
            // through unchanged.
            var xsPtr = (float*)valuesPtr;
            var ysPtr = xsPtr + 1;

            PlotShaded(labelId, (Ptr<float>)xsPtr, (Ptr<float>)ysPtr, values.Length, yref, flags, offset, sizeof(float2));
        }
    }

    #endregion MISC

    #endregion ImPlot.h

    #region ImPlot_Internal.h

    public abstract partial class Internal : ImPlot
    {
        #region Context Utils

        // Initializes an ImPlotContext. This is called automatically after
        // CreateContext. Is it is also called inside BeginPlot if the context was never
        // intialized previously, but it can be used manually if need be.
        public static new void Initialize(ImPlotContextPtr ctx)
        {
            // The fully qualified name selects the internal entry points rather than the PInvoke
            // class used by the public methods above.
            Ellatix.ImPlotApi.Internal.PInvoke.Initialize_internal((ImPlotContext*)ctx);
        }

        // Resets an ImPlotContext for the next call to BeginPlot. This is called
        // automatially at the end of EndPlot.
        public static new void ResetCtxForNextPlot(ImPlotContextPtr ctx)
        {
            Ellatix.ImPlotApi.Internal.PInvoke.ResetCtxForNextPlot_internal((ImPlotContext*)ctx);
        }

        // Resets an ImPlotContext for the next call to BeginAlignedPlots. This is called
        // automatially at the end of EndAlignedPlots.
        public static new void ResetCtxForNextAlignedPlots(ImPlotContextPtr ctx)
        {
            Ellatix.ImPlotApi.Internal.PInvoke.ResetCtxForNextAlignedPlots_internal((ImPlotContext*)ctx);
        }

        #endregion Context Utils
    }

    #endregion ImPlot_Internal.h
}
