using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Extension methods for the ImTextureRef structure.
/// </summary>
public static class ImTextureRefExtensions
{
    /// <seealso cref="ImGui.PInvoke.ImTextureRef_GetTexID(ImTextureRef*)" />
    public static unsafe ImTextureID GetTexID(this ImTextureRefPtr target) => ImGui.PInvoke.ImTextureRef_GetTexID(target);

}
