using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers;
namespace Ellatix.ImPlotApi;
// ReSharper disable IdentifierTypo InconsistentNaming
public abstract partial class ImPlot
{
    // @generated
    public abstract partial class Internal : ImPlot
    {
        /// <summary>
        /// Resets the context for the next subplot.
        /// </summary>
        public static unsafe void ResetCtxForNextSubplot(ImPlotContextPtr ctx)
        {
            ImPlotApi.Internal.PInvoke.ResetCtxForNextSubplot_internal((ImPlotContext*)ctx);
        }

        /// <summary>
        /// Returns a plot from the current ImGui window by title id.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotPlotPtr GetPlot(ImString title)
        {
            fixed (byte* titlePtr = &title.GetPinnableReference())
            {
                return (ImPlotApi.Internal.ImPlotPlotPtr)ImPlotApi.Internal.PInvoke.GetPlot_internal(titlePtr);
            }
        }

        /// <summary>
        /// Returns the current plot from the current context.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotPlotPtr GetCurrentPlot()
        {
            return (ImPlotApi.Internal.ImPlotPlotPtr)ImPlotApi.Internal.PInvoke.GetCurrentPlot_internal();
        }

        /// <summary>
        /// Busts the cache for every plot in the current context.
        /// </summary>
        public static void BustPlotCache()
        {
            ImPlotApi.Internal.PInvoke.BustPlotCache_internal();
        }

        /// <summary>
        /// Shows a plot's context menu.
        /// </summary>
        public static unsafe void ShowPlotContextMenu(ImPlotApi.Internal.ImPlotPlotPtr plot)
        {
            ImPlotApi.Internal.PInvoke.ShowPlotContextMenu_internal((ImPlotApi.Internal.ImPlotPlot*)plot);
        }

        /// <summary>
        /// Locks the setup of the current plot.
        /// </summary>
        public static void SetupLock()
        {
            ImPlotApi.Internal.PInvoke.SetupLock_internal();
        }

        /// <summary>
        /// Advance to the next cell. The first call to this function will begin plotting on the first cell. Cells are plotted
        /// in row-major order from the top-left of the grid.
        /// </summary>
        public static void SubplotNextCell()
        {
            ImPlotApi.Internal.PInvoke.SubplotNextCell_internal();
        }

        /// <summary>
        /// Shows a subplot's context menu.
        /// </summary>
        public static unsafe void ShowSubplotsContextMenu(ImPlotApi.Internal.ImPlotSubplotPtr subplot)
        {
            ImPlotApi.Internal.PInvoke.ShowSubplotsContextMenu_internal((ImPlotApi.Internal.ImPlotSubplot*)subplot);
        }

