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
