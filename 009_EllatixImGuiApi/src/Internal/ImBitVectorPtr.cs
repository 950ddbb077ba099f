/*
 * Wraps an ImBitVector pointer in a value type that can report null; implicit conversions in both
 * directions let a raw pointer and the wrapper replace each other without casts.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImBitVectorPtr : INullable
{
    private ImBitVector* _ptr;

    public ImBitVectorPtr(ImBitVector* ptr)
    {
        _ptr = ptr;
    }

    public ImBitVector* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImBitVectorPtr(ImBitVector* ptr)
    {
        return new ImBitVectorPtr(ptr);
    }

    public static implicit operator ImBitVector*(ImBitVectorPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
