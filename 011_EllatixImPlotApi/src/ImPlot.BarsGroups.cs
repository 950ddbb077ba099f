/*
 * Wraps ImPlot's error-bar, stem and infinite-line plotting calls as static overloads for several
 * numeric element types. Each overload forwards directly to a matching native entry point on
 * PInvoke. Every overload pins the label's bytes with fixed, so the native side gets a stable
 * pointer for the length of the call and no longer. Ptr<T> overloads cast the wrapper to a raw T*
 * and take the element count from the caller, while ReadOnlySpan<T> overloads pin the span
 * themselves and use its Length as the count. No state is kept between calls, and each default
 * stride equals the element size in bytes, which means tightly packed data.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Pointers;

namespace Ellatix.ImPlotApi;

public abstract partial class ImPlot
{
	/// <summary>
	/// Draws error bars from four parallel ulong arrays: the point positions xs and ys, and the
	/// extents below and above each point in neg and pos. All four pointers share one count, offset
	/// and stride, so each array must hold at least count elements with the same spacing.
	/// </summary>
	public static unsafe void PlotErrorBars(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, Ptr<ulong> neg, Ptr<ulong> pos, int count, ImPlotErrorBarsFlags flags = default, int offset = 0, int stride = 8)
	{
		// The label pointer is valid only inside this block, which is why the native call sits
		// within it; the pin is released as soon as the call returns.
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			// The casts turn each Ptr<ulong> into a raw ulong*. Stride is a byte distance, so the
			// default of 8 reads elements back to back, while 16 would read every second ulong,
			// such as one field of an interleaved pair.
			PInvoke.PlotErrorBars_1_ulong(
				labelIdPtr,
				(ulong*)xs,
				(ulong*)ys,
				(ulong*)neg,
				(ulong*)pos,
				count,
				flags,
				offset,
				stride);
		}
	}

	public static unsafe void PlotStems(ImString labelId, Ptr<float> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			// count is passed through unchecked, so the memory behind values must cover count
			// elements at the chosen stride.
			PInvoke.PlotStems_0_float(
				labelIdPtr,
				(float*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form of the float overload: the count comes from values.Length, so it always matches
	/// the span's own element count, and the caller passes no separate count.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<float> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		// Both the label and the span stay pinned until the call returns. For an empty span,
		// GetPinnableReference yields a null reference, so valuesPtr is null and the native call
		// receives a count of 0.
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (float* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_float(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Same shape as the float overload but for double, with the default stride of 8 matching
	/// sizeof(double).
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<double> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_double(
				labelIdPtr,
				(double*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for double. values.Length supplies the count, and scale and start are forwarded
	/// unchanged, so x positions still follow start + i * scale.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<double> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (double* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_double(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	public static unsafe void PlotStems(ImString labelId, Ptr<sbyte> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			// The overload chosen by element type is what picks this sbyte-suffixed native
			// function over the others in the PlotStems_0 family.
			PInvoke.PlotStems_0_sbyte(
				labelIdPtr,
				(sbyte*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for sbyte: the span is pinned as sbyte* next to the byte* label pin, and both pins
	/// last for the single native call.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<sbyte> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (sbyte* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_sbyte(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Unsigned byte variant; apart from the element type, the parameters and their defaults match
	/// the sbyte overload.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<byte> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_byte(
				labelIdPtr,
				(byte*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Here the label and the values are both byte*, but the two fixed statements pin separate
	/// memory. Both remain in force until PlotStems_0_byte returns.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<byte> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (byte* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_byte(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Two-byte elements default to a stride of 2. For an array of structs holding a short followed
	/// by a ushort, the caller would pass the struct size 4 as stride to step over the other field.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<short> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_short(
				labelIdPtr,
				(short*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for short; an empty span gives a null valuesPtr and a count of 0.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<short> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (short* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_short(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// ushort variant with the same 2-byte default stride as short; only the native suffix and
	/// pointer type differ.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<ushort> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_ushort(
				labelIdPtr,
				(ushort*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<ushort> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (ushort* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_ushort(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// int variant; the default stride of 4 matches sizeof(int), so a plain int array needs no
	/// stride argument.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<int> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_int(
				labelIdPtr,
				(int*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for int; the count always equals values.Length.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<int> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (int* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_int(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// uint variant, the Ptr form, with the count supplied by the caller.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<uint> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_uint(
				labelIdPtr,
				(uint*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for uint; the label and span pins cover exactly the native call.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<uint> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (uint* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_uint(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// long variant; its 8-byte default stride matches sizeof(long).
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<long> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_long(
				labelIdPtr,
				(long*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for long; values.Length becomes the count passed to PlotStems_0_long.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<long> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (long* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_long(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// ulong variant of the single-series stem plot, with caller-supplied count and an 8-byte
	/// default stride.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<ulong> values, int count, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_0_ulong(
				labelIdPtr,
				(ulong*)values,
				count,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for ulong; as in every span overload, an empty span sends a null pointer with a
	/// count of 0.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<ulong> values, double @ref = 0, double scale = 1, double start = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (ulong* valuesPtr = &values.GetPinnableReference())
		{
			PInvoke.PlotStems_0_ulong(
				labelIdPtr,
				valuesPtr,
				values.Length,
				@ref,
				scale,
				start,
				flags,
				offset,
				stride);
		}
	}

	public static unsafe void PlotStems(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			// The _1_ entry points take separate x and y pointers, whereas the _0_ ones used by
			// the single-series overloads take a single values pointer.
			PInvoke.PlotStems_1_float(
				labelIdPtr,
				(float*)xs,
				(float*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// The count is taken from xs.Length only and ys is not measured, so ys must hold at least as
	/// many elements as xs.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<float> xs, ReadOnlySpan<float> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		// Three pins are held at once: the label, xs and ys. An empty xs makes xsPtr null and the
		// count 0.
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (float* xsPtr = &xs.GetPinnableReference())
		fixed (float* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_float(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// With interleaved double pairs {x, y}, xs can address the first x and ys the first y 8 bytes
	/// later, with a stride of 16 so both step one whole pair per point.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_double(
				labelIdPtr,
				(double*)xs,
				(double*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for double pairs; as with float, only xs.Length sets the count.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (double* xsPtr = &xs.GetPinnableReference())
		fixed (double* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_double(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	public static unsafe void PlotStems(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_sbyte(
				labelIdPtr,
				(sbyte*)xs,
				(sbyte*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Both spans and the label are pinned together for PlotStems_1_sbyte.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<sbyte> xs, ReadOnlySpan<sbyte> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (sbyte* xsPtr = &xs.GetPinnableReference())
		fixed (sbyte* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_sbyte(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// byte coordinates, the Ptr form; count must not exceed the elements reachable through either
	/// pointer.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_byte(
				labelIdPtr,
				(byte*)xs,
				(byte*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for byte pairs; xs.Length sets the count for both arrays.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<byte> xs, ReadOnlySpan<byte> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (byte* xsPtr = &xs.GetPinnableReference())
		fixed (byte* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_byte(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// short coordinates with a 2-byte default stride shared by xs and ys.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_short(
				labelIdPtr,
				(short*)xs,
				(short*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for short pairs; ys must be at least as long as xs.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<short> xs, ReadOnlySpan<short> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (short* xsPtr = &xs.GetPinnableReference())
		fixed (short* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_short(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// ushort coordinates, the Ptr form, mirroring the short overload.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_ushort(
				labelIdPtr,
				(ushort*)xs,
				(ushort*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for ushort pairs, pinned for the single native call.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<ushort> xs, ReadOnlySpan<ushort> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (ushort* xsPtr = &xs.GetPinnableReference())
		fixed (ushort* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_ushort(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// int coordinates with a 4-byte default stride.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_int(
				labelIdPtr,
				(int*)xs,
				(int*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for int pairs; the count follows xs.Length.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<int> xs, ReadOnlySpan<int> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (int* xsPtr = &xs.GetPinnableReference())
		fixed (int* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_int(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// uint coordinates, the Ptr form, with the count supplied by the caller.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_uint(
				labelIdPtr,
				(uint*)xs,
				(uint*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for uint pairs; an empty xs yields a count of 0.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<uint> xs, ReadOnlySpan<uint> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (uint* xsPtr = &xs.GetPinnableReference())
		fixed (uint* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_uint(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// long coordinates with an 8-byte default stride shared by both arrays.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_long(
				labelIdPtr,
				(long*)xs,
				(long*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for long pairs; ys is read for as many elements as xs has.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<long> xs, ReadOnlySpan<long> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (long* xsPtr = &xs.GetPinnableReference())
		fixed (long* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_long(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// ulong coordinates, the Ptr form, forwarded to PlotStems_1_ulong.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, Ptr<ulong> xs, Ptr<ulong> ys, int count, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		{
			PInvoke.PlotStems_1_ulong(
				labelIdPtr,
				(ulong*)xs,
				(ulong*)ys,
				count,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Span form for ulong pairs; all three pins are released when the call returns.
	/// </summary>
	public static unsafe void PlotStems(ImString labelId, ReadOnlySpan<ulong> xs, ReadOnlySpan<ulong> ys, double @ref = 0, ImPlotStemsFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (ulong* xsPtr = &xs.GetPinnableReference())
		fixed (ulong* ysPtr = &ys.GetPinnableReference())
		{
			PInvoke.PlotStems_1_ulong(
				labelIdPtr,
				xsPtr,
				ysPtr,
				xs.Length,
				@ref,
				flags,
				offset,
				stride);
		}
	}

	/// <summary>
	/// Draws one line spanning the whole plot at each value: ImPlot draws them vertically by
	/// default, and ImPlotInfLinesFlags can turn them horizontal. There is no second array, so each
	/// value alone fixes a line's position. This Ptr form takes count and stride from the caller.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<float> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		// This fixed statement has no braces; its body is just the PInvoke call, so the label is
		// pinned exactly for that call.
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_float(labelIdPtr, (float*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Both pins cover the one-statement body. The count is values.Length, so an empty span sends a
	/// null pointer with a count of 0.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<float> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (float* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_float(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// double variant, with an 8-byte default stride.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<double> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_double(labelIdPtr, (double*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for double; the count comes from the span.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<double> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (double* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_double(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// sbyte variant: with the 1-byte default stride, each byte is one line position.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<sbyte> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_sbyte(labelIdPtr, (sbyte*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for sbyte, pinned alongside the label.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<sbyte> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (sbyte* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_sbyte(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// byte variant, the Ptr form, with a caller-supplied count.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<byte> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_byte(labelIdPtr, (byte*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for byte; the label and the values pin separate byte* buffers.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<byte> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 1)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (byte* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_byte(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// short variant; a stride of 4 would read every other short, for example one field of
	/// interleaved short pairs.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<short> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_short(labelIdPtr, (short*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for short; the count follows values.Length.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<short> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (short* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_short(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// ushort variant with a 2-byte default stride.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<ushort> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_ushort(labelIdPtr, (ushort*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for ushort, with the same pinning pattern as the other span overloads.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<ushort> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 2)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (ushort* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_ushort(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// int variant; the default stride of 4 means a packed int array.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<int> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_int(labelIdPtr, (int*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for int; an empty span gives a null pointer and a count of 0.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<int> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (int* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_int(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// uint variant, the Ptr form, forwarded to PlotInfLines_uint.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<uint> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_uint(labelIdPtr, (uint*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for uint; the pins last only as long as the native call.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<uint> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 4)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (uint* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_uint(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}

	/// <summary>
	/// long variant with an 8-byte default stride.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, Ptr<long> values, int count, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
			PInvoke.PlotInfLines_long(labelIdPtr, (long*)values, count, flags, offset, stride);
	}

	/// <summary>
	/// Span form for long; values.Length becomes the count for PlotInfLines_long.
	/// </summary>
	public static unsafe void PlotInfLines(ImString labelId, ReadOnlySpan<long> values, ImPlotInfLinesFlags flags = default, int offset = 0, int stride = 8)
	{
		fixed (byte* labelIdPtr = &labelId.GetPinnableReference())
		fixed (long* valuesPtr = &values.GetPinnableReference())
			PInvoke.PlotInfLines_long(labelIdPtr, valuesPtr, values.Length, flags, offset, stride);
	}
}
