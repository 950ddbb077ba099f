/*
 * Declares native entry points of the implot library's internal API as static methods. Each one is
 * a LibraryImport stub whose marshalling code is generated at build time from its signature.
 * Arguments and results cross the boundary as raw pointers, by-value structs, enums and packed
 * integers. So every struct type named here must match its native layout, and every pointer must
 * address memory that stays valid and does not move during the call. Members named Type_Method
 * take the address of the object they act on as their first argument, called target. Results come
 * back either as return values or through pointers the caller supplies. The class holds no state
 * and derives from ImPlot.PInvoke, so both sets of static entry points can be reached through this
 * one type name.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

public abstract unsafe partial class PInvoke : ImPlot.PInvoke
{
  /// <summary>
  /// The text is given as a raw byte range from text_begin to text_end, not as a managed string.
  /// The caller must encode the bytes itself and keep them fixed until the call returns. The
  /// position is passed by value and the colour as a packed 32-bit uint.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AddTextCentered_internal")]
  public static partial void AddTextCentered_internal(Ellatix.ImGuiApi.ImDrawList* DrawList, Ellatix.Numerics.float2 top_center, uint col, byte* text_begin, byte* text_end);

  /// <summary>
  /// Has the same shape as the centred variant above: a by-value position, a packed colour and a
  /// begin/end byte range. Only the entry point differs.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AddTextVertical_internal")]
  public static partial void AddTextVertical_internal(Ellatix.ImGuiApi.ImDrawList* DrawList, Ellatix.Numerics.float2 pos, uint col, byte* text_begin, byte* text_end);

  /// <summary>
  /// The input time is passed by address, so the stub copies nothing. The shifted time comes back
  /// as a new ImPlotTime by value, which leaves the caller's original untouched unless it assigns
  /// the result back.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AddTime_internal")]
  public static partial ImPlotTime AddTime_internal(ImPlotTime* t, ImPlotTimeUnit unit, int count);

  /// <summary>
  /// axes and count together describe a contiguous run of ImPlotAxis structs. count must not exceed
  /// the number of elements really present at that address. For example, passing a fixed buffer of
  /// three axes with count 3 covers exactly those three.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AllAxesInputLocked_internal")]
  public static partial Bool8 AllAxesInputLocked_internal(ImPlotAxis* axes, int count);

  /// <summary>
  /// Takes the same pointer-and-count pair as the other multi-axis queries. The Bool8 result
  /// crosses unchanged because no MarshalAs is applied.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AnyAxesHeld_internal")]
  public static partial Bool8 AnyAxesHeld_internal(ImPlotAxis* axes, int count);

  /// <summary>
  /// Takes the same contiguous axes and count contract as the neighbouring queries.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AnyAxesHovered_internal")]
  public static partial Bool8 AnyAxesHovered_internal(ImPlotAxis* axes, int count);

  /// <summary>
  /// Takes the same contiguous axes and count contract, returning a Bool8 rather than a managed
  /// bool.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "AnyAxesInputLocked_internal")]
  public static partial Bool8 AnyAxesInputLocked_internal(ImPlotAxis* axes, int count);

  /// <summary>
  /// label_id is a raw byte pointer, so any encoding and terminator the native side expects must
  /// already be in the buffer. recolor_from is passed as the ImPlotCol enum's underlying value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "BeginItem_internal")]
  public static partial Bool8 BeginItem_internal(byte* label_id, ImPlotItemFlags flags, ImPlotCol recolor_from);

  /// <summary>
  /// With no parameters and no result, any effect this call has is on state held inside the native
  /// library.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "BustItemCache_internal")]
  public static partial void BustItemCache_internal();

  /// <summary>
  /// Like the item variant, this acts only on native-side state, since nothing is passed or
  /// returned.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "BustPlotCache_internal")]
  public static partial void BustPlotCache_internal();

  /// <summary>
  /// Takes a colour packed into a 32-bit uint and returns another packed uint. No float4 conversion
  /// happens on either side of the call.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalcHoverColor_internal")]
  public static partial uint CalcHoverColor_internal(uint col);

  /// <summary>
  /// pad and spacing are passed by address while vertical is passed by value. The caller needs
  /// addressable float2 values, for example locals passed with the address-of operator, that live
  /// for the duration of the call.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalcLegendSize_internal")]
  public static partial Ellatix.Numerics.float2 CalcLegendSize_internal(ImPlotItemGroup* items, Ellatix.Numerics.float2* pad, Ellatix.Numerics.float2* spacing, Bool8 vertical);

  /// <summary>
  /// C exports cannot share a name, so overloads carry numeric suffixes in EntryPoint. This one
  /// reads the background as a float4 at the given address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalcTextColor_internal_0")]
  public static partial uint CalcTextColor_internal_0(Ellatix.Numerics.float4* bg);

  /// <summary>
  /// This overload takes the background already packed as a 32-bit uint, and so avoids passing a
  /// pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalcTextColor_internal_1")]
  public static partial uint CalcTextColor_internal_1(uint bg);

  /// <summary>
  /// Only a start pointer is passed, with no end or length. The native side must find the end of
  /// the text on its own, so the buffer needs whatever terminator it relies on.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalcTextSizeVertical_internal")]
  public static partial Ellatix.Numerics.float2 CalcTextSizeVertical_internal(byte* text);

  /// <summary>
  /// One of ten typed variants with an identical shape: a values pointer plus a count, a bin
  /// method, a range by address, and two output pointers. For example, with int bins; double width;
  /// pass &amp;bins and &amp;width, and read both after the call returns.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_float")]
  public static partial void CalculateBins_internal_float(float* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// This is the double element type of the same binning contract. Both output pointers must
  /// address writable storage.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_double")]
  public static partial void CalculateBins_internal_double(double* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The sbyte element variant. values must hold at least count elements.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_sbyte")]
  public static partial void CalculateBins_internal_sbyte(sbyte* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The byte element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_byte")]
  public static partial void CalculateBins_internal_byte(byte* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The short element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_short")]
  public static partial void CalculateBins_internal_short(short* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The ushort element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_ushort")]
  public static partial void CalculateBins_internal_ushort(ushort* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The int element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_int")]
  public static partial void CalculateBins_internal_int(int* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The uint element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_uint")]
  public static partial void CalculateBins_internal_uint(uint* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The long element variant of the binning entry point.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_long")]
  public static partial void CalculateBins_internal_long(long* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// The ulong element variant of the binning entry point, with the same output-pointer rules as
  /// its siblings.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CalculateBins_internal_ulong")]
  public static partial void CalculateBins_internal_ulong(ulong* values, int count, ImPlotBin meth, ImPlotRange* range, int* bins_out, double* width_out);

  /// <summary>
  /// Shares one shape with FloorTime_internal and RoundTime_internal: a time by address and a unit,
  /// returning a new ImPlotTime by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CeilTime_internal")]
  public static partial ImPlotTime CeilTime_internal(ImPlotTime* t, ImPlotTimeUnit unit);

  /// <summary>
  /// pos is passed by value while size and the Min/Max corners are passed by address. The adjusted
  /// position comes back as the return value, not through pos.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ClampLabelPos_internal")]
  public static partial Ellatix.Numerics.float2 ClampLabelPos_internal(Ellatix.Numerics.float2 pos, Ellatix.Numerics.float2* size, Ellatix.Numerics.float2* Min, Ellatix.Numerics.float2* Max);

  /// <summary>
  /// legend_rect is passed by address, so any change the native code makes lands directly in the
  /// caller's floatRect. The Bool8 result is reported separately.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ClampLegendRect_internal")]
  public static partial Bool8 ClampLegendRect_internal(Ellatix.Numerics.floatRect* legend_rect, Ellatix.Numerics.floatRect* outer_rect, Ellatix.Numerics.float2* pad);

  /// <summary>
  /// Both inputs are read through pointers, and the combined time is returned by value as a fresh
  /// struct.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "CombineDateTime_internal")]
  public static partial ImPlotTime CombineDateTime_internal(ImPlotTime* date_part, ImPlotTime* time_part);

  /// <summary>
  /// Takes no arguments, so it works only on whatever item state the native side holds at the time
  /// of the call.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "EndItem_internal")]
  public static partial void EndItem_internal();

  /// <summary>
  /// FitPointX_internal and FitPointY_internal take a single coordinate each. FitPoint_internal
  /// takes both at once through a double2 pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FitPointX_internal")]
  public static partial void FitPointX_internal(double x);

  [LibraryImport("implot", EntryPoint = "FitPointY_internal")]
  public static partial void FitPointY_internal(double y);

  /// <summary>
  /// The point is passed by address rather than by value, so the caller must supply a double2 whose
  /// location stays fixed during the call.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FitPoint_internal")]
  public static partial void FitPoint_internal(Ellatix.Numerics.double2* p);

  /// <summary>
  /// Has no parameters. The Bool8 answer comes entirely from native state.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FitThisFrame_internal")]
  public static partial Bool8 FitThisFrame_internal();

  /// <summary>
  /// Takes the same input-by-address and result-by-value pattern as CeilTime_internal.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FloorTime_internal")]
  public static partial ImPlotTime FloorTime_internal(ImPlotTime* t, ImPlotTimeUnit unit);

  /// <summary>
  /// buffer and size describe caller-owned output space, and size must not exceed the real
  /// capacity. For example, stackalloc byte[32] goes with size 32. Turning the bytes into a managed
  /// string afterwards is the caller's job.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FormatDateTime_internal")]
  public static partial int FormatDateTime_internal(ImPlotTime* t, byte* buffer, int size, ImPlotDateTimeSpec fmt);

  /// <summary>
  /// Uses the same buffer-and-size contract as the date-time formatter, plus an ISO 8601 flag
  /// passed as Bool8.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FormatDate_internal")]
  public static partial int FormatDate_internal(ImPlotTime* t, byte* buffer, int size, ImPlotDateFmt fmt, Bool8 use_iso_8601);

  /// <summary>
  /// The three Formatter entry points share one parameter list: a value, an output byte buffer with
  /// its size, and an untyped data pointer. All three return an int.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Formatter_Default_internal")]
  public static partial int Formatter_Default_internal(double value, byte* buff, int size, void* data);

  /// <summary>
  /// The trailing void* is opaque to this binding, and the stub forwards it unchanged.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Formatter_Logit_internal")]
  public static partial int Formatter_Logit_internal(double value, byte* buff, int size, void* p3);

  /// <summary>
  /// Takes the same buffer, size and opaque-pointer layout as the default formatter.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Formatter_Time_internal")]
  public static partial int Formatter_Time_internal(double p0, byte* buff, int size, void* data);

  /// <summary>
  /// Uses the same buffer-and-size contract as the other formatting calls, with a 24-hour clock
  /// flag passed as Bool8.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "FormatTime_internal")]
  public static partial int FormatTime_internal(ImPlotTime* t, byte* buffer, int size, ImPlotTimeFmt fmt, Bool8 use_24_hr_clk);

  /// <summary>
  /// The colour returns by value as a float4, so the struct must match the native four-float
  /// layout.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetAutoColor_internal")]
  public static partial Ellatix.Numerics.float4 GetAutoColor_internal(ImPlotCol idx);

  /// <summary>
  /// The colormap is passed as its enum's underlying value, and the colour returns packed in a
  /// uint.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetColormapColorU32_internal")]
  public static partial uint GetColormapColorU32_internal(int idx, ImPlotColormap cmap);

  /// <summary>
  /// The result is a raw unmanaged address. Dereferencing it reads native memory directly through
  /// the ImPlotItem layout declared on the managed side.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetCurrentItem_internal")]
  public static partial ImPlotItem* GetCurrentItem_internal();

  /// <summary>
  /// This returns a native ImPlotPlot address, which carries the same layout requirement as the
  /// item pointer above.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetCurrentPlot_internal")]
  public static partial ImPlotPlot* GetCurrentPlot_internal();

  /// <summary>
  /// A pure integer call: year and month go in and a day count comes out. No pointers are involved.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetDaysInMonth_internal")]
  public static partial int GetDaysInMonth_internal(int year, int month);

  /// <summary>
  /// The time conversion calls take a caller-provided Tm pointer as the output struct and return
  /// a pointer, so that struct's layout must match the C struct tm the native side writes.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetGmtTime_internal")]
  public static partial Tm* GetGmtTime_internal(ImPlotTime* t, Tm* ptm);

  /// <summary>
  /// Returns a pointer into native item data rather than a copy. Writes through it change the
  /// native state directly.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetItemData_internal")]
  public static partial ImPlotNextItemData* GetItemData_internal();

  /// <summary>
  /// The label is a raw byte pointer, and the returned ImPlotItem* is an address into native
  /// memory.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetItem_internal")]
  public static partial ImPlotItem* GetItem_internal(byte* label_id);

  /// <summary>
  /// outer_rect, inner_size and pad are all passed by address, while location is passed as an enum
  /// value. The computed position returns by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetLocationPos_internal")]
  public static partial Ellatix.Numerics.float2 GetLocationPos_internal(Ellatix.Numerics.floatRect* outer_rect, Ellatix.Numerics.float2* inner_size, ImPlotLocation location, Ellatix.Numerics.float2* pad);

  /// <summary>
  /// Takes the same caller-owned Tm output buffer as the GMT conversion. A stack local passed with
  /// &amp; works here.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetLocTime_internal")]
  public static partial Tm* GetLocTime_internal(ImPlotTime* t, Tm* ptm);

  /// <summary>
  /// Reads a single integer field derived from the time at the given address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetMonth_internal")]
  public static partial int GetMonth_internal(ImPlotTime* t);

  /// <summary>
  /// Looks up a plot by a raw byte title and returns a native address that the managed side does
  /// not copy.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetPlot_internal")]
  public static partial ImPlotPlot* GetPlot_internal(byte* title);

  /// <summary>
  /// This packed-uint form and the float4 form below take the same ImPlotCol index. They differ
  /// only in how the colour is encoded on return.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetStyleColorU32_internal")]
  public static partial uint GetStyleColorU32_internal(ImPlotCol idx);

  /// <summary>
  /// Returns the colour as a by-value float4 instead of a packed uint.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetStyleColorVec4_internal")]
  public static partial Ellatix.Numerics.float4 GetStyleColorVec4_internal(ImPlotCol idx);

  /// <summary>
  /// Takes the same Tm output-pointer pattern as the local and GMT conversions.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetTime_internal")]
  public static partial Tm* GetTime_internal(ImPlotTime* t, Tm* ptm);

  /// <summary>
  /// Reads a single integer value derived from the time at the given address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "GetYear_internal")]
  public static partial int GetYear_internal(ImPlotTime* t);

  /// <summary>
  /// The four alignment-data calls all take the target struct by address, so they operate on
  /// caller-supplied memory in place.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAlignmentData_Begin_internal")]
  public static partial void ImPlotAlignmentData_Begin_internal(ImPlotAlignmentData* target);

  /// <summary>
  /// All four float arguments are passed by address, so any value the native code writes back
  /// appears in the caller's variables.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAlignmentData_Update_internal")]
  public static partial void ImPlotAlignmentData_Update_internal(ImPlotAlignmentData* target, float* pad_a, float* pad_b, float* delta_a, float* delta_b);

  /// <summary>
  /// Acts on the same target alignment data in place.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAlignmentData_End_internal")]
  public static partial void ImPlotAlignmentData_End_internal(ImPlotAlignmentData* target);

  /// <summary>
  /// Acts on the target alignment data in place. Nothing is returned.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAlignmentData_Reset_internal")]
  public static partial void ImPlotAlignmentData_Reset_internal(ImPlotAlignmentData* target);

  /// <summary>
  /// This differs from the plain Append entry only by the trailing args pointer. Both take pos and
  /// off by address, colours packed as uints, a clamp flag, and the format as raw bytes.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAnnotationCollection_AppendV_internal")]
  public static partial void ImPlotAnnotationCollection_AppendV_internal(ImPlotAnnotationCollection* target, Ellatix.Numerics.float2* pos, Ellatix.Numerics.float2* off, uint bg, uint fg, Bool8 clamp, byte* fmt, byte* args);

  /// <summary>
  /// Takes the same position, offset, colour and clamp arguments as the V variant, but with no
  /// argument pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAnnotationCollection_Append_internal")]
  public static partial void ImPlotAnnotationCollection_Append_internal(ImPlotAnnotationCollection* target, Ellatix.Numerics.float2* pos, Ellatix.Numerics.float2* off, uint bg, uint fg, Bool8 clamp, byte* fmt);

  /// <summary>
  /// Returns the text at index idx as a raw byte pointer. Reading it requires the native memory
  /// behind it to still be valid.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAnnotationCollection_GetText_internal")]
  public static partial byte* ImPlotAnnotationCollection_GetText_internal(ImPlotAnnotationCollection* target, int idx);

  /// <summary>
  /// Resets the annotation collection at the given address in place.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAnnotationCollection_Reset_internal")]
  public static partial void ImPlotAnnotationCollection_Reset_internal(ImPlotAnnotationCollection* target);

  /// <summary>
  /// Every ImPlotAxis entry point below takes the axis struct by address as target.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_Reset_internal")]
  public static partial void ImPlotAxis_Reset_internal(ImPlotAxis* target);

  /// <summary>
  /// Passes the new bound as a double and force as a Bool8. The Bool8 result reports the native
  /// outcome.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_SetMin_internal")]
  public static partial Bool8 ImPlotAxis_SetMin_internal(ImPlotAxis* target, double _min, Bool8 force);

  /// <summary>
  /// This mirrors SetMin_internal for the upper bound, with the same force flag and Bool8 result.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_SetMax_internal")]
  public static partial Bool8 ImPlotAxis_SetMax_internal(ImPlotAxis* target, double _max, Bool8 force);

  /// <summary>
  /// Overload _0 takes the two bounds as separate doubles. Overload _1 takes them packed in an
  /// ImPlotRange passed by address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_SetRange_internal_0")]
  public static partial void ImPlotAxis_SetRange_internal_0(ImPlotAxis* target, double v1, double v2);

  /// <summary>
  /// The range struct is read through its address, so it must match the native ImPlotRange layout.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_SetRange_internal_1")]
  public static partial void ImPlotAxis_SetRange_internal_1(ImPlotAxis* target, ImPlotRange* range);

  /// <summary>
  /// Passes the aspect as a single double, unit_per_pix.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_SetAspect_internal")]
  public static partial void ImPlotAxis_SetAspect_internal(ImPlotAxis* target, double unit_per_pix);

  /// <summary>
  /// Returns a float computed natively from the target axis.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_PixelSize_internal")]
  public static partial float ImPlotAxis_PixelSize_internal(ImPlotAxis* target);

  /// <summary>
  /// Returns the axis aspect as a double.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_GetAspect_internal")]
  public static partial double ImPlotAxis_GetAspect_internal(ImPlotAxis* target);

  /// <summary>
  /// Acts on the target axis in place and returns nothing.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_Constrain_internal")]
  public static partial void ImPlotAxis_Constrain_internal(ImPlotAxis* target);

  /// <summary>
  /// Updates fields inside the native axis struct at the given address. Nothing is returned to the
  /// caller.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_UpdateTransformCache_internal")]
  public static partial void ImPlotAxis_UpdateTransformCache_internal(ImPlotAxis* target);

  /// <summary>
  /// Maps a double plot value to a float pixel coordinate. PixelsToPlot_internal goes the other
  /// way, from float back to double.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_PlotToPixels_internal")]
  public static partial float ImPlotAxis_PlotToPixels_internal(ImPlotAxis* target, double plt);

  /// <summary>
  /// Takes a float pixel value and returns a double plot value, the reverse direction of
  /// PlotToPixels_internal.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_PixelsToPlot_internal")]
  public static partial double ImPlotAxis_PixelsToPlot_internal(ImPlotAxis* target, float pix);

  /// <summary>
  /// Passes a single value to extend the fit of the target axis.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_ExtendFit_internal")]
  public static partial void ImPlotAxis_ExtendFit_internal(ImPlotAxis* target, double v);

  /// <summary>
  /// Takes two axes by address plus one value for each. v goes with target and v_alt with alt.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_ExtendFitWith_internal")]
  public static partial void ImPlotAxis_ExtendFitWith_internal(ImPlotAxis* target, ImPlotAxis* alt, double v, double v_alt);

  /// <summary>
  /// The padding is passed by value as a float.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_ApplyFit_internal")]
  public static partial void ImPlotAxis_ApplyFit_internal(ImPlotAxis* target, float padding);

  /// <summary>
  /// This and the following Has/Is/Can queries each take only the axis address and return a Bool8.
  /// None of them takes other input.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_HasLabel_internal")]
  public static partial Bool8 ImPlotAxis_HasLabel_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_HasGridLines_internal")]
  public static partial Bool8 ImPlotAxis_HasGridLines_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_HasTickLabels_internal")]
  public static partial Bool8 ImPlotAxis_HasTickLabels_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_HasTickMarks_internal")]
  public static partial Bool8 ImPlotAxis_HasTickMarks_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_WillRender_internal")]
  public static partial Bool8 ImPlotAxis_WillRender_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsOpposite_internal")]
  public static partial Bool8 ImPlotAxis_IsOpposite_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsInverted_internal")]
  public static partial Bool8 ImPlotAxis_IsInverted_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsForeground_internal")]
  public static partial Bool8 ImPlotAxis_IsForeground_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsAutoFitting_internal")]
  public static partial Bool8 ImPlotAxis_IsAutoFitting_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_CanInitFit_internal")]
  public static partial Bool8 ImPlotAxis_CanInitFit_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsRangeLocked_internal")]
  public static partial Bool8 ImPlotAxis_IsRangeLocked_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsLockedMin_internal")]
  public static partial Bool8 ImPlotAxis_IsLockedMin_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsLockedMax_internal")]
  public static partial Bool8 ImPlotAxis_IsLockedMax_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsLocked_internal")]
  public static partial Bool8 ImPlotAxis_IsLocked_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsInputLockedMin_internal")]
  public static partial Bool8 ImPlotAxis_IsInputLockedMin_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsInputLockedMax_internal")]
  public static partial Bool8 ImPlotAxis_IsInputLockedMax_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsInputLocked_internal")]
  public static partial Bool8 ImPlotAxis_IsInputLocked_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_HasMenus_internal")]
  public static partial Bool8 ImPlotAxis_HasMenus_internal(ImPlotAxis* target);

  /// <summary>
  /// Unlike the other lock queries, this one takes an extra Bool8 selecting the direction,
  /// increasing or not.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_IsPanLocked_internal")]
  public static partial Bool8 ImPlotAxis_IsPanLocked_internal(ImPlotAxis* target, Bool8 increasing);

  /// <summary>
  /// PushLinks_internal and PullLinks_internal take only the axis address and return nothing. Their
  /// effect stays on the native side.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotAxis_PushLinks_internal")]
  public static partial void ImPlotAxis_PushLinks_internal(ImPlotAxis* target);

  [LibraryImport("implot", EntryPoint = "ImPlotAxis_PullLinks_internal")]
  public static partial void ImPlotAxis_PullLinks_internal(ImPlotAxis* target);

  /// <summary>
  /// name is a raw byte pointer, and keys and count describe a contiguous run of packed uint
  /// colours. The int result is returned by the native side.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_Append_internal")]
  public static partial int ImPlotColormapData_Append_internal(ImPlotColormapData* target, byte* name, uint* keys, int count, Bool8 qual);

  /// <summary>
  /// Acts on the colormap data in place for the given colormap index.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_AppendTable_internal")]
  public static partial void ImPlotColormapData_AppendTable_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_RebuildTables_internal")]
  public static partial void ImPlotColormapData_RebuildTables_internal(ImPlotColormapData* target);

  /// <summary>
  /// Every colormap-data query takes the container by address plus an ImPlotColormap index.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_IsQual_internal")]
  public static partial Bool8 ImPlotColormapData_IsQual_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  /// <summary>
  /// Returns the colormap's name as a raw byte pointer into native memory.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetName_internal")]
  public static partial byte* ImPlotColormapData_GetName_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetIndex_internal")]
  public static partial ImPlotColormap ImPlotColormapData_GetIndex_internal(ImPlotColormapData* target, byte* name);

  /// <summary>
  /// The returned uint* carries no length. Nothing in this signature limits how far a caller reads
  /// from it.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetKeys_internal")]
  public static partial uint* ImPlotColormapData_GetKeys_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetKeyCount_internal")]
  public static partial int ImPlotColormapData_GetKeyCount_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetKeyColor_internal")]
  public static partial uint ImPlotColormapData_GetKeyColor_internal(ImPlotColormapData* target, ImPlotColormap cmap, int idx);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_SetKeyColor_internal")]
  public static partial void ImPlotColormapData_SetKeyColor_internal(ImPlotColormapData* target, ImPlotColormap cmap, int idx, uint value);

  /// <summary>
  /// Like GetKeys, this returns a bare uint* with no length attached. A separate size query exists
  /// alongside it.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetTable_internal")]
  public static partial uint* ImPlotColormapData_GetTable_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetTableSize_internal")]
  public static partial int ImPlotColormapData_GetTableSize_internal(ImPlotColormapData* target, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_GetTableColor_internal")]
  public static partial uint ImPlotColormapData_GetTableColor_internal(ImPlotColormapData* target, ImPlotColormap cmap, int idx);

  /// <summary>
  /// t is passed as a float together with the colormap index. A packed uint colour comes back.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotColormapData_LerpTable_internal")]
  public static partial uint ImPlotColormapData_LerpTable_internal(ImPlotColormapData* target, ImPlotColormap cmap, float t);

  /// <summary>
  /// The item-group calls take the group by address as target.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItemCount_internal")]
  public static partial int ImPlotItemGroup_GetItemCount_internal(ImPlotItemGroup* target);

  /// <summary>
  /// Returns an ImGuiID computed from a raw byte label.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItemID_internal")]
  public static partial Ellatix.ImGuiApi.ImGuiID ImPlotItemGroup_GetItemID_internal(ImPlotItemGroup* target, byte* label_id);

  /// <summary>
  /// Suffix _0 looks an item up by ImGuiID, and _1 by raw byte label. Both return a native
  /// ImPlotItem address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItem_internal_0")]
  public static partial ImPlotItem* ImPlotItemGroup_GetItem_internal_0(ImPlotItemGroup* target, Ellatix.ImGuiApi.ImGuiID id);

  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItem_internal_1")]
  public static partial ImPlotItem* ImPlotItemGroup_GetItem_internal_1(ImPlotItemGroup* target, byte* label_id);

  /// <summary>
  /// Takes an ImGuiID and returns a native ImPlotItem address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetOrAddItem_internal")]
  public static partial ImPlotItem* ImPlotItemGroup_GetOrAddItem_internal(ImPlotItemGroup* target, Ellatix.ImGuiApi.ImGuiID id);

  /// <summary>
  /// Looks an item up by its integer position. GetItemIndex_internal maps an item pointer back to
  /// an int.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItemByIndex_internal")]
  public static partial ImPlotItem* ImPlotItemGroup_GetItemByIndex_internal(ImPlotItemGroup* target, int i);

  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetItemIndex_internal")]
  public static partial int ImPlotItemGroup_GetItemIndex_internal(ImPlotItemGroup* target, ImPlotItem* item);

  /// <summary>
  /// GetLegendCount_internal, GetLegendItem_internal and GetLegendLabel_internal work by integer
  /// index i over the group's legend.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetLegendCount_internal")]
  public static partial int ImPlotItemGroup_GetLegendCount_internal(ImPlotItemGroup* target);

  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetLegendItem_internal")]
  public static partial ImPlotItem* ImPlotItemGroup_GetLegendItem_internal(ImPlotItemGroup* target, int i);

  /// <summary>
  /// The label returns as a raw byte pointer into native memory. Decoding it is up to the caller.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_GetLegendLabel_internal")]
  public static partial byte* ImPlotItemGroup_GetLegendLabel_internal(ImPlotItemGroup* target, int i);

  [LibraryImport("implot", EntryPoint = "ImPlotItemGroup_Reset_internal")]
  public static partial void ImPlotItemGroup_Reset_internal(ImPlotItemGroup* target);

  /// <summary>
  /// The Reset entries for legend, next-item data and next-plot data each act in place on the
  /// struct at the given address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotLegend_Reset_internal")]
  public static partial void ImPlotLegend_Reset_internal(ImPlotLegend* target);

  [LibraryImport("implot", EntryPoint = "ImPlotNextItemData_Reset_internal")]
  public static partial void ImPlotNextItemData_Reset_internal(ImPlotNextItemData* target);

  [LibraryImport("implot", EntryPoint = "ImPlotNextPlotData_Reset_internal")]
  public static partial void ImPlotNextPlotData_Reset_internal(ImPlotNextPlotData* target);

  /// <summary>
  /// The ImPlotPlot calls take the plot by address as target.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotPlot_IsInputLocked_internal")]
  public static partial Bool8 ImPlotPlot_IsInputLocked_internal(ImPlotPlot* target);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_ClearTextBuffer_internal")]
  public static partial void ImPlotPlot_ClearTextBuffer_internal(ImPlotPlot* target);

  /// <summary>
  /// The title is passed as raw bytes, and GetTitle_internal returns it again as a raw byte
  /// pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotPlot_SetTitle_internal")]
  public static partial void ImPlotPlot_SetTitle_internal(ImPlotPlot* target, byte* title);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_HasTitle_internal")]
  public static partial Bool8 ImPlotPlot_HasTitle_internal(ImPlotPlot* target);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_GetTitle_internal")]
  public static partial byte* ImPlotPlot_GetTitle_internal(ImPlotPlot* target);

  /// <summary>
  /// Returns the address of the axis at index i inside native plot memory, not a copy.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotPlot_XAxis_internal_0")]
  public static partial ImPlotAxis* ImPlotPlot_XAxis_internal_0(ImPlotPlot* target, int i);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_YAxis_internal_0")]
  public static partial ImPlotAxis* ImPlotPlot_YAxis_internal_0(ImPlotPlot* target, int i);

  /// <summary>
  /// EnabledAxesX_internal and EnabledAxesY_internal each return a plain int count.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotPlot_EnabledAxesX_internal")]
  public static partial int ImPlotPlot_EnabledAxesX_internal(ImPlotPlot* target);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_EnabledAxesY_internal")]
  public static partial int ImPlotPlot_EnabledAxesY_internal(ImPlotPlot* target);

  /// <summary>
  /// Passes both the plot and one of its axes by address, along with a raw byte label.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotPlot_SetAxisLabel_internal")]
  public static partial void ImPlotPlot_SetAxisLabel_internal(ImPlotPlot* target, ImPlotAxis* axis, byte* label);

  [LibraryImport("implot", EntryPoint = "ImPlotPlot_GetAxisLabel_internal")]
  public static partial byte* ImPlotPlot_GetAxisLabel_internal(ImPlotPlot* target, ImPlotAxis* axis);

  /// <summary>
  /// This V variant differs from the plain Append only by the trailing args pointer. The axis is
  /// passed as an ImAxis value and the colours as packed uints.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTagCollection_AppendV_internal")]
  public static partial void ImPlotTagCollection_AppendV_internal(ImPlotTagCollection* target, ImAxis axis, double value, uint bg, uint fg, byte* fmt, byte* args);

  [LibraryImport("implot", EntryPoint = "ImPlotTagCollection_Append_internal")]
  public static partial void ImPlotTagCollection_Append_internal(ImPlotTagCollection* target, ImAxis axis, double value, uint bg, uint fg, byte* fmt);

  /// <summary>
  /// Returns the tag text at index idx as a raw byte pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTagCollection_GetText_internal")]
  public static partial byte* ImPlotTagCollection_GetText_internal(ImPlotTagCollection* target, int idx);

  [LibraryImport("implot", EntryPoint = "ImPlotTagCollection_Reset_internal")]
  public static partial void ImPlotTagCollection_Reset_internal(ImPlotTagCollection* target);

  /// <summary>
  /// Overload _0 supplies the tick label as raw bytes. Overload _1 replaces it with a formatter
  /// function pointer and an opaque data pointer. Overload _2 passes a whole ImPlotTick by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_AddTick_internal_0")]
  public static partial ImPlotTick* ImPlotTicker_AddTick_internal_0(ImPlotTicker* target, double value, Bool8 major, int level, Bool8 show_label, byte* label);

  /// <summary>
  /// formatter is an nint, so it must be an unmanaged function pointer. If it comes from a
  /// delegate, that delegate must stay alive for as long as native code may call it.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_AddTick_internal_1")]
  public static partial ImPlotTick* ImPlotTicker_AddTick_internal_1(ImPlotTicker* target, double value, Bool8 major, int level, Bool8 show_label, nint formatter, void* data);

  /// <summary>
  /// The tick struct is copied into the call by value, and the returned pointer refers to native
  /// storage.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_AddTick_internal_2")]
  public static partial ImPlotTick* ImPlotTicker_AddTick_internal_2(ImPlotTicker* target, ImPlotTick tick);

  /// <summary>
  /// Overload _0 looks the text up by index, and _1 by a tick pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_GetText_internal_0")]
  public static partial byte* ImPlotTicker_GetText_internal_0(ImPlotTicker* target, int idx);

  [LibraryImport("implot", EntryPoint = "ImPlotTicker_GetText_internal_1")]
  public static partial byte* ImPlotTicker_GetText_internal_1(ImPlotTicker* target, ImPlotTick* tick);

  /// <summary>
  /// The size is passed by address rather than by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_OverrideSizeLate_internal")]
  public static partial void ImPlotTicker_OverrideSizeLate_internal(ImPlotTicker* target, Ellatix.Numerics.float2* size);

  [LibraryImport("implot", EntryPoint = "ImPlotTicker_Reset_internal")]
  public static partial void ImPlotTicker_Reset_internal(ImPlotTicker* target);

  /// <summary>
  /// Returns the tick count as a plain int.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTicker_TickCount_internal")]
  public static partial int ImPlotTicker_TickCount_internal(ImPlotTicker* target);

  /// <summary>
  /// Acts in place on the ImPlotTime at the given address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ImPlotTime_RollOver_internal")]
  public static partial void ImPlotTime_RollOver_internal(ImPlotTime* target);

  [LibraryImport("implot", EntryPoint = "ImPlotTime_ToDouble_internal")]
  public static partial double ImPlotTime_ToDouble_internal(ImPlotTime* target);

  [LibraryImport("implot", EntryPoint = "ImPlotTime_FromDouble_internal")]
  public static partial ImPlotTime ImPlotTime_FromDouble_internal(ImPlotTime* target, double t);

  /// <summary>
  /// Takes the context by address and returns nothing, so any setup it performs is visible only
  /// through that context.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Initialize_internal")]
  public static partial void Initialize_internal(ImPlotContext* ctx);

  /// <summary>
  /// All four endpoints are passed by address, and the intersection point returns by value as a
  /// float2.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Intersection_internal")]
  public static partial Ellatix.Numerics.float2 Intersection_internal(Ellatix.Numerics.float2* a1, Ellatix.Numerics.float2* a2, Ellatix.Numerics.float2* b1, Ellatix.Numerics.float2* b2);

  /// <summary>
  /// Overload _0 tests a float4 colour passed by address, and _1 tests a style index.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "IsColorAuto_internal_0")]
  public static partial Bool8 IsColorAuto_internal_0(Ellatix.Numerics.float4* col);

  [LibraryImport("implot", EntryPoint = "IsColorAuto_internal_1")]
  public static partial Bool8 IsColorAuto_internal_1(ImPlotCol idx);

  [LibraryImport("implot", EntryPoint = "IsLeapYear_internal")]
  public static partial Bool8 IsLeapYear_internal(int year);

  /// <summary>
  /// Writes into the caller's buffer, bounded by size, using a flag passed as Bool8.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "LabelAxisValue_internal")]
  public static partial void LabelAxisValue_internal(ImPlotAxis* axis, double value, byte* buff, int size, Bool8 round);

  /// <summary>
  /// The four Locator entry points share one shape: a ticker and a range by address, a pixel
  /// length, a vertical flag, and a formatter passed as an nint function pointer with an opaque
  /// data pointer.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Locator_Default_internal")]
  public static partial void Locator_Default_internal(ImPlotTicker* ticker, ImPlotRange* range, float pixels, Bool8 vertical, nint formatter, void* formatter_data);

  /// <summary>
  /// Takes the same ticker, range, pixel, flag and formatter contract as the default locator.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Locator_Time_internal")]
  public static partial void Locator_Time_internal(ImPlotTicker* ticker, ImPlotRange* range, float pixels, Bool8 vertical, nint formatter, void* formatter_data);

  /// <summary>
  /// Takes the same locator shape as its siblings.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Locator_Log10_internal")]
  public static partial void Locator_Log10_internal(ImPlotTicker* ticker, ImPlotRange* range, float pixels, Bool8 vertical, nint formatter, void* formatter_data);

  /// <summary>
  /// Takes the same locator shape as its siblings.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "Locator_SymLog_internal")]
  public static partial void Locator_SymLog_internal(ImPlotTicker* ticker, ImPlotRange* range, float pixels, Bool8 vertical, nint formatter, void* formatter_data);

  /// <summary>
  /// Builds a time from seven separate integers, the last one named us, and returns it by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "MakeTime_internal")]
  public static partial ImPlotTime MakeTime_internal(int year, int month, int day, int hour, int min, int sec, int us);

  /// <summary>
  /// MkGmtTime_internal, MkLocTime_internal and MkTime_internal read a caller-filled Tm through a
  /// pointer. That Tm therefore uses the same layout as the one the conversion calls write.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "MkGmtTime_internal")]
  public static partial ImPlotTime MkGmtTime_internal(Tm* ptm);

  [LibraryImport("implot", EntryPoint = "MkLocTime_internal")]
  public static partial ImPlotTime MkLocTime_internal(Tm* ptm);

  [LibraryImport("implot", EntryPoint = "MkTime_internal")]
  public static partial ImPlotTime MkTime_internal(Tm* ptm);

  /// <summary>
  /// Has no parameters, so the returned colour depends only on native state.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "NextColormapColorU32_internal")]
  public static partial uint NextColormapColorU32_internal();

  /// <summary>
  /// A pure numeric call: a double and a Bool8 go in, and a double comes out.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "NiceNum_internal")]
  public static partial double NiceNum_internal(double x, Bool8 round);

  [LibraryImport("implot", EntryPoint = "Now_internal")]
  public static partial ImPlotTime Now_internal();

  /// <summary>
  /// OrderOfMagnitude_internal, OrderToPrecision_internal and Precision_internal are pure numeric
  /// calls that return ints.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "OrderOfMagnitude_internal")]
  public static partial int OrderOfMagnitude_internal(double val);

  [LibraryImport("implot", EntryPoint = "OrderToPrecision_internal")]
  public static partial int OrderToPrecision_internal(int order);

  [LibraryImport("implot", EntryPoint = "Precision_internal")]
  public static partial int Precision_internal(double val);

  /// <summary>
  /// Both ranges are passed by address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "RangesOverlap_internal")]
  public static partial Bool8 RangesOverlap_internal(ImPlotRange* r1, ImPlotRange* r2);

  /// <summary>
  /// just_created is an output pointer. Declare a Bool8 local and pass its address, then read the
  /// local after the call returns.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "RegisterOrGetItem_internal")]
  public static partial ImPlotItem* RegisterOrGetItem_internal(byte* label_id, ImPlotItemFlags flags, Bool8* just_created);

  /// <summary>
  /// colors and size describe a contiguous run of packed uint colours. bounds is passed by address,
  /// and the three Bool8 flags are passed by value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "RenderColorBar_internal")]
  public static partial void RenderColorBar_internal(uint* colors, int size, Ellatix.ImGuiApi.ImDrawList* DrawList, Ellatix.Numerics.floatRect* bounds, Bool8 vert, Bool8 reversed, Bool8 continuous);

  /// <summary>
  /// The three ResetCtx entries each take the context by address and act on it in place.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ResetCtxForNextAlignedPlots_internal")]
  public static partial void ResetCtxForNextAlignedPlots_internal(ImPlotContext* ctx);

  [LibraryImport("implot", EntryPoint = "ResetCtxForNextPlot_internal")]
  public static partial void ResetCtxForNextPlot_internal(ImPlotContext* ctx);

  [LibraryImport("implot", EntryPoint = "ResetCtxForNextSubplot_internal")]
  public static partial void ResetCtxForNextSubplot_internal(ImPlotContext* ctx);

  [LibraryImport("implot", EntryPoint = "RoundTime_internal")]
  public static partial ImPlotTime RoundTime_internal(ImPlotTime* t, ImPlotTimeUnit unit);

  /// <summary>
  /// Passes the precision as an int together with the double value.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "RoundTo_internal")]
  public static partial double RoundTo_internal(double val, int prec);

  /// <summary>
  /// t is a float sample position, and cmap selects the colormap. The result is a packed uint
  /// colour.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "SampleColormapU32_internal")]
  public static partial uint SampleColormapU32_internal(float t, ImPlotColormap cmap);

  [LibraryImport("implot", EntryPoint = "SetupLock_internal")]
  public static partial void SetupLock_internal();

  /// <summary>
  /// The title is raw bytes, and size is passed by value as a float2.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ShowAltLegend_internal")]
  public static partial void ShowAltLegend_internal(byte* title_id, Bool8 vertical, Ellatix.Numerics.float2 size, Bool8 interactable);

  /// <summary>
  /// Takes two axes by address and a flag passed as Bool8.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ShowAxisContextMenu_internal")]
  public static partial void ShowAxisContextMenu_internal(ImPlotAxis* axis, ImPlotAxis* equal_axis, Bool8 time_allowed);

  /// <summary>
  /// level is an int pointer the caller owns, so any change native code makes to it stays in the
  /// caller's variable for the next call. The three times are passed by address.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ShowDatePicker_internal")]
  public static partial Bool8 ShowDatePicker_internal(byte* id, int* level, ImPlotTime* t, ImPlotTime* t1, ImPlotTime* t2);

  [LibraryImport("implot", EntryPoint = "ShowLegendContextMenu_internal")]
  public static partial Bool8 ShowLegendContextMenu_internal(ImPlotLegend* legend, Bool8 visible);

  /// <summary>
  /// Takes the item group, bounds, pad and spacing by address, plus a draw list pointer from the
  /// ImGui bindings.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ShowLegendEntries_internal")]
  public static partial Bool8 ShowLegendEntries_internal(ImPlotItemGroup* items, Ellatix.Numerics.floatRect* legend_bb, Bool8 interactable, Ellatix.Numerics.float2* pad, Ellatix.Numerics.float2* spacing, Bool8 vertical, Ellatix.ImGuiApi.ImDrawList* DrawList);

  [LibraryImport("implot", EntryPoint = "ShowPlotContextMenu_internal")]
  public static partial void ShowPlotContextMenu_internal(ImPlotPlot* plot);

  [LibraryImport("implot", EntryPoint = "ShowSubplotsContextMenu_internal")]
  public static partial void ShowSubplotsContextMenu_internal(ImPlotSubplot* subplot);

  /// <summary>
  /// The time is passed by address, so native edits land in the caller's ImPlotTime.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "ShowTimePicker_internal")]
  public static partial Bool8 ShowTimePicker_internal(byte* id, ImPlotTime* t);

  [LibraryImport("implot", EntryPoint = "SubplotNextCell_internal")]
  public static partial void SubplotNextCell_internal();

  [LibraryImport("implot", EntryPoint = "Today_internal")]
  public static partial ImPlotTime Today_internal();

  /// <summary>
  /// Each forward transform has a matching inverse below with the same shape: a double value and an
  /// opaque void* that the stub forwards unchanged.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "TransformForward_Log10_internal")]
  public static partial double TransformForward_Log10_internal(double v, void* p1);

  [LibraryImport("implot", EntryPoint = "TransformForward_SymLog_internal")]
  public static partial double TransformForward_SymLog_internal(double v, void* p1);

  [LibraryImport("implot", EntryPoint = "TransformForward_Logit_internal")]
  public static partial double TransformForward_Logit_internal(double v, void* p1);

  /// <summary>
  /// This inverse takes the same double-and-opaque-pointer shape as its forward partner.
  /// </summary>
  [LibraryImport("implot", EntryPoint = "TransformInverse_Log10_internal")]
  public static partial double TransformInverse_Log10_internal(double v, void* p1);

  [LibraryImport("implot", EntryPoint = "TransformInverse_SymLog_internal")]
  public static partial double TransformInverse_SymLog_internal(double v, void* p1);

  [LibraryImport("implot", EntryPoint = "TransformInverse_Logit_internal")]
  public static partial double TransformInverse_Logit_internal(double v, void* p1);
}
