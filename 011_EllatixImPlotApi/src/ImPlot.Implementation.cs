/*
 * Exposes tick-locating and time-formatting helpers as static methods that forward to native entry
 * points reached through a nested PInvoke class. Formatter_Time passes its arguments straight
 * through. Each Locator method pins the caller's range, turns the managed formatter delegate into
 * a function pointer and keeps that delegate alive until the native call returns.
 */
using Ellatix.ImPlotApi.Internal;
using Ellatix.Pointers;
using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi;

public abstract partial class ImPlot
{
    public abstract partial class Internal : ImPlot
    {
        /// <summary>
        /// Returns whatever the native time formatter returns; buff and size are handed over
        /// unchanged.
        /// </summary>
        public static unsafe int Formatter_Time(
            double f,
            Ptr<byte> buff,
            int size,
            Ptr data)
        {
            return Internal.PInvoke.Formatter_Time_internal(
                f,
                buff,
                size,
                data);
        }
        public static unsafe void Locator_Default(
            ImPlotTickerPtr ticker,
            in ImPlotRange range,
            float pixels,
            bool vertical,
            ImPlotFormatter formatter,
            Ptr formatterData)
        {
            // Pinning the readonly in-parameter gives native code a stable address for the range,
            // valid only inside this block.
            fixed (ImPlotRange* rangePtr = &range)
            {
                Internal.PInvoke.Locator_Default_internal(
                    ticker,
                    rangePtr,
                    pixels,
                    vertical,
                    Marshal.GetFunctionPointerForDelegate(formatter),
                    formatterData);
                // Without this, the delegate could be collected after its function pointer is
                // produced, while native code may still call it during this call.
                System.GC.KeepAlive(formatter);
            }
        }
        public static unsafe void Locator_Time(
            ImPlotTickerPtr ticker,
            in ImPlotRange range,
            float pixels,
            bool vertical,
            ImPlotFormatter formatter,
            Ptr formatterData)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                // Same pinning, marshalling and lifetime steps as Locator_Default; only the native
                // entry point differs.
                Internal.PInvoke.Locator_Time_internal(
                    ticker,
                    rangePtr,
                    pixels,
                    vertical,
                    Marshal.GetFunctionPointerForDelegate(formatter),
                    formatterData);
                System.GC.KeepAlive(formatter);
            }
        }
        public static unsafe void Locator_Log10(
            ImPlotTickerPtr ticker,
            in ImPlotRange range,
            float pixels,
            bool vertical,
            ImPlotFormatter formatter,
            Ptr formatterData)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                // Follows the same sequence as the other locators, targeting the log10 entry
                // point.
                Internal.PInvoke.Locator_Log10_internal(
                    ticker,
                    rangePtr,
                    pixels,
                    vertical,
                    Marshal.GetFunctionPointerForDelegate(formatter),
                    formatterData);
                System.GC.KeepAlive(formatter);
            }
        }
        public static unsafe void Locator_SymLog(
            ImPlotTickerPtr ticker,
            in ImPlotRange range,
            float pixels,
            bool vertical,
            ImPlotFormatter formatter,
            Ptr formatterData)
        {
            fixed (ImPlotRange* rangePtr = &range)
            {
                Internal.PInvoke.Locator_SymLog_internal(
                    ticker,
                    rangePtr,
                    pixels,
                    vertical,
                    Marshal.GetFunctionPointerForDelegate(formatter),
                    formatterData);
                System.GC.KeepAlive(formatter);
            }
        }

        /// <summary>
        /// Empty subclass, so Internal.PInvoke above resolves to this nested type and reaches the
        /// static entry points inherited from the Internal namespace's PInvoke base.
        /// </summary>
        public abstract class PInvoke : Ellatix.ImPlotApi.Internal.PInvoke
        {
        }
    }
}
