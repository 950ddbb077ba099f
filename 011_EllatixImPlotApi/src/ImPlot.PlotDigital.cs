using Ellatix.Pointers;
using Ellatix.ImGuiApi;

#pragma warning disable CA2101 // Specify marshalling for P/Invoke string arguments

namespace Ellatix.ImPlotApi;

public unsafe abstract partial class ImPlot
{
    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<float> xs, Ptr<float> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(float))
    {
        // The stride default of sizeof(float) is a byte count, so 4 means adjacent floats. offset
        // and stride are passed to the native side unchanged.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_float(label_idPtr, (float*)xs, (float*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<float> xs, ReadOnlySpan<float> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(float))
    {
        // The count comes from xs.Length alone, so ys needs at least as many elements. An empty xs
        // sends a null pointer with a count of zero.
        fixed (float* ysPtr = &ys.GetPinnableReference())
        fixed (float* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_float(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<double> xs, Ptr<double> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(double))
    {
        // stride is in bytes. A stride of 16 over doubles steps over every other element, so count
        // 4 reads from bytes 0, 16, 32 and 48, and the buffer must span 56 bytes.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_double(label_idPtr, (double*)xs, (double*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(double))
    {
        // With the default stride of sizeof(double), xs.Length points read exactly the span. A
        // larger stride with the same count reaches past it.
        fixed (double* ysPtr = &ys.GetPinnableReference())
        fixed (double* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_double(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<sbyte> xs, Ptr<sbyte> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(sbyte))
    {
        // For sbyte the default stride is 1 byte, so the buffer is read one element per point.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_sbyte(label_idPtr, (sbyte*)xs, (sbyte*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<sbyte> xs, ReadOnlySpan<sbyte> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(sbyte))
    {
        fixed (sbyte* ysPtr = &ys.GetPinnableReference())
        fixed (sbyte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_sbyte(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<byte> xs, Ptr<byte> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(byte))
    {
        // The byte data pointers and the label are all byte*, so only argument order keeps them
        // apart.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_byte(label_idPtr, (byte*)xs, (byte*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<byte> xs, ReadOnlySpan<byte> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(byte))
    {
        fixed (byte* ysPtr = &ys.GetPinnableReference())
        fixed (byte* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_byte(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<short> xs, Ptr<short> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(short))
    {
        // Nothing here pins the data buffers. The caller keeps both valid for count points at the
        // given stride until this returns.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_short(label_idPtr, (short*)xs, (short*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<short> xs, ReadOnlySpan<short> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(short))
    {
        fixed (short* ysPtr = &ys.GetPinnableReference())
        fixed (short* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_short(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<ushort> xs, Ptr<ushort> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(ushort))
    {
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_ushort(label_idPtr, (ushort*)xs, (ushort*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<ushort> xs, ReadOnlySpan<ushort> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(ushort))
    {
        fixed (ushort* ysPtr = &ys.GetPinnableReference())
        fixed (ushort* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_ushort(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<int> xs, Ptr<int> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(int))
    {
        // Each stride default matches its element size, so omitting stride always means densely
        // packed data for that type.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_int(label_idPtr, (int*)xs, (int*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<int> xs, ReadOnlySpan<int> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(int))
    {
        fixed (int* ysPtr = &ys.GetPinnableReference())
        fixed (int* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_int(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<uint> xs, Ptr<uint> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(uint))
    {
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_uint(label_idPtr, (uint*)xs, (uint*)ys, count, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, ReadOnlySpan<uint> xs, ReadOnlySpan<uint> ys, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(uint))
    {
        fixed (uint* ysPtr = &ys.GetPinnableReference())
        fixed (uint* xsPtr = &xs.GetPinnableReference())
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_uint(label_idPtr, xsPtr, ysPtr, xs.Length, flags, offset, stride);
    }

    /// <summary>Plots digital data. Digital plots do not respond to y drag or zoom, and are always referenced to the bottom of the plot.</summary>
    public static void PlotDigital(ImString labelId, Ptr<long> xs, Ptr<long> ys, int count, ImPlotDigitalFlags flags = ImPlotDigitalFlags.None, int offset = 0, int stride = sizeof(long))
    {
        // For long the default stride is 8 bytes, and count is in points, not bytes.
        fixed (byte* label_idPtr = &labelId.GetPinnableReference())
            PInvoke.PlotDigital_long(label_idPtr, (long*)xs, (long*)ys, count, flags, offset, stride);
    }
}
