/*
 * Holds the native library name, "imgui", shared within this assembly.
 */
namespace Ellatix.ImGuiApi;

public static unsafe class Interop
{
    internal const string LibraryName = "imgui";
}
