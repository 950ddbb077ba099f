/*
 * Older ImGui call shapes are kept working here by forwarding each one to the newer API. Each
 * method turns its old arguments into the newer parameter set, filling the parameters the old
 * shape lacked with fixed values, and returns whatever the newer call returns. The methods are
 * independent: they hold no state and need no particular call order.
 */
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi.Extensions;

// This extension class is designed to serve as a shim for backwards compatibility with
// deprecated functions. These will likely be renamed or removed in a future version of
// Dear ImGui or Ellatix.ImGui.
public abstract class ImGuiCompatibilityEx : ImGui
{
    #region ImGui 1.92.6

    #region InputText

    [Obsolete("InputText(ref string) is obsolete, use the ImInputString overload instead.")]
    public static bool InputText(ImString label, ref string input, uint maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None, ImGuiInputTextCallback? callback = null, nint userData = default)
    {
        // The managed string is copied into an input buffer sized by maxLength, because the newer
        // InputText overload edits a buffer rather than a string.
        var text = new ImInputString((int)maxLength, input);
        var changed = InputText(label, text, flags, callback, userData);
        // The caller's string is replaced only when the widget reports a change, so an untouched
        // field keeps its original string reference.
        if (changed)
            input = text.ToString();
        return changed;
    }

    #endregion

    #region MenuItems

    [Obsolete("use the MenuItem(\"label\", selected: selected) syntax instead.")]
    public static bool MenuItem(ImString label, bool selected_obsolete)
    {
        // The old two-argument shape had no shortcut and no enabled flag, so it passes an empty
        // shortcut and enabled = true.
        ImString shortcut = default;
        var selected = selected_obsolete;
        var enabled = true;
        return ImGui.MenuItem(label, shortcut, selected, enabled);
    }

    [Obsolete("use the MenuItem(\"label\", selected: selected, enabled: enabled) syntax instead.")]
    public static bool MenuItem(ImString label, bool selected_obsolete, bool enabled_obsolete)
    {
        // Same as above, except the caller's enabled value is forwarded instead of true.
        ImString shortcut = default;
        var selected = selected_obsolete;
        var enabled = enabled_obsolete;
        return ImGui.MenuItem(label, shortcut, selected, enabled);
    }

    #endregion

    #region BeginChild

    [Obsolete("use the BeginChild(\"id\", childFlags: childFlags) syntax instead.")]
    public static bool BeginChild(ImString strId, ImGuiChildFlags childFlags_obsolete)
    {
        // The newer BeginChild call receives a null size and ImGuiWindowFlags.None alongside the
        // given child flags.
        float2? size = null;
        var childFlags = childFlags_obsolete;
        ImGuiWindowFlags windowFlags = ImGuiWindowFlags.None;
        return ImGui.BeginChild(strId, size, childFlags, windowFlags);
    }

    [Obsolete("use the BeginChild(\"id\", windowFlags: windowFlags) syntax instead.")]
    public static bool BeginChild(ImString strId, float2? size, ImGuiWindowFlags windowFlags_obsolete)
    {
        // Here the roles are swapped: the window flags come from the caller and the child flags
        // are None.
        var childFlags = ImGuiChildFlags.None;
        var windowFlags = windowFlags_obsolete;
        return ImGui.BeginChild(strId, size, childFlags, windowFlags);
    }

    [Obsolete("Use Ellatix.ImGuiApi.Internal.ImGui.GetCurrentWindow()")]
    public new static ImGuiWindowPtr GetCurrentWindow() => ImGui.Internal.GetCurrentWindow();

    #endregion

    #region TextUnformatted

    [Obsolete("use ImGui.Text() instead.")]
    public new static void TextUnformatted(ImString text) => Text(text);

    #endregion

    #region Images

    [Obsolete("use ImageWithBg(ImTextureRef, tintColor: color)")]
    public static void Image(ImTextureID user_texture_id, float2 image_size, float4? tint_col = null)
    {
        // The raw texture ID is wrapped in an ImTextureRef. ImageWithBg then receives null UVs and
        // a null background colour, with the tint passed as its last argument.
        var texRef = new ImTextureRef(user_texture_id);
        var col = tint_col;
        var uv0 = (float2?)null;
        var uv1 = (float2?)null;
        var bg_col = (float4?)null;
        ImageWithBg(texRef, image_size, uv0, uv1, bg_col, col);
    }

    [Obsolete("use ImTextureRef overload")]
    public static void Image(ImTextureID user_texture_id, float2 image_size, float2 uv0, float2 uv1)
    {
        // After wrapping the ID, this calls the ImTextureRef overload of Image with the same size
        // and UVs.
        var texRef = new ImTextureRef(user_texture_id);
        Image(texRef, image_size, uv0, uv1);
    }

    #endregion

    #region Font scaling

    [Obsolete("PushFont() API now has a REQUIRED size parameter", false,
        UrlFormat = "https://github.com/ocornut/imgui/releases/tag/v1.92.0#:~:text=PushFont()%20API%20now%20has%20a%20REQUIRED%20size%20parameter")]
    public new static void PushFont(ImFontPtr font)
    {
        // The font's LegacySize stands in for the size argument that PushFont now requires.
        ImGui.PushFont(font, font.LegacySize);
    }

    #endregion

    #endregion
}
