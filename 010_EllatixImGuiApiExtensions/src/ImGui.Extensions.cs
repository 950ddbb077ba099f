/*
 * Typed overloads are layered over ImGui's int- and pointer-based entry points. Enum-valued
 * widgets reinterpret the caller's enum storage as an int in place after a size check, so the
 * native side writes the selection straight into the caller's variable. Scalar widgets pin the
 * value, the label and the format, and turn optional bounds or steps into pointers that are null
 * when absent. The colour helpers let a four-component value be used where three components are
 * expected, leaving the fourth component alone or carrying it through.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Extensions;

public static class ImGuiEx
{
    /// <summary>
    /// flagsValue is a by-value parameter, but Unsafe.As needs a ref, so a ref to the local copy is
    /// reinterpreted.
    /// </summary>
    public static bool CheckboxFlags<T>(ImString label, ref T flags, T flagsValue) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        // Toggling writes go through the int view directly into the caller's enum variable.
        return ImGui.CheckboxFlags(label, ref Unsafe.As<T, int>(ref flags), Unsafe.As<T, int>(ref flagsValue));
    }

    /// <summary>
    /// The chosen index is written straight into currentItem. For example, picking the third item
    /// stores 2, which then reads back as the enum member whose underlying value is 2.
    /// </summary>
    public static bool Combo<T>(ImString label, ref T currentItem, ReadOnlySpan<Ptr<byte>> items, int popupMaxHeightInItems = -1) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        return ImGui.Combo(label, ref Unsafe.As<T, int>(ref currentItem), items, popupMaxHeightInItems);
    }

    public static bool Combo<T>(ImString label, ref T currentItem, scoped RefString8Array items, int popupMaxHeightInItems = -1) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        return ImGui.Combo(label, ref Unsafe.As<T, int>(ref currentItem), items, popupMaxHeightInItems);
    }

    public static bool Combo<T>(ImString label, ref T currentItem, ImString itemsSeparatedByZeros, int popupMaxHeightInItems = -1) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        return ImGui.Combo(label, ref Unsafe.As<T, int>(ref currentItem), itemsSeparatedByZeros, popupMaxHeightInItems);
    }

    public static bool Combo<T>(ImString label, ref T currentItem, ImGui.ComboGetter getter, nint userData, int itemsCount, int popupMaxHeightInItems = -1) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        return ImGui.Combo(label, ref Unsafe.As<T, int>(ref currentItem), getter, userData, itemsCount, popupMaxHeightInItems);
    }

    public static bool RadioButton<T>(ImString label, ref T v, T vButton) where T : Enum
    {
        CheckEnumIsIntSized<T>();
        return ImGui.RadioButton(label, ref Unsafe.As<T, int>(ref v), Unsafe.As<T, int>(ref vButton));
    }

    /// <summary>
    /// Unsafe.As&lt;T, int&gt; would read or write four bytes regardless of T. This check guards
    /// every enum overload above: an enum backed by byte has size 1 and throws. An enum backed by
    /// uint has size 4, so it passes and is treated as a signed int.
    /// </summary>
    private static void CheckEnumIsIntSized<T>() where T : Enum
    {
        if (Unsafe.SizeOf<T>() != sizeof(int))
            throw new ArgumentException("Enum must be int sized to be used in this function");
    }

    public static unsafe bool ColorPicker3(ImString label, ref float4 col, ImGuiColorEditFlags flags = default)
    {
        // The float4 is reinterpreted as float3*, so the native call works on X, Y and Z, and the
        // fourth component that follows them is left as it was.
        fixed (float4* ptrCol = &col)
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.ColorPicker3(ptrLabel, (float3*)ptrCol, flags);
    }

    public static unsafe bool ColorEdit3(ImString label, ref float4 col, ImGuiColorEditFlags flags = default)
    {
        fixed (float4* ptrCol = &col)
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.ColorEdit3(ptrLabel, (float3*)ptrCol, flags);
    }

    public static unsafe bool DragScalar<T>(
        ImString label,
        ImGuiDataType dataType,
        ref T pData,
        float vSpeed = 1.0f,
        T? pMin = null,
        T? pMax = null,
        ImString format = default,
        ImGuiSliderFlags flags = ImGuiSliderFlags.None) where T : unmanaged
    {
        // A nullable's value has no address of its own, so it is copied into locals first. When
        // pMin is null, ptrMin stays null and the default 0 in valueMin is never used as a bound;
        // when pMin is 5, ptrMin points at a local holding 5.
        var valueMin = pMin.GetValueOrDefault();
        var valueMax = pMax.GetValueOrDefault();
        var ptrMin = pMin == null ? null : &valueMin;
        var ptrMax = pMax == null ? null : &valueMax;

        fixed (T* ptrData = &pData)
        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.DragScalar(ptrLabel, dataType, ptrData, vSpeed, ptrMin, ptrMax, ptrFormat, flags);
    }

    public static unsafe bool SliderScalar<T>(
        ImString label,
        ImGuiDataType dataType,
        ref T pData,
        T pMin,
        T pMax,
        ImString format = default,
        ImGuiSliderFlags flags = ImGuiSliderFlags.None) where T : unmanaged
    {
        // pMin and pMax are required here, and since parameters are locals their addresses can be
        // taken without pinning.
        fixed (T* ptrData = &pData)
        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.SliderScalar(ptrLabel, dataType, ptrData, &pMin, &pMax, ptrFormat, flags);
    }

    public static unsafe bool InputScalar<T>(
        ImString label,
        ImGuiDataType dataType,
        ref T pData,
        T? pStep = null,
        T? pStepFast = null,
        ImString format = default,
        ImGuiInputTextFlags flags = ImGuiInputTextFlags.None) where T : unmanaged
    {
        // Steps follow the same null-to-null-pointer rule as the Drag bounds: a missing pStep or
        // pStepFast passes a null pointer, not a zero step.
        var valueStep = pStep.GetValueOrDefault();
        var valueStepFast = pStepFast.GetValueOrDefault();
        var ptrStep = pStep == null ? null : &valueStep;
        var ptrStepFast = pStepFast == null ? null : &valueStepFast;

        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (T* ptrData = &pData)
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.InputScalar(ptrLabel, dataType, ptrData, ptrStep, ptrStepFast, ptrFormat, flags);
    }

    public static unsafe bool DragScalarN<T>(
        ImString label,
        ImGuiDataType dataType,
        Span<T> pData,
        float vSpeed = 1.0f,
        T? pMin = null,
        T? pMax = null,
        ImString format = default,
        ImGuiSliderFlags flags = ImGuiSliderFlags.None) where T : unmanaged
    {
        var valueMin = pMin.GetValueOrDefault();
        var valueMax = pMax.GetValueOrDefault();
        var ptrMin = pMin == null ? null : &valueMin;
        var ptrMax = pMax == null ? null : &valueMax;

        // The span is pinned at its first element, and its Length is passed as the component
        // count. For example, a three-element span edits three values with shared bounds, while an
        // empty span pins to a null pointer with count 0.
        fixed (T* ptrData = &pData.GetPinnableReference())
        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.DragScalarN(ptrLabel, dataType, ptrData, pData.Length, vSpeed, ptrMin, ptrMax, ptrFormat, flags);
    }

    public static unsafe bool SliderScalar<T>(
        ImString label,
        ImGuiDataType dataType,
        Span<T> pData,
        T pMin,
        T pMax,
        ImString format = default,
        ImGuiSliderFlags flags = ImGuiSliderFlags.None) where T : unmanaged
    {
        // The multi-value slider applies the same bounds to every element of the span.
        fixed (T* ptrData = &pData.GetPinnableReference())
        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.SliderScalarN(ptrLabel, dataType, ptrData, pData.Length, &pMin, &pMax, ptrFormat, flags);
    }

    public static unsafe bool InputScalar<T>(
        ImString label,
        ImGuiDataType dataType,
        Span<T> pData,
        T? pStep = null,
        T? pStepFast = null,
        ImString format = default,
        ImGuiInputTextFlags flags = ImGuiInputTextFlags.None) where T : unmanaged
    {
        var valueStep = pStep.GetValueOrDefault();
        var valueStepFast = pStepFast.GetValueOrDefault();
        var ptrStep = pStep == null ? null : &valueStep;
        var ptrStepFast = pStepFast == null ? null : &valueStepFast;

        // Step and fast-step pointers are shared by all pData.Length components.
        fixed (byte* ptrFormat = &format.GetPinnableReference())
        fixed (T* ptrData = &pData.GetPinnableReference())
        fixed (byte* ptrLabel = &label.GetPinnableReference())
            return ImGui.PInvoke.InputScalarN(ptrLabel, dataType, ptrData, pData.Length, ptrStep, ptrStepFast, ptrFormat, flags);
    }

    public static float4 ColorConvertHSVtoRGB(float4 hsv)
    {
        var alpha = hsv.A;
        // Alpha is copied through unchanged, for example 0.5 in gives 0.5 out. The converter fills
        // only X, Y and Z, writing through out directly into the result's fields.
        var rgba = new float4 { A = alpha };
        ImGui.ColorConvertHSVtoRGB(hsv.X, hsv.Y, hsv.Z, out rgba.X, out rgba.Y, out rgba.Z);
        return rgba;
    }
}
