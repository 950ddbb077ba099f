using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal;

namespace Ellatix.ImGuiApi;

public abstract unsafe partial class ImGui
{
    /// <summary>
    /// Functions of ImGui's internal API (imgui_internal.h).
    /// </summary>
    public abstract partial class Internal : ImGui
    {
        public static ImGuiWindowPtr GetCurrentWindow() => PInvoke.GetCurrentWindow();

        public new unsafe partial class PInvoke : ImGui.PInvoke
        {
            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetCurrentWindow")]
            public static partial ImGuiWindow* GetCurrentWindow();
        }
    }
}
