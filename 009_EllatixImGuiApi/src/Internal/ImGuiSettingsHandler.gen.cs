using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Eight 8-byte slots at offsets 0 to 64 give the size of 72. The callback fields hold raw native
/// function addresses typed as nint, so the signature written on each field is what the native side
/// assumes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiSettingsHandler
{
    /// <summary>
    /// Short description stored in .ini file. Disallowed characters: '[' ']'
    /// </summary>
    [FieldOffset(0)] public Ptr<byte> TypeName;
    /// <summary>
    /// == ImHashStr(TypeName)
    /// </summary>
    [FieldOffset(8)] public ImGuiID TypeHash;
    /// <summary>
    /// void ClearAllFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler)
    /// </summary>
    [FieldOffset(16)] public nint ClearAllFn;
    /// <summary>
    /// void ReadInitFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler)  // Read: Called before reading (in registration order)
    /// </summary>
    [FieldOffset(24)] public nint ReadInitFn;
    /// <summary>
    /// void* ReadOpenFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler, const char* name)  // Read: Called when entering into a new ini entry e.g. "[Window][Name]"
    /// </summary>
    [FieldOffset(32)] public nint ReadOpenFn;
    /// <summary>
    /// void ReadLineFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler, void* entry, const char* line)  // Read: Called for every line of text within an ini entry
    /// </summary>
    [FieldOffset(40)] public nint ReadLineFn;
    /// <summary>
    /// void ApplyAllFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler)  // Read: Called after reading (in registration order)
    /// </summary>
    [FieldOffset(48)] public nint ApplyAllFn;
    /// <summary>
    /// void WriteAllFn(ImGuiContext* ctx, ImGuiSettingsHandler* handler, ImGuiTextBuffer* out_buf)  // Write: Output every entries into 'out_buf'
    /// </summary>
    [FieldOffset(56)] public nint WriteAllFn;
    /// <summary>
    /// This is an opaque pointer-sized value. Nothing here reads or owns what it points to.
    /// </summary>
    [FieldOffset(64)] public nint UserData;

    /// <summary>
    /// Leaves every callback address at 0 and TypeName at its default, so any callback the native
    /// side will invoke must be assigned before the handler is registered.
    /// </summary>
    public ImGuiSettingsHandler()
    {
        TypeName = default;
        TypeHash = default;
        ClearAllFn = 0;
        ReadInitFn = 0;
        ReadOpenFn = 0;
        ReadLineFn = 0;
        ApplyAllFn = 0;
        WriteAllFn = 0;
        UserData = 0;
    }
}
