namespace Ellatix.ImGuiApi;

// Field access through the pointer wrappers, for the fields their callers use.

public unsafe partial struct ImFontPtr
{
    public ref float LegacySize => ref _ptr->LegacySize;
}

public unsafe partial struct ImTextureDataPtr
{
    public ref ImTextureID TexID => ref Ptr->TexID;
}

public unsafe partial struct ImGuiIOPtr
{
    public ref ImGuiConfigFlags ConfigFlags => ref _ptr->ConfigFlags;
    public ref ImFontAtlasPtr Fonts => ref _ptr->Fonts;
    public ref nint BackendPlatformUserData => ref _ptr->BackendPlatformUserData;
    public ref float2 MousePos => ref _ptr->MousePos;
    public ref float2 MouseDelta => ref _ptr->MouseDelta;
    public ref Bool8 KeyShift => ref _ptr->KeyShift;
    public ref Bool8 KeyAlt => ref _ptr->KeyAlt;

    // Input events are applied to the IO state as they come.
    public void AddMousePosEvent(float x, float y) => ImGui.PInvoke.ImGuiIO_AddMousePosEvent(_ptr, x, y);
    public void AddMouseButtonEvent(int button, bool down) => ImGui.PInvoke.ImGuiIO_AddMouseButtonEvent(_ptr, button, down);
    public void AddKeyEvent(ImGuiKey key, bool down) => ImGui.PInvoke.ImGuiIO_AddKeyEvent(_ptr, key, down);
}

public unsafe partial struct ImGuiStylePtr
{
    public ref float Alpha => ref Ptr->Alpha;
    public ref float2 WindowPadding => ref Ptr->WindowPadding;
    public ref float2 FramePadding => ref Ptr->FramePadding;
    public ref float2 ItemSpacing => ref Ptr->ItemSpacing;
    public ref float ScrollbarSize => ref Ptr->ScrollbarSize;
}

public unsafe partial struct ImGuiViewportPtr
{
    public ref ImGuiID ID => ref Ptr->ID;
    public ref float2 Pos => ref Ptr->Pos;
    public ref float2 Size => ref Ptr->Size;
    public ref float2 WorkSize => ref Ptr->WorkSize;

    public float2 GetCenter() => Ptr->Pos + Ptr->Size * 0.5f;
}
