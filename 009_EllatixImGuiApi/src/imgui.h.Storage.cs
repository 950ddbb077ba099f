using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// A view of Data up to DataEnd, owned by the table that holds it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImSpan<T> where T : unmanaged
{
    public T* Data;
    public T* DataEnd;
}

/// <summary>
/// Items in Buf, found by ID through Map; freed slots chain from FreeIdx.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImPool<T> where T : unmanaged
{
    public ImVector<T> Buf;
    public ImGuiStorage Map;
    public int FreeIdx;
    public int AliveCount;
}

/// <summary>
/// Variable-size entries of T packed one after another in Buf, each after its 4-byte size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImChunkStream<T> where T : unmanaged
{
    public ImVector<byte> Buf;
}

/// <summary>
/// Blocks of T that never move once allocated, so pointers to items stay valid while it grows.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImStableVector<T> where T : unmanaged
{
    public int Size;
    public int Capacity;
    public ImVector<nint> Blocks;
}

/// <summary>
/// One bit per named key (155 keys in five 32-bit words).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImBitArrayForNamedKeys
{
    public fixed uint Storage[5];
}

/// <summary>
/// Data shared by every draw list of a context (tables of circle points, font, clip rect); only
/// its size matters here.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 568)]
public struct ImDrawListSharedData
{
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImDrawListSharedDataPtr(ImDrawListSharedData* ptr) : INullable
{
    private ImDrawListSharedData* _ptr = ptr;
    public ImDrawListSharedData* Ptr => _ptr;
    public bool IsNull() => _ptr == null;
    public static implicit operator ImDrawListSharedDataPtr(ImDrawListSharedData* ptr) => new(ptr);
    public static implicit operator ImDrawListSharedData*(ImDrawListSharedDataPtr wrapper) => wrapper.Ptr;
}

/// <summary>
/// The two layers of draw lists a viewport gathers before they are flattened into its draw data.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImDrawDataBuilder
{
    public ImDrawDataBuilderLayers Layers;
    public ImVector<ImDrawListPtr> LayerData1;
}

/// <summary>
/// The text edit state of the active InputText; its content is native only.
/// </summary>
public struct ImStbTexteditState
{
}

/// <summary>
/// A C FILE* handle.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImFileHandle
{
    public nint Handle;
}

/// <summary>
/// Index and generation of an atlas rectangle packed into one int.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImFontAtlasRectId
{
    public int Value;
}

/// <summary>
/// A docking change queued during the frame and applied at its end.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ImGuiDockRequest
{
    public ImGuiDockRequestType Type;
    public nint DockTargetWindow;
    public nint DockTargetNode;
    public nint DockPayload;
    public ImGuiDir DockSplitDir;
    public float DockSplitRatio;
    public Bool8 DockSplitOuter;
    public nint UndockTargetWindow;
    public nint UndockTargetNode;
}
