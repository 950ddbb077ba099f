/*
 * Extension methods that forward internal ImPlot operations on alignment data, annotation
 * collections and axes to their matching _internal PInvoke entry points. Each one passes its
 * target wrapper unchanged as the first argument. Arguments taken by readonly reference
 * (positions, offsets, ranges and annotation text) are pinned with fixed just for the duration of
 * the native call. Axis queries and conversions return the native result as is, without any added
 * managed logic.
 */
using System.Numerics;
using System.Runtime.Versioning;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using Ellatix.Pointers;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal;

// AlignmentData
public static partial class ImPlotAlignmentDataExtensions
{
    /// <summary>
    /// Begin, Update, End and Reset all operate on the same alignment record the wrapper points at.
    /// </summary>
    public static unsafe void Begin(this ImPlotAlignmentDataPtr target) => PInvoke.ImPlotAlignmentData_Begin_internal(target);
    /// <summary>
    /// The pads and deltas are passed as Ptr&lt;float&gt;, so the native call receives their
    /// addresses, not copies of the values.
    /// </summary>
    public static unsafe void Update(this ImPlotAlignmentDataPtr target, Ptr<float> padA, Ptr<float> padB, Ptr<float> deltaA, Ptr<float> deltaB) => PInvoke.ImPlotAlignmentData_Update_internal(target, padA, padB, deltaA, deltaB);
    public static unsafe void End(this ImPlotAlignmentDataPtr target) => PInvoke.ImPlotAlignmentData_End_internal(target);
    public static unsafe void Reset(this ImPlotAlignmentDataPtr target) => PInvoke.ImPlotAlignmentData_Reset_internal(target);
}

// AnnotationCollection
public static partial class ImPlotAnnotationCollectionExtensions
{
    /// <summary>
    /// Text, offset and position are pinned in nested fixed blocks so that all three addresses stay
    /// valid together during the call. The text is pinned through GetPinnableReference, and args is
    /// passed on as a raw byte pointer.
    /// </summary>
    public static unsafe void AppendV(this ImPlotAnnotationCollectionPtr target, in float2 pos, in float2 off, uint bg, uint fg, bool clamp, ImString text, Ptr<byte> args)
    {
        fixed (byte* textPtr = &text.GetPinnableReference())
        {
            fixed (float2* offPtr = &off)
            {
                fixed (float2* posPtr = &pos)
                {
                    PInvoke.ImPlotAnnotationCollection_AppendV_internal(target, posPtr, offPtr, bg, fg, clamp, textPtr, args);
                }
            }
        }
    }

    /// <summary>
    /// This is the same as AppendV, but without the extra argument pointer.
    /// </summary>
    public static unsafe void Append(this ImPlotAnnotationCollectionPtr target, in float2 pos, in float2 off, uint bg, uint fg, bool clamp, ImString text)
    {
        fixed (byte* textPtr = &text.GetPinnableReference())
        {
            fixed (float2* offPtr = &off)
            {
                fixed (float2* posPtr = &pos)
                {
                    PInvoke.ImPlotAnnotationCollection_Append_internal(target, posPtr, offPtr, bg, fg, clamp, textPtr);
                }
            }
        }
    }

    /// <summary>
    /// GetText returns a raw byte pointer to the text at idx rather than a managed string, so
    /// callers must convert it themselves.
    /// </summary>
    public static unsafe Ptr<byte> GetText(this ImPlotAnnotationCollectionPtr target, int idx) => PInvoke.ImPlotAnnotationCollection_GetText_internal(target, idx);
    public static unsafe void Reset(this ImPlotAnnotationCollectionPtr target) => PInvoke.ImPlotAnnotationCollection_Reset_internal(target);
}