        /// <summary>
        /// Begins a new plot item.
        /// </summary>
        public static unsafe bool BeginItem(ImString labelId, ImPlotItemFlags flags = ImPlotItemFlags.None,
            ImPlotCol recolorFrom = (ImPlotCol)(-1))
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                return (bool)ImPlotApi.Internal.PInvoke.BeginItem_internal(labelIdPtr, flags, recolorFrom);
            }
        }

        /// <summary>
        /// Ends a plot item.
        /// </summary>
        public static void EndItem()
        {
            ImPlotApi.Internal.PInvoke.EndItem_internal();
        }

        /// <summary>
        /// Registers or returns an existing item from the current plot.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotItemPtr RegisterOrGetItem(
            ImString labelId, ImPlotItemFlags flags, Ptr<bool> justCreated = default)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                return (ImPlotApi.Internal.ImPlotItemPtr)ImPlotApi.Internal.PInvoke.RegisterOrGetItem_internal(labelIdPtr, flags,
                    (Bool8*)(void*)justCreated);
            }
        }

        /// <summary>
        /// Returns an existing item from the current plot.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotItemPtr GetItem(ImString labelId)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                return (ImPlotApi.Internal.ImPlotItemPtr)ImPlotApi.Internal.PInvoke.GetItem_internal(labelIdPtr);
            }
        }

        /// <summary>
        /// Returns the current item.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotItemPtr GetCurrentItem()
        {
            return (ImPlotApi.Internal.ImPlotItemPtr)ImPlotApi.Internal.PInvoke.GetCurrentItem_internal();
        }

        /// <summary>
        /// Busts the cache for every plot item for the current plot.
        /// </summary>
        public static void BustItemCache()
        {
            ImPlotApi.Internal.PInvoke.BustItemCache_internal();
        }

        /// <summary>
        /// Returns true if any provided axes are input locked.
        /// </summary>
        public static unsafe bool AnyAxesInputLocked(ImPlotApi.Internal.ImPlotAxisPtr axes, int count)
        {
            return (bool)ImPlotApi.Internal.PInvoke.AnyAxesInputLocked_internal((ImPlotApi.Internal.ImPlotAxis*)axes, count);
        }

        /// <summary>
        /// Returns true if all provided axes are input locked.
        /// </summary>
        public static unsafe bool AllAxesInputLocked(ImPlotApi.Internal.ImPlotAxisPtr axes, int count)
        {
            return (bool)ImPlotApi.Internal.PInvoke.AllAxesInputLocked_internal((ImPlotApi.Internal.ImPlotAxis*)axes, count);
        }

        /// <summary>
        /// Returns true if any provided axes are being dragged.
        /// </summary>
        public static unsafe bool AnyAxesHeld(ImPlotApi.Internal.ImPlotAxisPtr axes, int count)
        {
            return (bool)ImPlotApi.Internal.PInvoke.AnyAxesHeld_internal((ImPlotApi.Internal.ImPlotAxis*)axes, count);
        }

        /// <summary>
        /// Returns true if any provided axes are being hovered.
        /// </summary>
        public static unsafe bool AnyAxesHovered(ImPlotApi.Internal.ImPlotAxisPtr axes, int count)
        {
            return (bool)ImPlotApi.Internal.PInvoke.AnyAxesHovered_internal((ImPlotApi.Internal.ImPlotAxis*)axes, count);
        }

        /// <summary>
        /// Returns true if the current plot is being fit this frame.
        /// </summary>
        public static bool FitThisFrame()
        {
            return (bool)ImPlotApi.Internal.PInvoke.FitThisFrame_internal();
        }

        /// <summary>
        /// Fits the current plot view to x.
        /// </summary>
        public static void FitPointX(double x)
        {
            ImPlotApi.Internal.PInvoke.FitPointX_internal(x);
        }

        /// <summary>
        /// Fits the current plot view to y.
        /// </summary>
        public static void FitPointY(double y)
        {
            ImPlotApi.Internal.PInvoke.FitPointY_internal(y);
        }

        /// <summary>
        /// Fits the current plot view to p.
        /// </summary>
        public static unsafe void FitPoint(in double2 p)
        {
            fixed (double2* pPtr = &p)
            {
                ImPlotApi.Internal.PInvoke.FitPoint_internal(pPtr);
            }
        }

        /// <summary>
        /// Returns true if the ranges overlap.
        /// </summary>
        public static unsafe bool RangesOverlap(in ImPlotRange r1, in ImPlotRange r2)
        {
            fixed (ImPlotRange* r2Ptr = &r2)
            fixed (ImPlotRange* r1Ptr = &r1)
            {
                return (bool)ImPlotApi.Internal.PInvoke.RangesOverlap_internal(r1Ptr, r2Ptr);
            }
        }

        /// <summary>
        /// Shows a standard context menu for an axis. Optionally provide id for equal axis linking options.
        /// </summary>
        public static unsafe void ShowAxisContextMenu(
            ImPlotApi.Internal.ImPlotAxisPtr axis, ImPlotApi.Internal.ImPlotAxisPtr equalAxis,
            bool timeAllowed = false)
        {
            ImPlotApi.Internal.PInvoke.ShowAxisContextMenu_internal((ImPlotApi.Internal.ImPlotAxis*)axis,
                (ImPlotApi.Internal.ImPlotAxis*)equalAxis, (Bool8)timeAllowed);
        }

        /// <summary>
        /// Gets the position to an inner rect from an outer rect given a location and padding.
        /// </summary>
        public static unsafe float2 GetLocationPos(
            in floatRect outerRect, in float2 innerSize, ImPlotLocation location,
            in float2? pad = default)
        {
            var padResolved = pad ?? new float2(0, 0);

            fixed (float2* innerSizePtr = &innerSize)
            fixed (floatRect* outerRectPtr = &outerRect)
            {
                return ImPlotApi.Internal.PInvoke.GetLocationPos_internal(outerRectPtr, innerSizePtr, location, &padResolved);
            }
        }

        /// <summary>
        /// Calculates legend size for vertical or horizontal layout.
        /// </summary>
        public static unsafe float2 CalcLegendSize(
            ImPlotApi.Internal.ImPlotItemGroupPtr items, in float2 pad, in float2 spacing,
            bool vertical)
        {
            fixed (float2* spacingPtr = &spacing)
            fixed (float2* padPtr = &pad)
            {
                return ImPlotApi.Internal.PInvoke.CalcLegendSize_internal((ImPlotApi.Internal.ImPlotItemGroup*)items, padPtr, spacingPtr,
                    (Bool8)vertical);
            }
        }

        /// <summary>
        /// Clamps a legend rect within an outer rect given padding.
        /// </summary>
        public static unsafe bool ClampLegendRect(
            Ptr<floatRect> legendRect, in floatRect outerRect,
            in float2 pad)
        {
            fixed (float2* padPtr = &pad)
            fixed (floatRect* outerRectPtr = &outerRect)
            {
                return (bool)ImPlotApi.Internal.PInvoke.ClampLegendRect_internal((floatRect*)legendRect, outerRectPtr, padPtr);
            }
        }

        /// <summary>
        /// Shows legend entries for vertical or horizontal layout.
        /// </summary>
        public static unsafe bool ShowLegendEntries(
            ImPlotApi.Internal.ImPlotItemGroupPtr items, in floatRect legendBb,
            bool interactable, in float2 pad, in float2 spacing, bool vertical,
            ImDrawListPtr drawList)
        {
            fixed (float2* spacingPtr = &spacing)
            fixed (float2* padPtr = &pad)
            fixed (floatRect* legendBbPtr = &legendBb)
            {
                return (bool)ImPlotApi.Internal.PInvoke.ShowLegendEntries_internal((ImPlotApi.Internal.ImPlotItemGroup*)items,
                    legendBbPtr, (Bool8)interactable, padPtr, spacingPtr, (Bool8)vertical, (ImDrawList*)drawList);
            }
        }

        /// <summary>
        /// Shows an alternate legend for the plot identified by title_id, either horizontally or vertically.
        /// </summary>
        public static unsafe void ShowAltLegend(ImString titleId, bool vertical = true,
            float2? size = default, bool interactable = true)
        {
            var sizeResolved = size ?? new float2(0, 0);

            fixed (byte* titleIdPtr = &titleId.GetPinnableReference())
            {
                ImPlotApi.Internal.PInvoke.ShowAltLegend_internal(titleIdPtr, (Bool8)vertical, sizeResolved, (Bool8)interactable);
            }
        }

        /// <summary>
        /// Shows a legend's context menu.
        /// </summary>
        public static unsafe bool ShowLegendContextMenu(
            ImPlotApi.Internal.ImPlotLegendPtr legend,
            bool visible)
        {
            return (bool)ImPlotApi.Internal.PInvoke.ShowLegendContextMenu_internal((ImPlotApi.Internal.ImPlotLegend*)legend,
                (Bool8)visible);
        }

        /// <summary>
        /// Label an axis value with a formatter.
        /// </summary>
        public static unsafe void LabelAxisValue(
            in ImPlotApi.Internal.ImPlotAxis axis, double value,
            Ptr<byte> buff, int size, bool round = false)
        {
            fixed (ImPlotApi.Internal.ImPlotAxis* axisPtr = &axis)
            {
                ImPlotApi.Internal.PInvoke.LabelAxisValue_internal(axisPtr, value, (byte*)buff, size, (Bool8)round);
            }
        }

        /// <summary>
        /// Returns the data of the next item.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotNextItemDataPtr GetItemData()
        {
            return (ImPlotApi.Internal.ImPlotNextItemDataPtr)ImPlotApi.Internal.PInvoke.GetItemData_internal();
        }

        /// <summary>
        /// Returns true if a color is meant to be auto.
        /// </summary>
        public static unsafe bool IsColorAuto(in float4 col)
        {
            fixed (float4* colPtr = &col)
            {
                return (bool)ImPlotApi.Internal.PInvoke.IsColorAuto_internal_0(colPtr);
            }
        }

        /// <summary>
        /// Returns true if a color is meant to be auto.
        /// </summary>
        public static bool IsColorAuto(ImPlotCol idx)
        {
            return (bool)ImPlotApi.Internal.PInvoke.IsColorAuto_internal_1(idx);
        }

        /// <summary>
        /// Returns an auto color for the given style color.
        /// </summary>
        public static float4 GetAutoColor(ImPlotCol idx)
        {
            return ImPlotApi.Internal.PInvoke.GetAutoColor_internal(idx);
        }

        /// <summary>
        /// Returns a style color.
        /// </summary>
        public static float4 GetStyleColorVec4(ImPlotCol idx)
        {
            return ImPlotApi.Internal.PInvoke.GetStyleColorVec4_internal(idx);
        }

        /// <summary>
        /// Returns the style color as U32, same as GetStyleColorVec4 but packed into a U32.
        /// </summary>
        public static uint GetStyleColorU32(ImPlotCol idx)
        {
            return ImPlotApi.Internal.PInvoke.GetStyleColorU32_internal(idx);
        }

        /// <summary>
        /// Calculates the size of vertical text.
        /// </summary>
        public static unsafe float2 CalcTextSizeVertical(ImString text)
        {
            fixed (byte* textPtr = &text.GetPinnableReference())
            {
                return ImPlotApi.Internal.PInvoke.CalcTextSizeVertical_internal(textPtr);
            }
        }

        /// <summary>
        /// Calculates the appropriate text color that annotation and labels should use given a background color.
        /// </summary>
        public static unsafe uint CalcTextColor(in float4 bg)
        {
            fixed (float4* bgPtr = &bg)
            {
                return ImPlotApi.Internal.PInvoke.CalcTextColor_internal_0(bgPtr);
            }
        }

        /// <summary>
        /// Calculates the appropriate text color that annotation and labels should use given a background color (32 bit
        /// version).
        /// </summary>
        public static uint CalcTextColor(uint bg)
        {
            return ImPlotApi.Internal.PInvoke.CalcTextColor_internal_1(bg);
        }

        /// <summary>
        /// Calculate a hover color given an input color.
        /// </summary>
        public static uint CalcHoverColor(ImColor8 col)
        {
            return ImPlotApi.Internal.PInvoke.CalcHoverColor_internal(col);
        }

        /// <summary>
        /// Clamps a label position so that it lies within the bounds given by min and max.
        /// </summary>
        public static unsafe float2 ClampLabelPos(float2 pos, in float2 size, in float2 min, in float2 max)
        {
            fixed (float2* maxPtr = &max)
            fixed (float2* minPtr = &min)
            fixed (float2* sizePtr = &size)
            {
                return ImPlotApi.Internal.PInvoke.ClampLabelPos_internal(pos, sizePtr, minPtr, maxPtr);
            }
        }

        /// <summary>
        /// Returns a specific color from the color map and translates to U32 for direct plotting use.
        /// </summary>
        public static uint GetColormapColorU32(int idx, ImPlotColormap cmap)
        {
            return ImPlotApi.Internal.PInvoke.GetColormapColorU32_internal(idx, cmap);
        }

        /// <summary>
        /// Returns the next color from the current colormap and translates to U32 for direct plotting use.
        /// </summary>
        public static uint NextColormapColorU32()
        {
            return ImPlotApi.Internal.PInvoke.NextColormapColorU32_internal();
        }

        /// <summary>
        /// Samples a colormap at t and returns the color as U32.
        /// </summary>
        public static uint SampleColormapU32(float t, ImPlotColormap cmap)
        {
            return ImPlotApi.Internal.PInvoke.SampleColormapU32_internal(t, cmap);
        }

        /// <summary>
        /// Renders a color map bar.
        /// </summary>
        public static unsafe void RenderColorBar(
            Ptr<uint> colors, int size, ImDrawListPtr drawList,
            in floatRect bounds, bool vert, bool reversed, bool continuous)
        {
            fixed (floatRect* boundsPtr = &bounds)
            {
                ImPlotApi.Internal.PInvoke.RenderColorBar_internal((uint*)colors, size, (ImDrawList*)drawList, boundsPtr, (Bool8)vert,
                    (Bool8)reversed, (Bool8)continuous);
            }
        }

        /// <summary>
        /// Returns a nice number near x.
        /// </summary>
        public static double NiceNum(double x, bool round)
        {
            return ImPlotApi.Internal.PInvoke.NiceNum_internal(x, (Bool8)round);
        }

        /// <summary>
        /// Returns the exponent or number of decimal places after the decimal point. Close to, but not the same as the order of
        /// magnitude in scientific notation.
        /// </summary>
        public static int OrderOfMagnitude(double val)
        {
            return ImPlotApi.Internal.PInvoke.OrderOfMagnitude_internal(val);
        }

        /// <summary>
        /// Returns the number of decimal places required to accommodate the order while accounting for small leading digits.
        /// </summary>
        public static int OrderToPrecision(int order)
        {
            return ImPlotApi.Internal.PInvoke.OrderToPrecision_internal(order);
        }

        /// <summary>
        /// Returns the precision required for a subdivided axis to properly show label changes. e.g., Ex. a plot x-axis range
        /// from 0.001 to 0.002 would return 3.
        /// </summary>
        public static int Precision(double val)
        {
            return ImPlotApi.Internal.PInvoke.Precision_internal(val);
        }

        /// <summary>
        /// Round a value to a given precision.
        /// </summary>
        public static double RoundTo(double val, int prec)
        {
            return ImPlotApi.Internal.PInvoke.RoundTo_internal(val, prec);
        }

        /// <summary>
        /// Compute the intersection of two lines. Lines are infinite.
        /// </summary>
        public static unsafe float2 Intersection(
            in float2 a1, in float2 a2, in float2 b1,
            in float2 b2)
        {
            fixed (float2* b2Ptr = &b2)
            fixed (float2* b1Ptr = &b1)
            fixed (float2* a2Ptr = &a2)
            fixed (float2* a1Ptr = &a1)
            {
                return ImPlotApi.Internal.PInvoke.Intersection_internal(a1Ptr, a2Ptr, b1Ptr, b2Ptr);
            }
        }

        /// <summary>
        /// float version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<float> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_float((float*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// double version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<double> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_double((double*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// int8_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<sbyte> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_sbyte((sbyte*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// uint8_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<byte> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_byte((byte*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// int16_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<short> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_short((short*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// uint16_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<ushort> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_ushort((ushort*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// int32_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<int> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_int((int*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// uint32_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<uint> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_uint((uint*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// int64_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<long> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_long((long*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// uint64_t version of CalcBins calculates optimal bin count and size for a given range and number of values.
        /// </summary>
        public static unsafe void CalculateBins(
            Ptr<ulong> values, int count, ImPlotBin meth, in ImPlotRange range,
            Ptr<int> binsOut, Ptr<double> widthOut)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                ImPlotApi.Internal.PInvoke.CalculateBins_internal_ulong((ulong*)values, count, meth, rangePtr, (int*)binsOut,
                    (double*)widthOut);
            }
        }

        /// <summary>
        /// Returns true if the given year is a leap year.
        /// </summary>
        public static bool IsLeapYear(int year)
        {
            return (bool)ImPlotApi.Internal.PInvoke.IsLeapYear_internal(year);
        }

        /// <summary>
        /// Get's the number of days in a month, accounting for leap years.
        /// </summary>
        public static int GetDaysInMonth(int year, int month)
        {
            return ImPlotApi.Internal.PInvoke.GetDaysInMonth_internal(year, month);
        }

        /// <summary>
        /// Makes a time from a broken down UTC time.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime MkGmtTime(Ptr<DateTime> ptm)
        {
            var tm = ImPlotApi.Internal.Tm.From(ptm.Value);
            return ImPlotApi.Internal.PInvoke.MkGmtTime_internal(&tm);
        }

        /// <summary>
        /// Breaks down a time into UTC.
        /// </summary>
        public static unsafe Ptr<DateTime> GetGmtTime(in ImPlotApi.Internal.ImPlotTime t, Ptr<DateTime> ptm)
        {
            ImPlotApi.Internal.Tm tm;
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                if (ImPlotApi.Internal.PInvoke.GetGmtTime_internal(tPtr, &tm) == null)
                    return Ptr<DateTime>.Null;
            }
            ptm.Value = tm.ToDateTime(DateTimeKind.Utc);
            return ptm;
        }

        /// <summary>
        /// Makes a time from a broken down local time.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime MkLocTime(Ptr<DateTime> ptm)
        {
            var tm = ImPlotApi.Internal.Tm.From(ptm.Value);
            return ImPlotApi.Internal.PInvoke.MkLocTime_internal(&tm);
        }

        /// <summary>
        /// Breaks down a time into local time.
        /// </summary>
        public static unsafe Ptr<DateTime> GetLocTime(in ImPlotApi.Internal.ImPlotTime t, Ptr<DateTime> ptm)
        {
            ImPlotApi.Internal.Tm tm;
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                if (ImPlotApi.Internal.PInvoke.GetLocTime_internal(tPtr, &tm) == null)
                    return Ptr<DateTime>.Null;
            }
            ptm.Value = tm.ToDateTime(DateTimeKind.Local);
            return ptm;
        }

        /// <summary>
        /// Makes a time from a broken down time.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime MkTime(Ptr<DateTime> ptm)
        {
            var tm = ImPlotApi.Internal.Tm.From(ptm.Value);
            return ImPlotApi.Internal.PInvoke.MkTime_internal(&tm);
        }

        /// <summary>
        /// Breaks down a time.
        /// </summary>
        public static unsafe Ptr<DateTime> GetTime(in ImPlotApi.Internal.ImPlotTime t, Ptr<DateTime> ptm)
        {
            ImPlotApi.Internal.Tm tm;
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                if (ImPlotApi.Internal.PInvoke.GetTime_internal(tPtr, &tm) == null)
                    return Ptr<DateTime>.Null;
            }
            ptm.Value = tm.ToDateTime(DateTimeKind.Unspecified);
            return ptm;
        }

        /// <summary>
        /// Make a time_t from broken down time arranged by year, month, day, hour, min, sec, and us.
        /// </summary>
        public static ImPlotApi.Internal.ImPlotTime MakeTime(
            int year, int month = 0, int day = 1, int hour = 0, int min = 0, int sec = 0,
            int us = 0)
        {
            return ImPlotApi.Internal.PInvoke.MakeTime_internal(year, month, day, hour, min, sec, us);
        }

        /// <summary>
        /// Returns the year component from a given time_t.
        /// </summary>
        public static unsafe int GetYear(in ImPlotApi.Internal.ImPlotTime t)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.GetYear_internal(tPtr);
            }
        }

        /// <summary>
        /// Returns the month component from a given time_t.
        /// </summary>
        public static unsafe int GetMonth(in ImPlotApi.Internal.ImPlotTime t)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.GetMonth_internal(tPtr);
            }
        }

        /// <summary>
        /// Add or subtract a number of time units from a time. Handles calendar units properly.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime AddTime(in ImPlotApi.Internal.ImPlotTime t, ImPlotApi.Internal.ImPlotTimeUnit unit, int count)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.AddTime_internal(tPtr, unit, count);
            }
        }

        /// <summary>
        /// Rounds a time down to nearest unit. Calendar-aware.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime FloorTime(in ImPlotApi.Internal.ImPlotTime t, ImPlotApi.Internal.ImPlotTimeUnit unit)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.FloorTime_internal(tPtr, unit);
            }
        }

        /// <summary>
        /// Rounds a time up to nearest unit. Calendar-aware.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime CeilTime(in ImPlotApi.Internal.ImPlotTime t, ImPlotApi.Internal.ImPlotTimeUnit unit)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.CeilTime_internal(tPtr, unit);
            }
        }

        /// <summary>
        /// Rounds a time to nearest unit. Calendar-aware.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime RoundTime(in ImPlotApi.Internal.ImPlotTime t, ImPlotApi.Internal.ImPlotTimeUnit unit)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.RoundTime_internal(tPtr, unit);
            }
        }

        /// <summary>
        /// Combines date and time into a single ImPlotTime.
        /// </summary>
        public static unsafe ImPlotApi.Internal.ImPlotTime CombineDateTime(in ImPlotApi.Internal.ImPlotTime datePart, in ImPlotApi.Internal.ImPlotTime timePart)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* timePartPtr = &timePart)
            fixed (ImPlotApi.Internal.ImPlotTime* datePartPtr = &datePart)
            {
                return ImPlotApi.Internal.PInvoke.CombineDateTime_internal(datePartPtr, timePartPtr);
            }
        }

        /// <summary>
        /// Returns a timestamp for the current time.
        /// </summary>
        public static ImPlotApi.Internal.ImPlotTime Now()
        {
            return ImPlotApi.Internal.PInvoke.Now_internal();
        }

        /// <summary>
        /// Returns a timestamp for the current day. i.e. floors to the day.
        /// </summary>
        public static ImPlotApi.Internal.ImPlotTime Today()
        {
            return ImPlotApi.Internal.PInvoke.Today_internal();
        }

        /// <summary>
        /// Formats time in the given format. Returns the number of characters rendered to the buffer.
        /// </summary>
        public static unsafe int FormatTime(
            in ImPlotApi.Internal.ImPlotTime t, Ptr<byte> buffer, int size, ImPlotApi.Internal.ImPlotTimeFmt text,
            bool use24HrClk)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.FormatTime_internal(tPtr, (byte*)buffer, size, text, (Bool8)use24HrClk);
            }
        }

        /// <summary>
        /// Formats date in the given format. Returns the number of characters rendered to the buffer.
        /// </summary>
        public static unsafe int FormatDate(
            in ImPlotApi.Internal.ImPlotTime t, Ptr<byte> buffer, int size, ImPlotApi.Internal.ImPlotDateFmt text,
            bool useIso8601)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.FormatDate_internal(tPtr, (byte*)buffer, size, text, (Bool8)useIso8601);
            }
        }

        /// <summary>
        /// Formats a datetime in the given format. Returns the number of characters rendered to the buffer.
        /// </summary>
        public static unsafe int FormatDateTime(
            in ImPlotApi.Internal.ImPlotTime t, Ptr<byte> buffer, int size,
            ImPlotApi.Internal.ImPlotDateTimeSpec text)
        {
            fixed (ImPlotApi.Internal.ImPlotTime* tPtr = &t)
            {
                return ImPlotApi.Internal.PInvoke.FormatDateTime_internal(tPtr, (byte*)buffer, size, text);
            }
        }

        /// <summary>
        /// Shows a date picker widget block (meant to be used as a tooltip, inside a popup, etc.). level is a user persistent
        /// variable which should be initialized to the lowest unit that the picker will respond with (e.g. if you only care
        /// about date, then init to ImPlotTimeUnit_Day). The 1, 2, and 3 ImPlotTime's are optional, but when provided will
        /// enable highlighting and visual cues for range selection. The hovered date will be displayed in the first slot of a
        /// provided range.
        /// </summary>
        public static unsafe bool ShowDatePicker(
            ImString id, Ptr<int> level, ImPlotApi.Internal.ImPlotTimePtr t,
            ImPlotApi.Internal.ImPlotTimePtr t1 = default,
            ImPlotApi.Internal.ImPlotTimePtr t2 = default)
        {
            fixed (byte* idPtr = &id.GetPinnableReference())
            {
                return (bool)ImPlotApi.Internal.PInvoke.ShowDatePicker_internal(idPtr, (int*)level,
                    (ImPlotApi.Internal.ImPlotTime*)t, (ImPlotApi.Internal.ImPlotTime*)t1,
                    (ImPlotApi.Internal.ImPlotTime*)t2);
            }
        }

        /// <summary>
        /// Shows a time picker widget block (meant to be used as a tooltip, inside a popup, etc.)
        /// </summary>
        public static unsafe bool ShowTimePicker(ImString id, ImPlotApi.Internal.ImPlotTimePtr t)
        {
            fixed (byte* idPtr = &id.GetPinnableReference())
            {
                return (bool)ImPlotApi.Internal.PInvoke.ShowTimePicker_internal(idPtr, (ImPlotApi.Internal.ImPlotTime*)t);
            }
        }

        /// <summary>
        /// Forward log10 transform.
        /// </summary>
        public static unsafe double TransformForward_Log10(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformForward_Log10_internal(v, (void*)f);
        }

        /// <summary>
        /// Inverse log10 transform.
        /// </summary>
        public static unsafe double TransformInverse_Log10(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformInverse_Log10_internal(v, (void*)f);
        }

        /// <summary>
        /// Forward symmetric log transform.
        /// </summary>
        public static unsafe double TransformForward_SymLog(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformForward_SymLog_internal(v, (void*)f);
        }

        /// <summary>
        /// Inverse symmetric log transform.
        /// </summary>
        public static unsafe double TransformInverse_SymLog(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformInverse_SymLog_internal(v, (void*)f);
        }

        /// <summary>
        /// Forward logit transform.
        /// </summary>
        public static unsafe double TransformForward_Logit(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformForward_Logit_internal(v, (void*)f);
        }

        /// <summary>
        /// Inverse logit transform.
        /// </summary>
        public static unsafe double TransformInverse_Logit(double v, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.TransformInverse_Logit_internal(v, (void*)f);
        }

        /// <summary>
        /// Default label formatter.
        /// </summary>
        public static unsafe int Formatter_Default(double value, Ptr<byte> buff, int size, Ptr data)
        {
            return ImPlotApi.Internal.PInvoke.Formatter_Default_internal(value, (byte*)buff, size, (void*)data);
        }

        /// <summary>
        /// Label formatter for logit axes.
        /// </summary>
        public static unsafe int Formatter_Logit(double value, Ptr<byte> buff, int size, Ptr f)
        {
            return ImPlotApi.Internal.PInvoke.Formatter_Logit_internal(value, (byte*)buff, size, (void*)f);
        }
    }
}
