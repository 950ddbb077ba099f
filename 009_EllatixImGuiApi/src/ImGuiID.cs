namespace Ellatix.ImGuiApi;

/// <summary>
/// A 32-bit hash identifying a window, item or other object, as computed natively from labels and
/// the ID stack.
/// </summary>
public readonly record struct ImGuiID(uint Value)
{
    public static implicit operator ImGuiID(uint value) => new(value);
    public static explicit operator ImGuiID(int value) => new((uint)value);
    public static explicit operator uint(ImGuiID id) => id.Value;
}

/// <summary>
/// An ImGuiKey or'ed with any of the ImGuiKey.Mod* bits.
/// </summary>
public readonly record struct ImGuiKeyChord(int Value)
{
    public static implicit operator ImGuiKeyChord(ImGuiKey key) => new((int)key);
}

/// <summary>
/// The renderer backend's handle of a texture (for Vulkan, a descriptor set); zero is no texture.
/// </summary>
public readonly record struct ImTextureID(ulong Value)
{
    public static readonly ImTextureID Invalid = default;

    public static implicit operator nint(ImTextureID id) => (nint)id.Value;
}
