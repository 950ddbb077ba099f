namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputTextDeactivatedState" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ImGuiInputTextDeactivatedState
{
    /// <summary>
    /// Field <c>ID</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiID ID;

    /// <summary>
    /// Field <c>TextA</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImVector<byte> TextA;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputTextDeactivatedState" /> struct.
    /// </summary>
    public ImGuiInputTextDeactivatedState()
    {
        // Offsets 4 to 7 are padding so that the vector at 8 is 8-byte aligned; the vector's 16
        // bytes end at 24.
        ID = default;
        TextA = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputTextDeactivatedState" />.
/// </summary>
public unsafe struct ImGuiInputTextDeactivatedStatePtr : INullable
{
    /// <summary>
    /// Copying this wrapper copies only the address.
    /// </summary>
    private ImGuiInputTextDeactivatedState* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputTextDeactivatedStatePtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputTextDeactivatedStatePtr(ImGuiInputTextDeactivatedState* ptr)
    {
        // Null is stored as given; IsNull reports it.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputTextDeactivatedState* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputTextDeactivatedStatePtr(ImGuiInputTextDeactivatedState* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputTextDeactivatedState*(ImGuiInputTextDeactivatedStatePtr wrapper) => wrapper.Ptr;
}
