using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Extension methods for the ImTextureData structure.
/// </summary>
public static class ImTextureDataExtensions
{
    /// <seealso cref="ImGui.PInvoke.ImTextureData_Create(ImTextureData*, ImTextureFormat, int, int)" />
    public static unsafe void Create(this ImTextureDataPtr target, ImTextureFormat format, int w, int h) => ImGui.PInvoke.ImTextureData_Create(target, format, w, h);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_DestroyPixels(ImTextureData*)" />
    public static unsafe void DestroyPixels(this ImTextureDataPtr target) => ImGui.PInvoke.ImTextureData_DestroyPixels(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetPixels(ImTextureData*)" />
    public static unsafe Ellatix.Pointers.Ptr GetPixels(this ImTextureDataPtr target) => (Ellatix.Pointers.Ptr)ImGui.PInvoke.ImTextureData_GetPixels(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetPixelsAt(ImTextureData*, int, int)" />
    public static unsafe Ellatix.Pointers.Ptr GetPixelsAt(this ImTextureDataPtr target, int x, int y) => (Ellatix.Pointers.Ptr)ImGui.PInvoke.ImTextureData_GetPixelsAt(target, x, y);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetSizeInBytes(ImTextureData*)" />
    public static unsafe int GetSizeInBytes(this ImTextureDataPtr target) => ImGui.PInvoke.ImTextureData_GetSizeInBytes(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetPitch(ImTextureData*)" />
    public static unsafe int GetPitch(this ImTextureDataPtr target) => ImGui.PInvoke.ImTextureData_GetPitch(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetTexRef(ImTextureData*)" />
    public static unsafe ImTextureRef GetTexRef(this ImTextureDataPtr target) => ImGui.PInvoke.ImTextureData_GetTexRef(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_GetTexID(ImTextureData*)" />
    public static unsafe ImTextureID GetTexID(this ImTextureDataPtr target) => ImGui.PInvoke.ImTextureData_GetTexID(target);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_SetTexID(ImTextureData*, ImTextureID)" />
    public static unsafe void SetTexID(this ImTextureDataPtr target, ImTextureID texId) => ImGui.PInvoke.ImTextureData_SetTexID(target, texId);

    /// <seealso cref="ImGui.PInvoke.ImTextureData_SetStatus(ImTextureData*, ImTextureStatus)" />
    public static unsafe void SetStatus(this ImTextureDataPtr target, ImTextureStatus status) => ImGui.PInvoke.ImTextureData_SetStatus(target, status);

}