// Axis
public static partial class ImPlotAxisExtensions
{
    public static unsafe void Reset(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_Reset_internal(target);
    /// <summary>
    /// SetMin and SetMax return the native call's bool result. force defaults to false.
    /// </summary>
    public static unsafe bool SetMin(this ImPlotAxisPtr target, double min, bool force = false) => PInvoke.ImPlotAxis_SetMin_internal(target, min, force);
    public static unsafe bool SetMax(this ImPlotAxisPtr target, double max, bool force = false) => PInvoke.ImPlotAxis_SetMax_internal(target, max, force);
    /// <summary>
    /// Two overloads are provided. This one takes the two bounds as values, and the other pins an
    /// ImPlotRange and passes its address.
    /// </summary>
    public static unsafe void SetRange(this ImPlotAxisPtr target, double v1, double v2) => PInvoke.ImPlotAxis_SetRange_internal_0(target, v1, v2);
    public static unsafe void SetRange(this ImPlotAxisPtr target, in ImPlotRange range)
    {
        fixed (ImPlotRange* rangePtr = &range)
        {
            PInvoke.ImPlotAxis_SetRange_internal_1(target, rangePtr);
        }
    }

    public static unsafe void SetAspect(this ImPlotAxisPtr target, double unitPerPix) => PInvoke.ImPlotAxis_SetAspect_internal(target, unitPerPix);
    /// <summary>
    /// PixelSize returns a float, while GetAspect returns a double ratio in plot units.
    /// </summary>
    public static unsafe float PixelSize(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_PixelSize_internal(target);
    public static unsafe double GetAspect(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_GetAspect_internal(target);
    public static unsafe void Constrain(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_Constrain_internal(target);
    public static unsafe void UpdateTransformCache(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_UpdateTransformCache_internal(target);
    /// <summary>
    /// PlotToPixels maps a double plot value to a float pixel position, and PixelsToPlot below goes
    /// the other way.
    /// </summary>
    public static unsafe float PlotToPixels(this ImPlotAxisPtr target, double plt) => PInvoke.ImPlotAxis_PlotToPixels_internal(target, plt);
    public static unsafe double PixelsToPlot(this ImPlotAxisPtr target, float pix) => PInvoke.ImPlotAxis_PixelsToPlot_internal(target, pix);
    public static unsafe void ExtendFit(this ImPlotAxisPtr target, double v) => PInvoke.ImPlotAxis_ExtendFit_internal(target, v);
    /// <summary>
    /// ExtendFitWith passes a second axis and a value for it, so the fit for this axis can take the
    /// paired value into account.
    /// </summary>
    public static unsafe void ExtendFitWith(this ImPlotAxisPtr target, ImPlotAxisPtr alt, double v, double vAlt) => PInvoke.ImPlotAxis_ExtendFitWith_internal(target, alt, v, vAlt);
    /// <summary>
    /// The padding given to ApplyFit is a float passed directly to the native fit step.
    /// </summary>
    public static unsafe void ApplyFit(this ImPlotAxisPtr target, float padding) => PInvoke.ImPlotAxis_ApplyFit_internal(target, padding);
    public static unsafe bool HasLabel(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_HasLabel_internal(target);
    public static unsafe bool HasGridLines(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_HasGridLines_internal(target);
    public static unsafe bool HasTickLabels(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_HasTickLabels_internal(target);
    public static unsafe bool HasTickMarks(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_HasTickMarks_internal(target);
    public static unsafe bool WillRender(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_WillRender_internal(target);
    public static unsafe bool IsOpposite(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsOpposite_internal(target);
    public static unsafe bool IsInverted(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsInverted_internal(target);
    public static unsafe bool IsForeground(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsForeground_internal(target);
    public static unsafe bool IsAutoFitting(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsAutoFitting_internal(target);
    public static unsafe bool CanInitFit(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_CanInitFit_internal(target);
    public static unsafe bool IsRangeLocked(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsRangeLocked_internal(target);
    public static unsafe bool IsLockedMin(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsLockedMin_internal(target);
    public static unsafe bool IsLockedMax(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsLockedMax_internal(target);
    public static unsafe bool IsLocked(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsLocked_internal(target);
    public static unsafe bool IsInputLockedMin(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsInputLockedMin_internal(target);
    public static unsafe bool IsInputLockedMax(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsInputLockedMax_internal(target);
    public static unsafe bool IsInputLocked(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_IsInputLocked_internal(target);
    public static unsafe bool HasMenus(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_HasMenus_internal(target);
    /// <summary>
    /// The increasing flag selects which direction of panning is checked.
    /// </summary>
    public static unsafe bool IsPanLocked(this ImPlotAxisPtr target, bool increasing) => PInvoke.ImPlotAxis_IsPanLocked_internal(target, increasing);
    /// <summary>
    /// PushLinks and PullLinks take only the axis wrapper, so any linked values they use are
    /// reached through that axis's own memory.
    /// </summary>
    public static unsafe void PushLinks(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_PushLinks_internal(target);
    public static unsafe void PullLinks(this ImPlotAxisPtr target) => PInvoke.ImPlotAxis_PullLinks_internal(target);
}
