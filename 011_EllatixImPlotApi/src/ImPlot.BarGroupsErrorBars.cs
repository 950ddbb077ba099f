/*
 * Forwards bar, grouped-bar and error-bar plotting calls to native entry points on PInvoke, with
 * one overload per element type. Each overload pins its managed inputs with fixed: the label
 * through ImString.GetPinnableReference, and span data through the span itself. The resulting raw
 * pointers are used for a single native call, so nothing stays pinned once the method returns.
 * Ptr<T> overloads take an explicit count and cast to T*, while ReadOnlySpan overloads take the
 * count from xs.Length or pass none. Stride defaults equal each element's size in bytes, so a
 * default call reads packed arrays from offset zero.
 */
using System;
using System.Runtime.InteropServices;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi
{
    public abstract unsafe partial class ImPlot
    {
        /// <summary>
        /// Span overload for short data. The label and both spans are pinned only for the one
        /// native call, and the default stride of 2 equals sizeof(short), which matches a packed
        /// array.
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<short> xs, ReadOnlySpan<short> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 2)
        {
            // Pinning an empty span yields a null pointer. When xs is empty, the count passed
            // alongside it is zero as well.
            fixed (short* xsPtr = xs)
            fixed (short* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // The element count is taken from xs.Length alone, so ys is expected to be at
                // least as long as xs.
                PInvoke.PlotBars_1_short(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Pointer overload. Only the label is pinned here, so the caller must keep the memory
        /// behind xs and ys valid and in place for the call. Count is passed on as given, with no
        /// check.
        /// </summary>
        public static void PlotBars(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // The explicit casts turn each Ptr<ushort> into the raw ushort pointer the native
                // signature takes.
                PInvoke.PlotBars_1_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, count, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Same pinning pattern as the short span overload. The default stride of 2 matches
        /// sizeof(ushort).
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<ushort> xs, ReadOnlySpan<ushort> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (ushort* xsPtr = xs)
            fixed (ushort* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // The pointer and span overloads for ushort reach the same native entry and differ
                // only in where the count comes from.
                PInvoke.PlotBars_1_ushort(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// The int and uint overloads default the stride to 4, the byte size of a 32-bit element. A
        /// caller who switches element type but keeps an explicit stride from another type changes
        /// which bytes are read.
        /// </summary>
        public static void PlotBars(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_int(labelIdPtr, (int*)xs, (int*)ys, count, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Count is xs.Length, as in the other span overloads, so ys is expected to match xs in
        /// length.
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<int> xs, ReadOnlySpan<int> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (int* xsPtr = xs)
            fixed (int* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // Offset and stride pass through unchanged, with no check against the span length
                // here.
                PInvoke.PlotBars_1_int(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Pointer overload for uint. As with the other Ptr overloads, the caller keeps xs and ys
        /// alive, and count goes through without a check.
        /// </summary>
        public static void PlotBars(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_uint(labelIdPtr, (uint*)xs, (uint*)ys, count, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// The uint span overload mirrors the int one and also defaults the stride to 4.
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<uint> xs, ReadOnlySpan<uint> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (uint* xsPtr = xs)
            fixed (uint* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_uint(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// The 64-bit overloads default the stride to 8. For a packed long array with a count of 3,
        /// the elements sit at byte offsets 0, 8 and 16.
        /// </summary>
        public static void PlotBars(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_long(labelIdPtr, (long*)xs, (long*)ys, count, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Span form for long. The spans stay pinned until the block ends right after the native
        /// call.
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<long> xs, ReadOnlySpan<long> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (long* xsPtr = xs)
            fixed (long* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_long(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// The ulong pointer overload follows the long one, with the same default stride of 8.
        /// </summary>
        public static void PlotBars(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_ulong(labelIdPtr, (ulong*)xs, (ulong*)ys, count, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// The ulong span overload uses xs.Length as the count, so ys is expected to be at least
        /// that long.
        /// </summary>
        public static void PlotBars(ImString labelId, ReadOnlySpan<ulong> xs, ReadOnlySpan<ulong> ys, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (ulong* xsPtr = xs)
            fixed (ulong* ysPtr = ys)
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotBars_1_ulong(labelIdPtr, xsPtr, ysPtr, xs.Length, barSize, flags, offset, stride);
            }
        }

        /// <summary>
        /// Getter overload: points come from the getter delegate instead of arrays, and data is an
        /// opaque pointer handed through to the native call. This overload takes no offset or
        /// stride.
        /// </summary>
        public static void PlotBarsG(ImString labelId, ImPlotGetter getter, Ptr data, int count, double barSize, ImPlotBarsFlags flags = ImPlotBarsFlags.None)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // Marshal.GetFunctionPointerForDelegate yields a native-callable pointer that
                // stays valid only while the delegate object is alive.
                PInvoke.PlotBarsG(labelIdPtr, Marshal.GetFunctionPointerForDelegate(getter), (void*)data, count, barSize, flags);
                // Keeping getter reachable until the native call has returned stops the garbage
                // collector from collecting it mid-call. Without this, the function pointer passed
                // above could be left dangling.
                GC.KeepAlive(getter);
            }
        }

        /// <summary>
        /// labelIds holds pointers to native label strings. The span is pinned, but the strings it
        /// points to are not, so each one must stay valid for the duration of the call.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<float> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            // Pinning fixes the array of label pointers itself. The cast to byte** relies on
            // Ptr<byte> having the layout of a single pointer.
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                // No label count is passed: itemCount alone tells the native side how many
                // labelIds entries to read, so labelIds needs at least itemCount entries.
                PInvoke.PlotBarGroups_float((byte**)labelIdsPtr, (float*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// Values is pinned, but its length is never passed. itemCount and groupCount together set
        /// how many values are read; for example, 3 items over 4 groups span 12 values.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<float> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            // Values is pinned first and labelIds second, and both remain fixed until the block
            // closes after the native call.
            fixed (float* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_float((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// Double pointer overload with the same defaults as the float ones: groupSize 0.67 and
        /// shift 0.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<double> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_double((byte**)labelIdsPtr, (double*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The double span form takes no stride, so the values are read as one contiguous block.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<double> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (double* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_double((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The one-byte overloads follow the same pattern as the float and double ones. Grouped
        /// bars take no offset or stride in any overload here.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<sbyte> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_sbyte((byte**)labelIdsPtr, (sbyte*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// For sbyte spans, a span shorter than itemCount times groupCount is not caught on this
        /// side.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<sbyte> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (sbyte* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_sbyte((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The byte pointer overload also takes labels as Ptr&lt;byte&gt;, so the labels and the
        /// values share the same wrapper type.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<byte> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_byte((byte**)labelIdsPtr, (byte*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The byte span form pins values and labels in the same order as the other span overloads.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<byte> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (byte* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_byte((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The short pointer overload casts values to short*; the caller owns that buffer for the
        /// call.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<short> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_short((byte**)labelIdsPtr, (short*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The short span form hands valuesPtr to the native call without a length.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<short> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (short* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_short((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The ushort pointer overload has the same shape, varying only in element type and native
        /// entry.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<ushort> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_ushort((byte**)labelIdsPtr, (ushort*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// For the ushort span form, the same itemCount-times-groupCount sizing applies to values.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<ushort> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (ushort* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_ushort((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The int pointer overload with the default group width of 0.67 and no shift.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<int> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_int((byte**)labelIdsPtr, (int*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The int span form; labelIds still needs at least itemCount valid entries.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<int> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (int* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_int((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The uint pointer overload, which forwards to PlotBarGroups_uint.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<uint> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_uint((byte**)labelIdsPtr, (uint*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The uint span form pins both spans for the single native call.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<uint> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (uint* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_uint((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The long pointer overload; 64-bit values are passed without narrowing.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<long> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_long((byte**)labelIdsPtr, (long*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The long span form; like every grouped-bar overload, it returns nothing and checks
        /// nothing.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<long> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (long* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_long((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The ulong pointer overload forwards straight to PlotBarGroups_ulong.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, Ptr<ulong> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_ulong((byte**)labelIdsPtr, (ulong*)values, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// The ulong span form closes the set of grouped-bar overloads and uses the same pinning
        /// order.
        /// </summary>
        public static void PlotBarGroups(ReadOnlySpan<Ptr<byte>> labelIds, ReadOnlySpan<ulong> values, int itemCount, int groupCount, double groupSize = 0.67, double shift = 0d, ImPlotBarGroupsFlags flags = ImPlotBarGroupsFlags.None)
        {
            fixed (ulong* valuesPtr = values)
            fixed (Ptr<byte>* labelIdsPtr = labelIds)
            {
                PInvoke.PlotBarGroups_ulong((byte**)labelIdsPtr, valuesPtr, itemCount, groupCount, groupSize, shift, flags);
            }
        }

        /// <summary>
        /// Symmetric form: one err array supplies a single error value per point and goes to the
        /// native entry ending in _0. Error-bar overloads take only Ptr&lt;T&gt; data, so the
        /// caller keeps xs, ys and err valid, and only the label is pinned.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<float> xs, Ptr<float> ys, Ptr<float> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                // All three data pointers share one count, offset and stride, so xs, ys and err
                // are expected to have the same layout.
                PInvoke.PlotErrorBars_0_float(labelIdPtr, (float*)xs, (float*)ys, (float*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The double variant defaults the stride to 8, the size of a double.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<double> xs, Ptr<double> ys, Ptr<double> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_double(labelIdPtr, (double*)xs, (double*)ys, (double*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// One-byte types default the stride to 1. A stride of 2 with offset 0 would read every
        /// other byte instead.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, Ptr<sbyte> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 1)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_sbyte(labelIdPtr, (sbyte*)xs, (sbyte*)ys, (sbyte*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The byte variant also uses a stride of 1 for packed data.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, Ptr<byte> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 1)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_byte(labelIdPtr, (byte*)xs, (byte*)ys, (byte*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// Two-byte short data defaults the stride to 2.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<short> xs, Ptr<short> ys, Ptr<short> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_short(labelIdPtr, (short*)xs, (short*)ys, (short*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The ushort variant, also with a stride of 2 bytes.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, Ptr<ushort> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, (ushort*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The int variant defaults the stride to 4.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<int> xs, Ptr<int> ys, Ptr<int> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_int(labelIdPtr, (int*)xs, (int*)ys, (int*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The uint variant uses the same 4-byte default stride.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, Ptr<uint> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_uint(labelIdPtr, (uint*)xs, (uint*)ys, (uint*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The long variant defaults the stride to 8.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<long> xs, Ptr<long> ys, Ptr<long> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_long(labelIdPtr, (long*)xs, (long*)ys, (long*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The ulong variant is the last symmetric form; it also defaults the stride to 8.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, Ptr<ulong> err, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_0_ulong(labelIdPtr, (ulong*)xs, (ulong*)ys, (ulong*)err, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// Asymmetric form: neg and pos hold separate lower and upper values per point and go to
        /// the native entry ending in _1. All four pointers share count, offset and stride, so each
        /// must cover count elements at that stride.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<float> xs, Ptr<float> ys, Ptr<float> neg, Ptr<float> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_float(labelIdPtr, (float*)xs, (float*)ys, (float*)neg, (float*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The double asymmetric variant defaults the stride to 8.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<double> xs, Ptr<double> ys, Ptr<double> neg, Ptr<double> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_double(labelIdPtr, (double*)xs, (double*)ys, (double*)neg, (double*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The sbyte asymmetric variant uses a 1-byte stride.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, Ptr<sbyte> neg, Ptr<sbyte> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 1)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_sbyte(labelIdPtr, (sbyte*)xs, (sbyte*)ys, (sbyte*)neg, (sbyte*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The byte asymmetric variant, with the same 1-byte default.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, Ptr<byte> neg, Ptr<byte> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 1)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_byte(labelIdPtr, (byte*)xs, (byte*)ys, (byte*)neg, (byte*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The short asymmetric variant defaults the stride to 2.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<short> xs, Ptr<short> ys, Ptr<short> neg, Ptr<short> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_short(labelIdPtr, (short*)xs, (short*)ys, (short*)neg, (short*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The ushort asymmetric variant, also with a stride of 2.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, Ptr<ushort> neg, Ptr<ushort> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 2)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_ushort(labelIdPtr, (ushort*)xs, (ushort*)ys, (ushort*)neg, (ushort*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The int asymmetric variant defaults the stride to 4.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<int> xs, Ptr<int> ys, Ptr<int> neg, Ptr<int> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_int(labelIdPtr, (int*)xs, (int*)ys, (int*)neg, (int*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The uint asymmetric variant uses a stride of 4.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, Ptr<uint> neg, Ptr<uint> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 4)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_uint(labelIdPtr, (uint*)xs, (uint*)ys, (uint*)neg, (uint*)pos, count, flags, offset, stride);
            }
        }

        /// <summary>
        /// The long asymmetric variant defaults the stride to 8; with a count of 2, each array
        /// spans 16 bytes when packed.
        /// </summary>
        public static void PlotErrorBars(ImString labelId, Ptr<long> xs, Ptr<long> ys, Ptr<long> neg, Ptr<long> pos, int count, ImPlotErrorBarsFlags flags = ImPlotErrorBarsFlags.None, int offset = 0, int stride = 8)
        {
            fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
            {
                PInvoke.PlotErrorBars_1_long(labelIdPtr, (long*)xs, (long*)ys, (long*)neg, (long*)pos, count, flags, offset, stride);
            }
        }
    }
}
