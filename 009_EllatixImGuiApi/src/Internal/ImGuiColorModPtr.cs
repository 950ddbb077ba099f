/*
 * Wraps an ImGuiColorMod pointer as a value type; IsNull reports a null address, and the implicit
 * operators convert both ways, copying only the address, never the struct.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiColorModPtr : INullable
{
    private ImGuiColorMod* _ptr;

    public ImGuiColorModPtr(ImGuiColorMod* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiColorMod* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiColorModPtr(ImGuiColorMod* ptr)
    {
        return new ImGuiColorModPtr(ptr);
    }

    public static implicit operator ImGuiColorMod*(ImGuiColorModPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
