/*
 * Exposes native ImPlot internal routines as C# extension methods on pointer wrapper types such as
 * ImPlotColormapDataPtr and ImPlotTickerPtr. Each method casts its wrapper explicitly to the raw
 * struct pointer and forwards the other arguments to a matching PInvoke entry point. No state is
 * kept on the managed side, so the required call order is whatever the native objects expect.
 * ImString arguments are pinned with fixed so native code reads their bytes in place, and bool
 * values cross the boundary as Bool8 in both directions. Returned native pointers are wrapped back
 * into Ptr or the typed pointer wrappers rather than copied.
 */
namespace Ellatix.ImPlotApi.Internal;

using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

/// <summary>
/// Colormap storage operations; each method takes the colormap-data wrapper as its receiver and,
/// where one is needed, the colormap id as ImPlotColormap.
/// </summary>
public static unsafe class ImPlotColormapDataExtensions
{
	/// <summary>
	/// The name bytes are pinned only inside the fixed block, so the pointer handed to native code
	/// is valid just for this call. The keys wrapper is cast to uint* and forwarded with count as
	/// given, and qual is narrowed to Bool8 before the call.
	/// </summary>
	public static int Append(this ImPlotColormapDataPtr target, ImString name, Ptr<uint> keys, int count, bool qual) { fixed(byte* pName = &name.GetPinnableReference()) { return PInvoke.ImPlotColormapData_Append_internal((ImPlotColormapData*)target, pName, (uint*)keys, count, (Bool8)qual); } }
	public static void AppendTable(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => PInvoke.ImPlotColormapData_AppendTable_internal((ImPlotColormapData*)target, cmap);
	public static void RebuildTables(this ImPlotColormapDataPtr target) => PInvoke.ImPlotColormapData_RebuildTables_internal((ImPlotColormapData*)target);
	/// <summary>
	/// The Bool8 result is turned back into a managed bool by an explicit cast, the same pattern
	/// the other bool-returning wrappers here use.
	/// </summary>
	public static bool IsQual(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => (bool)PInvoke.ImPlotColormapData_IsQual_internal((ImPlotColormapData*)target, cmap);
	/// <summary>
	/// Wraps the native pointer as Ptr&lt;byte&gt; without copying the characters, so the caller
	/// reads memory owned on the native side.
	/// </summary>
	public static Ptr<byte> GetName(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => (Ptr<byte>)PInvoke.ImPlotColormapData_GetName_internal((ImPlotColormapData*)target, cmap);
	/// <summary>
	/// Pins the name the same way Append does and returns the ImPlotColormap value produced
	/// natively.
	/// </summary>
	public static ImPlotColormap GetIndex(this ImPlotColormapDataPtr target, ImString name) { fixed(byte* pName = &name.GetPinnableReference()) { return PInvoke.ImPlotColormapData_GetIndex_internal((ImPlotColormapData*)target, pName); } }
	public static Ptr<uint> GetKeys(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => (Ptr<uint>)PInvoke.ImPlotColormapData_GetKeys_internal((ImPlotColormapData*)target, cmap);
	public static int GetKeyCount(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => PInvoke.ImPlotColormapData_GetKeyCount_internal((ImPlotColormapData*)target, cmap);
	public static uint GetKeyColor(this ImPlotColormapDataPtr target, ImPlotColormap cmap, int idx) => PInvoke.ImPlotColormapData_GetKeyColor_internal((ImPlotColormapData*)target, cmap, idx);
	public static void SetKeyColor(this ImPlotColormapDataPtr target, ImPlotColormap cmap, int idx, uint value) => PInvoke.ImPlotColormapData_SetKeyColor_internal((ImPlotColormapData*)target, cmap, idx, value);
	public static Ptr<uint> GetTable(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => (Ptr<uint>)PInvoke.ImPlotColormapData_GetTable_internal((ImPlotColormapData*)target, cmap);
	public static int GetTableSize(this ImPlotColormapDataPtr target, ImPlotColormap cmap) => PInvoke.ImPlotColormapData_GetTableSize_internal((ImPlotColormapData*)target, cmap);
	public static uint GetTableColor(this ImPlotColormapDataPtr target, ImPlotColormap cmap, int idx) => PInvoke.ImPlotColormapData_GetTableColor_internal((ImPlotColormapData*)target, cmap, idx);
	/// <summary>
	/// The float t is forwarded unchanged; this wrapper applies no clamping or range check to it.
	/// </summary>
	public static uint LerpTable(this ImPlotColormapDataPtr target, ImPlotColormap cmap, float t) => PInvoke.ImPlotColormapData_LerpTable_internal((ImPlotColormapData*)target, cmap, t);
}

/// <summary>
/// Item-group wrappers; integer indices and ImGuiID ids are forwarded unchanged, with no bounds
/// checks on the managed side.
/// </summary>
public static unsafe class ImPlotItemGroupExtensions
{
	public static int GetItemCount(this ImPlotItemGroupPtr target) => PInvoke.ImPlotItemGroup_GetItemCount_internal((ImPlotItemGroup*)target);
	public static ImGuiID GetItemID(this ImPlotItemGroupPtr target, ImString labelId) { fixed(byte* pLabelId = &labelId.GetPinnableReference()) { return PInvoke.ImPlotItemGroup_GetItemID_internal((ImPlotItemGroup*)target, pLabelId); } }
	/// <summary>
	/// The two GetItem overloads map to distinct native entry points, _0 taking an ImGuiID and _1 a
	/// pinned label string; overload resolution picks one by argument type.
	/// </summary>
	public static ImPlotItemPtr GetItem(this ImPlotItemGroupPtr target, ImGuiID id) => (ImPlotItemPtr)PInvoke.ImPlotItemGroup_GetItem_internal_0((ImPlotItemGroup*)target, id);
	public static ImPlotItemPtr GetItem(this ImPlotItemGroupPtr target, ImString labelId) { fixed(byte* pLabelId = &labelId.GetPinnableReference()) { return (ImPlotItemPtr)PInvoke.ImPlotItemGroup_GetItem_internal_1((ImPlotItemGroup*)target, pLabelId); } }
	/// <summary>
	/// Wraps the raw native pointer as ImPlotItemPtr directly; like GetItem, it performs no managed
	/// null check before wrapping.
	/// </summary>
	public static ImPlotItemPtr GetOrAddItem(this ImPlotItemGroupPtr target, ImGuiID id) => (ImPlotItemPtr)PInvoke.ImPlotItemGroup_GetOrAddItem_internal((ImPlotItemGroup*)target, id);
	public static ImPlotItemPtr GetItemByIndex(this ImPlotItemGroupPtr target, int i) => (ImPlotItemPtr)PInvoke.ImPlotItemGroup_GetItemByIndex_internal((ImPlotItemGroup*)target, i);
	/// <summary>
	/// The item wrapper is cast to ImPlotItem*, so native code receives the raw address of that
	/// same item.
	/// </summary>
	public static int GetItemIndex(this ImPlotItemGroupPtr target, ImPlotItemPtr item) => PInvoke.ImPlotItemGroup_GetItemIndex_internal((ImPlotItemGroup*)target, (ImPlotItem*)item);
	public static int GetLegendCount(this ImPlotItemGroupPtr target) => PInvoke.ImPlotItemGroup_GetLegendCount_internal((ImPlotItemGroup*)target);
	public static ImPlotItemPtr GetLegendItem(this ImPlotItemGroupPtr target, int i) => (ImPlotItemPtr)PInvoke.ImPlotItemGroup_GetLegendItem_internal((ImPlotItemGroup*)target, i);
	public static Ptr<byte> GetLegendLabel(this ImPlotItemGroupPtr target, int i) => (Ptr<byte>)PInvoke.ImPlotItemGroup_GetLegendLabel_internal((ImPlotItemGroup*)target, i);
	public static void Reset(this ImPlotItemGroupPtr target) => PInvoke.ImPlotItemGroup_Reset_internal((ImPlotItemGroup*)target);
}

/// <summary>
/// Legend, next-item data and next-plot data each expose only a parameterless Reset, forwarded
/// straight to native code.
/// </summary>
public static unsafe class ImPlotLegendExtensions
{
	public static void Reset(this ImPlotLegendPtr target) => PInvoke.ImPlotLegend_Reset_internal((ImPlotLegend*)target);
}

public static unsafe class ImPlotNextItemDataExtensions
{
	public static void Reset(this ImPlotNextItemDataPtr target) => PInvoke.ImPlotNextItemData_Reset_internal((ImPlotNextItemData*)target);
}

public static unsafe class ImPlotNextPlotDataExtensions
{
	public static void Reset(this ImPlotNextPlotDataPtr target) => PInvoke.ImPlotNextPlotData_Reset_internal((ImPlotNextPlotData*)target);
}

/// <summary>
/// Plot wrappers; XAxis and YAxis take an integer axis index and return a typed ImPlotAxisPtr built
/// from the native pointer.
/// </summary>
public static unsafe class ImPlotPlotExtensions
{
	public static bool IsInputLocked(this ImPlotPlotPtr target) => (bool)PInvoke.ImPlotPlot_IsInputLocked_internal((ImPlotPlot*)target);
	public static void ClearTextBuffer(this ImPlotPlotPtr target) => PInvoke.ImPlotPlot_ClearTextBuffer_internal((ImPlotPlot*)target);
	/// <summary>
	/// Title bytes are pinned only during the native call, and the wrapper keeps no reference to
	/// the title after returning.
	/// </summary>
	public static void SetTitle(this ImPlotPlotPtr target, ImString title) { fixed(byte* pTitle = &title.GetPinnableReference()) { PInvoke.ImPlotPlot_SetTitle_internal((ImPlotPlot*)target, pTitle); } }
	public static bool HasTitle(this ImPlotPlotPtr target) => (bool)PInvoke.ImPlotPlot_HasTitle_internal((ImPlotPlot*)target);
	public static Ptr<byte> GetTitle(this ImPlotPlotPtr target) => (Ptr<byte>)PInvoke.ImPlotPlot_GetTitle_internal((ImPlotPlot*)target);
	public static ImPlotAxisPtr XAxis(this ImPlotPlotPtr target, int i) => (ImPlotAxisPtr)PInvoke.ImPlotPlot_XAxis_internal_0((ImPlotPlot*)target, i);
	public static ImPlotAxisPtr YAxis(this ImPlotPlotPtr target, int i) => (ImPlotAxisPtr)PInvoke.ImPlotPlot_YAxis_internal_0((ImPlotPlot*)target, i);
	public static int EnabledAxesX(this ImPlotPlotPtr target) => PInvoke.ImPlotPlot_EnabledAxesX_internal((ImPlotPlot*)target);
	public static int EnabledAxesY(this ImPlotPlotPtr target) => PInvoke.ImPlotPlot_EnabledAxesY_internal((ImPlotPlot*)target);
	/// <summary>
	/// Here the axis arrives as a wrapper and is cast. GetAxisLabel below instead takes the axis
	/// struct by in reference and pins it.
	/// </summary>
	public static void SetAxisLabel(this ImPlotPlotPtr target, ImPlotAxisPtr axis, ImString label) { fixed(byte* pLabel = &label.GetPinnableReference()) { PInvoke.ImPlotPlot_SetAxisLabel_internal((ImPlotPlot*)target, (ImPlotAxis*)axis, pLabel); } }
	/// <summary>
	/// Pinning the in parameter gives native code the address of the caller's own ImPlotAxis
	/// storage for the duration of the call, not a copy. The returned label pointer is wrapped
	/// without copying.
	/// </summary>
	public static Ptr<byte> GetAxisLabel(this ImPlotPlotPtr target, in ImPlotAxis axis) { fixed(ImPlotAxis* pAxis = &axis) { return (Ptr<byte>)PInvoke.ImPlotPlot_GetAxisLabel_internal((ImPlotPlot*)target, pAxis); } }
}

/// <summary>
/// Tag collection wrappers; the bg and fg colors pass through as raw uint values.
/// </summary>
public static unsafe class ImPlotTagCollectionExtensions
{
	/// <summary>
	/// The args Ptr&lt;byte&gt; is cast to byte* and forwarded as an opaque argument list next to
	/// the pinned format text; this wrapper does not interpret it.
	/// </summary>
	public static void AppendV(this ImPlotTagCollectionPtr target, ImAxis axis, double value, uint bg, uint fg, ImString text, Ptr<byte> args) { fixed(byte* pText = &text.GetPinnableReference()) { PInvoke.ImPlotTagCollection_AppendV_internal((ImPlotTagCollection*)target, axis, value, bg, fg, pText, (byte*)args); } }
	public static void Append(this ImPlotTagCollectionPtr target, ImAxis axis, double value, uint bg, uint fg, ImString text) { fixed(byte* pText = &text.GetPinnableReference()) { PInvoke.ImPlotTagCollection_Append_internal((ImPlotTagCollection*)target, axis, value, bg, fg, pText); } }
	public static Ptr<byte> GetText(this ImPlotTagCollectionPtr target, int idx) => (Ptr<byte>)PInvoke.ImPlotTagCollection_GetText_internal((ImPlotTagCollection*)target, idx);
	public static void Reset(this ImPlotTagCollectionPtr target) => PInvoke.ImPlotTagCollection_Reset_internal((ImPlotTagCollection*)target);
}

/// <summary>
/// Ticker wrappers; the three AddTick overloads map to the _0, _1 and _2 native entry points by
/// argument shape.
/// </summary>
public static unsafe class ImPlotTickerExtensions
{
	public static ImPlotTickPtr AddTick(this ImPlotTickerPtr target, double value, bool major, int level, bool showLabel, ImString label) { fixed(byte* pLabel = &label.GetPinnableReference()) { return (ImPlotTickPtr)PInvoke.ImPlotTicker_AddTick_internal_0((ImPlotTicker*)target, value, (Bool8)major, level, (Bool8)showLabel, pLabel); } }
	/// <summary>
	/// The formatter delegate is converted with Marshal.GetFunctionPointerForDelegate, and that
	/// pointer stays callable only while the delegate object is reachable. A caller whose native
	/// side invokes it later has to hold a reference to the delegate. The data Ptr is passed as
	/// void*.
	/// </summary>
	public static ImPlotTickPtr AddTick(this ImPlotTickerPtr target, double value, bool major, int level, bool showLabel, ImPlotFormatter formatter, Ptr data) => (ImPlotTickPtr)PInvoke.ImPlotTicker_AddTick_internal_1((ImPlotTicker*)target, value, (Bool8)major, level, (Bool8)showLabel, Marshal.GetFunctionPointerForDelegate(formatter), (void*)data);
	/// <summary>
	/// Passes the ImPlotTick struct by value, so native code receives a copy of the caller's tick.
	/// </summary>
	public static ImPlotTickPtr AddTick(this ImPlotTickerPtr target, ImPlotTick tick) => (ImPlotTickPtr)PInvoke.ImPlotTicker_AddTick_internal_2((ImPlotTicker*)target, tick);
	public static Ptr<byte> GetText(this ImPlotTickerPtr target, int idx) => (Ptr<byte>)PInvoke.ImPlotTicker_GetText_internal_0((ImPlotTicker*)target, idx);
	/// <summary>
	/// This GetText overload pins the caller's tick and passes its address, while the index
	/// overload above selects the tick by position.
	/// </summary>
	public static Ptr<byte> GetText(this ImPlotTickerPtr target, in ImPlotTick tick) { fixed(ImPlotTick* pTick = &tick) { return (Ptr<byte>)PInvoke.ImPlotTicker_GetText_internal_1((ImPlotTicker*)target, pTick); } }
	/// <summary>
	/// The size is pinned and passed by address, so native code reads the caller's float2 directly
	/// during the call.
	/// </summary>
	public static void OverrideSizeLate(this ImPlotTickerPtr target, in float2 size) { fixed(float2* pSize = &size) { PInvoke.ImPlotTicker_OverrideSizeLate_internal((ImPlotTicker*)target, pSize); } }
	public static void Reset(this ImPlotTickerPtr target) => PInvoke.ImPlotTicker_Reset_internal((ImPlotTicker*)target);
	public static int TickCount(this ImPlotTickerPtr target) => PInvoke.ImPlotTicker_TickCount_internal((ImPlotTicker*)target);
}

/// <summary>
/// Time wrappers that operate on the ImPlotTime the pointer addresses.
/// </summary>
public static unsafe class ImPlotTimeExtensions
{
	public static void RollOver(this ImPlotTimePtr target) => PInvoke.ImPlotTime_RollOver_internal((ImPlotTime*)target);
	public static double ToDouble(this ImPlotTimePtr target) => PInvoke.ImPlotTime_ToDouble_internal((ImPlotTime*)target);
	/// <summary>
	/// Although it is an extension on a pointer, FromDouble returns an ImPlotTime by value; the
	/// target pointer is still forwarded to native code together with t.
	/// </summary>
	public static ImPlotTime FromDouble(this ImPlotTimePtr target, double t) => PInvoke.ImPlotTime_FromDouble_internal((ImPlotTime*)target, t);
}
