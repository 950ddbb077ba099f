using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The channel structure.
/// </summary>
/// <param name="_CmdBuffer"> Draw commands in this channel. </param>
/// <param name="_IdxBuffer"> Draw indices in this channel. </param>
[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ImDrawChannel
{
    /// <summary>
    /// Draw commands in this channel.
    /// </summary>
    [FieldOffset(0)]
    public ImVector<ImDrawCmd> _CmdBuffer = default;

    /// <summary>
    /// Draw indices in this channel.
    /// </summary>
    [FieldOffset(16)]
    public ImVector<ushort> _IdxBuffer = default;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawChannel"/> struct.
    /// </summary>
    public ImDrawChannel()
    {
    }
} // ImDrawChannel

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawChannel" />.
/// </summary>
public unsafe struct ImDrawChannelPtr : INullable
{
    /// <summary>
    /// Raw pointer into native memory; this wrapper never owns, allocates or frees it, so the
    /// pointed-to channel must outlive every copy of the wrapper.
    /// </summary>
    private ImDrawChannel* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawChannelPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawChannelPtr(ImDrawChannel* ptr)
    {
        // Null is accepted and stored as is; callers test IsNull before dereferencing through Ptr.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawChannel* Ptr
    {
        // The pointer is returned unchanged and may be null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit in both directions, so native pointers and wrappers mix freely; nothing is checked,
    /// including null.
    /// </summary>
    public static implicit operator ImDrawChannelPtr(ImDrawChannel* ptr) => new ImDrawChannelPtr(ptr);
    public static implicit operator ImDrawChannel*(ImDrawChannelPtr wrapper) => wrapper.Ptr;
} // ImDrawChannelPtr

/// <summary>
/// The draw command structure.
/// </summary>
/// <param name="ClipRect"> 4 floats = ClipRect.X, ClipRect.Y, ClipRect.Z, ClipRect.W: Clipping rectangle (x1, y1, x2, y2). Subtract ImDrawData->DisplayPos to get clipping rectangle in "viewport" coordinates. </param>
/// <param name="TexRef"> Reference to a font/image texture. Use GetTexID() to obtain the texture identifier. </param>
/// <param name="VtxOffset"> Start offset in vertex buffer. </param>
/// <param name="IdxOffset"> Start offset in index buffer. </param>
/// <param name="ElemCount"> Number of indices (multiple of 3) to be rendered as triangles. Vertices are stored in the callee ImDrawList's vtx_buffer[] array, indices in idx_buffer[]. </param>
/// <param name="UserCallback"> If != 0, call the function instead of rendering the vertices. clip_rect and texture_id will be set normally. </param>
/// <param name="UserCallbackData"> The draw callback code can access this. </param>
/// <param name="UserCallbackDataSize"> Size of callback data stored in the draw list's buffer. </param>
/// <param name="UserCallbackDataOffset"> Offset of callback data stored in the draw list's buffer. </param>
[StructLayout(LayoutKind.Explicit, Size = 72)]
public struct ImDrawCmd
{
    /// <summary>
    /// 4 floats = ClipRect.X, ClipRect.Y, ClipRect.Z, ClipRect.W: Clipping rectangle (x1, y1, x2, y2). Subtract ImDrawData->DisplayPos to get clipping rectangle in "viewport" coordinates.
    /// </summary>
    [FieldOffset(0)]
    public float4 ClipRect = default;

    /// <summary>
    /// Reference to a font/image texture. Use GetTexID() to obtain the texture identifier.
    /// </summary>
    [FieldOffset(16)]
    public ImTextureRef TexRef = default;

    /// <summary>
    /// Start offset in vertex buffer.
    /// </summary>
    [FieldOffset(32)]
    public uint VtxOffset = default;

    /// <summary>
    /// Start offset in index buffer.
    /// </summary>
    [FieldOffset(36)]
    public uint IdxOffset = default;

    /// <summary>
    /// Number of indices (multiple of 3) to be rendered as triangles. Vertices are stored in the callee ImDrawList's vtx_buffer[] array, indices in idx_buffer[].
    /// </summary>
    [FieldOffset(40)]
    public uint ElemCount = 0; // Number of indices (multiple of 3) to be rendered as triangles. Vertices are stored in the callee ImDrawList's vtx_buffer[] array, indices in idx_buffer[].

    /// <summary>
    /// If != 0, call the function instead of rendering the vertices. clip_rect and texture_id will be set normally.
    /// </summary>
    [FieldOffset(48)]
    public nint UserCallback = default;

    /// <summary>
    /// The draw callback code can access this.
    /// </summary>
    [FieldOffset(56)]
    public nint UserCallbackData = default; // The draw callback code can access this.

    /// <summary>
    /// Size of callback data stored in the draw list's buffer.
    /// </summary>
    [FieldOffset(64)]
    public int UserCallbackDataSize = default;

    /// <summary>
    /// Offset of callback data stored in the draw list's buffer.
    /// </summary>
    [FieldOffset(68)]
    public int UserCallbackDataOffset = default;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawCmd"/> struct.
    /// </summary>
    public ImDrawCmd()
    {
    }
    /// <summary>
    /// <para>Returns the texture identifier this command refers to.</para>
    /// </summary>
    public ImTextureID GetTexID()
    {
        // A texture held by data takes precedence over the raw identifier in TexRef; the
        // identifier field is read only when no texture data is attached.
        if (!TexRef._TexData.IsNull())
        {
            // The identifier is read from the texture data at call time, so a backend that assigns
            // it later through SetTexID is seen by every command pointing at that texture.
            ImTextureID res = TexRef._TexData.TexID;
            // An invalid identifier here means the texture data was never uploaded; the assert
            // reports it, and the invalid value is still returned when the assert does not stop
            // execution.
            ImGui.Assert((res != ImTextureID.Invalid), "ImDrawCmd is referring to ImTextureData that wasn't uploaded to graphics system. Backend must call ImTextureData::SetTexID() after handling ImTextureStatus_WantCreate request!");
            return res;
        }
        else
        {
            // With no texture data attached, the identifier stored directly in the reference is
            // returned unchecked, so an invalid value passes through to the renderer as is.
            return TexRef._TexID;
        }
    }
} // ImDrawCmd

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawCmd" />.
/// </summary>
public unsafe struct ImDrawCmdPtr : INullable
{
    /// <summary>
    /// Raw pointer to a native draw command; copies of the wrapper share the same command, so
    /// writes through one are seen by all.
    /// </summary>
    private ImDrawCmd* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawCmdPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawCmdPtr(ImDrawCmd* ptr)
    {
        // Null is stored without complaint; dereferencing it is left to the caller.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawCmd* Ptr
    {
        // The pointer is handed back unchanged, null included.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Both conversions are implicit and unchecked, so a null pointer becomes a wrapper whose
    /// IsNull returns true.
    /// </summary>
    public static implicit operator ImDrawCmdPtr(ImDrawCmd* ptr) => new ImDrawCmdPtr(ptr);
    public static implicit operator ImDrawCmd*(ImDrawCmdPtr wrapper) => wrapper.Ptr;
} // ImDrawCmdPtr

/// <summary>
/// The draw command header structure. (sizeof == 40 bytes)
/// </summary>
/// <param name="ClipRect"> 4 floats = ClipRect.X, ClipRect.Y, ClipRect.Z, ClipRect.W: Clipping rectangle. </param>
/// <param name="TexRef"> Reference to a font/image texture. </param>
/// <param name="VtxOffset"> Start offset in vertex buffer. </param>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct ImDrawCmdHeader
{
    /// <summary>
    /// 4 floats = ClipRect.X, ClipRect.Y, ClipRect.Z, ClipRect.W: Clipping rectangle.
    /// </summary>
    [FieldOffset(0)]
    public float4 ClipRect = default;

    /// <summary>
    /// Reference to a font/image texture.
    /// </summary>
    [FieldOffset(16)]
    public ImTextureRef TexRef = default;

    /// <summary>
    /// Start offset in vertex buffer.
    /// </summary>
    [FieldOffset(32)]
    public uint VtxOffset = 0; // Start offset in vertex buffer.

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawCmdHeader"/> struct.
    /// </summary>
    public ImDrawCmdHeader()
    {
    }
} // ImDrawCmdHeader

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawCmdHeader" />.
/// </summary>
public unsafe struct ImDrawCmdHeaderPtr : INullable
{
    /// <summary>
    /// Raw pointer to a native command header; the header's 40-byte layout must match the native
    /// struct for reads through this pointer to land on the right fields.
    /// </summary>
    private ImDrawCmdHeader* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawCmdHeaderPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawCmdHeaderPtr(ImDrawCmdHeader* ptr)
    {
        // Null is stored as is; no validation happens here.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawCmdHeader* Ptr
    {
        // Returns the stored pointer unchanged, possibly null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit conversions in both directions; no null check is made.
    /// </summary>
    public static implicit operator ImDrawCmdHeaderPtr(ImDrawCmdHeader* ptr) => new ImDrawCmdHeaderPtr(ptr);
    public static implicit operator ImDrawCmdHeader*(ImDrawCmdHeaderPtr wrapper) => wrapper.Ptr;
} // ImDrawCmdHeaderPtr

/// <summary>
/// Draw data for a frame, made of the draw lists to render.
/// </summary>
/// <param name="Valid"> Only valid after Render() + NewFrame(), until the next call to Render(). </param>
/// <param name="CmdListsCount"> Number of ImDrawList* to render. </param>
/// <param name="TotalIdxCount"> For convenience, sum of all ImDrawList's IdxBuffer.Size. </param>
/// <param name="TotalVtxCount"> For convenience, sum of all ImDrawList's VtxBuffer.Size. </param>
/// <param name="CmdLists"> Array of ImDrawList* to render. ImDrawLists are owned by ImGuiContext and only pointed to from here. </param>
/// <param name="DisplayPos"> Top-left position of the viewport to render (== top-left of the orthogonal projection matrix to use) (== GetMainViewport()-&gt;Pos for the main viewport). </param>
/// <param name="DisplaySize"> Size of the viewport to render (== GetMainViewport()-&gt;Size for the main viewport). </param>
/// <param name="FramebufferScale"> Amount of pixels for each unit of DisplaySize. Based on io.DisplayFramebufferScale. Generally (1,1) on normal display, (2,2) on OSX with Retina display. </param>
/// <param name="OwnerViewport"> Viewport carrying the ImDrawData instance, might be of use to the renderer (generally not). </param>
/// <param name="Textures"> List of textures to update. May be overridden or set to NULL if you want to manually update textures. </param>
[StructLayout(LayoutKind.Explicit, Size = 72)]
public struct ImDrawData
{
    /// <summary>
    /// Only valid after Render() + NewFrame(), until the next call to Render().
    /// </summary>
    [FieldOffset(0)]
    public Bool8 Valid = false;

    /// <summary>
    /// Number of ImDrawList* to render.
    /// </summary>
    [FieldOffset(4)]
    public int CmdListsCount = 0;

    /// <summary>
    /// For convenience, sum of all ImDrawList's IdxBuffer.Size.
    /// </summary>
    [FieldOffset(8)]
    public int TotalIdxCount = 0;

    /// <summary>
    /// For convenience, sum of all ImDrawList's VtxBuffer.Size.
    /// </summary>
    [FieldOffset(12)]
    public int TotalVtxCount = 0;

    /// <summary>
    /// Array of ImDrawList* to render. ImDrawLists are owned by ImGuiContext and only pointed to from here.
    /// </summary>
    [FieldOffset(16)]
    public ImVector<ImDrawListPtr> CmdLists = default;

    /// <summary>
    /// Top-left position of the viewport to render (== top-left of the orthogonal projection matrix to use) (== GetMainViewport()-&gt;Pos for the main viewport).
    /// </summary>
    [FieldOffset(32)]
    public float2 DisplayPos = default;

    /// <summary>
    /// Size of the viewport to render (== GetMainViewport()-&gt;Size for the main viewport).
    /// </summary>
    [FieldOffset(40)]
    public float2 DisplaySize = default;

    /// <summary>
    /// Amount of pixels for each unit of DisplaySize. Based on io.DisplayFramebufferScale. Generally (1,1) on normal display, (2,2) on OSX with Retina display.
    /// </summary>
    [FieldOffset(48)]
    public float2 FramebufferScale = default;

    /// <summary>
    /// Viewport carrying the ImDrawData instance, might be of use to the renderer (generally not).
    /// </summary>
    [FieldOffset(56)]
    public ImGuiViewportPtr OwnerViewport = default;

    /// <summary>
    /// List of textures to update. May be overridden or set to NULL if you want to manually update textures.
    /// </summary>
    [FieldOffset(64)]
    public Ptr<ImVector<ImTextureDataPtr>> Textures = default;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawData"/> struct.
    /// </summary>
    public ImDrawData()
    {
    }
} // ImDrawData

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawData" />.
/// </summary>
public unsafe struct ImDrawDataPtr : INullable
{
    /// <summary>
    /// Raw pointer to frame draw data; the struct's contents change on each render, so data read
    /// through it belongs to one frame only.
    /// </summary>
    private ImDrawData* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawDataPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawDataPtr(ImDrawData* ptr)
    {
        // Null is accepted; callers check IsNull before reading the draw data.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawData* Ptr
    {
        // The stored pointer is returned unchanged and may be null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit, unchecked conversions; a null native pointer gives a null wrapper rather than an
    /// error.
    /// </summary>
    public static implicit operator ImDrawDataPtr(ImDrawData* ptr) => new ImDrawDataPtr(ptr);
    public static implicit operator ImDrawData*(ImDrawDataPtr wrapper) => wrapper.Ptr;
} // ImDrawDataPtr

/// <summary>
/// Draw command list. Each dear imgui window contains a draw list; ImGui::GetWindowDrawList() returns it.
/// </summary>
/// <param name="CmdBuffer"> Draw commands. Typically 1 command = 1 GPU draw call, unless the command is a callback. </param>
/// <param name="IdxBuffer"> Index buffer. Each command consumes ImDrawCmd::ElemCount of those. </param>
/// <param name="VtxBuffer"> Vertex buffer. </param>
/// <param name="Flags"> Flags, you may poke into these to adjust anti-aliasing settings per-primitive. </param>
/// <param name="_VtxCurrentIdx"> [Internal] Generally == VtxBuffer.Size unless we are past 64K vertices, in which case this gets reset to 0. </param>
/// <param name="_Data"> Pointer to shared draw data (you can use ImGui::GetDrawListSharedData() to get the one from current ImGui context). </param>
/// <param name="_VtxWritePtr"> [Internal] point within VtxBuffer.Data after each add command (to avoid using the ImVector&lt;&gt; operators too much). </param>
/// <param name="_IdxWritePtr"> [Internal] point within IdxBuffer.Data after each add command (to avoid using the ImVector&lt;&gt; operators too much). </param>
/// <param name="_Path"> [Internal] current path building. </param>
/// <param name="_CmdHeader"> [Internal] template of active commands. Fields should match those of CmdBuffer.back(). </param>
/// <param name="_Splitter"> [Internal] for channels api (note: prefer using your own persistent instance of ImDrawListSplitter!). </param>
/// <param name="_ClipRectStack"> [Internal] </param>
/// <param name="_TextureStack"> [Internal] </param>
/// <param name="_CallbacksDataBuf"> [Internal] </param>
/// <param name="_FringeScale"> [Internal] anti-alias fringe is scaled by this value, this helps to keep things sharp while zooming at vertex buffer content. </param>
/// <param name="_OwnerName"> Pointer to owner window's name for debugging. </param>
[StructLayout(LayoutKind.Explicit, Size = 224)]
public struct ImDrawList
{
    /// <summary>
    /// Draw commands. Typically 1 command = 1 GPU draw call, unless the command is a callback.
    /// </summary>
    [FieldOffset(0)]
    public ImVector<ImDrawCmd> CmdBuffer = default;

    /// <summary>
    /// Index buffer. Each command consumes ImDrawCmd::ElemCount of those.
    /// </summary>
    [FieldOffset(16)]
    public ImVector<ushort> IdxBuffer = default; // Index buffer. Each command consumes ImDrawCmd::ElemCount of those.

    /// <summary>
    /// Vertex buffer.
    /// </summary>
    [FieldOffset(32)]
    public ImVector<ImDrawVert> VtxBuffer = default;

    /// <summary>
    /// Flags, you may poke into these to adjust anti-aliasing settings per-primitive.
    /// </summary>
    [FieldOffset(48)]
    public ImDrawListFlags Flags = default;

    /// <summary>
    /// [Internal] Generally == VtxBuffer.Size unless we are past 64K vertices, in which case this gets reset to 0.
    /// </summary>
    [FieldOffset(52)]
    public uint _VtxCurrentIdx; // [Internal] Generally == VtxBuffer.Size unless we are past 64K vertices, in which case this gets reset to 0.

    /// <summary>
    /// Pointer to shared draw data (you can use ImGui::GetDrawListSharedData() to get the one from current ImGui context).
    /// </summary>
    [FieldOffset(56)]
    public ImDrawListSharedDataPtr _Data; // Pointer to shared draw data (you can use ImGui::GetDrawListSharedData() to get the one from current ImGui context).

    /// <summary>
    /// [Internal] point within VtxBuffer.Data after each add command (to avoid using the ImVector&lt;&gt; operators too much).
    /// </summary>
    [FieldOffset(64)]
    public ImDrawVertPtr _VtxWritePtr; // [Internal] point within VtxBuffer.Data after each add command (to avoid using the ImVector<> operators too much).

    /// <summary>
    /// [Internal] point within IdxBuffer.Data after each add command (to avoid using the ImVector&lt;&gt; operators too much).
    /// </summary>
    [FieldOffset(72)]
    public Ptr<ushort> _IdxWritePtr; // [Internal] point within IdxBuffer.Data after each add command (to avoid using the ImVector<> operators too much).

    /// <summary>
    /// [Internal] current path building.
    /// </summary>
    [FieldOffset(80)]
    public ImVector<float2> _Path = default; // [Internal] current path building.

    /// <summary>
    /// [Internal] template of active commands. Fields should match those of CmdBuffer.back().
    /// </summary>
    [FieldOffset(96)]
    public ImDrawCmdHeader _CmdHeader = default;

    /// <summary>
    /// [Internal] for channels api (note: prefer using your own persistent instance of ImDrawListSplitter!).
    /// </summary>
    [FieldOffset(136)]
    public ImDrawListSplitter _Splitter = default; // [Internal] for channels api (note: prefer using your own persistent instance of ImDrawListSplitter!).

    /// <summary>
    /// [Internal]
    /// </summary>
    [FieldOffset(160)]
    public ImVector<float4> _ClipRectStack = default; // [Internal]

    /// <summary>
    /// [Internal]
    /// </summary>
    [FieldOffset(176)]
    public ImVector<ImTextureRef> _TextureStack = default; // [Internal]

    /// <summary>
    /// [Internal]
    /// </summary>
    [FieldOffset(192)]
    public ImVector<byte> _CallbacksDataBuf = default; // [Internal]

    /// <summary>
    /// [Internal] anti-alias fringe is scaled by this value, this helps to keep things sharp while zooming at vertex buffer content.
    /// </summary>
    [FieldOffset(208)]
    public float _FringeScale = default; // [Internal] anti-alias fringe is scaled by this value, this helps to keep things sharp while zooming at vertex buffer content.

    /// <summary>
    /// Pointer to owner window's name for debugging.
    /// </summary>
    [FieldOffset(216)]
    public Ptr<byte> _OwnerName = default; // Pointer to owner window's name for debugging.

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawList"/> struct.
    /// </summary>
    public ImDrawList()
    {
    }
} // ImDrawList

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawList" />.
/// </summary>
public unsafe partial struct ImDrawListPtr : INullable
{
    /// <summary>
    /// Raw pointer to a draw list; each CmdLists entry in the draw data is one of these, and the
    /// wrapper never frees the list.
    /// </summary>
    private ImDrawList* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawListPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawListPtr(ImDrawList* ptr)
    {
        // Null is stored as is; nothing here validates the address.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawList* Ptr
    {
        // Returns the stored pointer unchanged, possibly null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit both ways, letting CmdLists entries be used as native pointers directly; no null
    /// check is done.
    /// </summary>
    public static implicit operator ImDrawListPtr(ImDrawList* ptr) => new ImDrawListPtr(ptr);
    public static implicit operator ImDrawList*(ImDrawListPtr wrapper) => wrapper.Ptr;
} // ImDrawListPtr

/// <summary>
/// the draw list splitter structure.
/// </summary>
/// <param name="_Current"> Current channel number (0). </param>
/// <param name="_Count"> User channels count. </param>
/// <param name="_Channels"> Draw channels. </param>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ImDrawListSplitter
{
    /// <summary>
    /// Current channel number (0).
    /// </summary>
    [FieldOffset(0)]
    public int _Current = 0;

    /// <summary>
    /// User channels count.
    /// </summary>
    [FieldOffset(4)]
    public int _Count = 0; // User channels count.

    /// <summary>
    /// Draw channels.
    /// </summary>
    [FieldOffset(8)]
    public ImVector<ImDrawChannel> _Channels = default; // Draw channels.

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawListSplitter"/> struct.
    /// </summary>
    public ImDrawListSplitter()
    {
    }
} // ImDrawListSplitter

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawListSplitter" />.
/// </summary>
public unsafe struct ImDrawListSplitterPtr : INullable
{
    /// <summary>
    /// Raw pointer to a splitter; the wrapper does not own the channels vector it points at.
    /// </summary>
    private ImDrawListSplitter* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawListSplitterPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawListSplitterPtr(ImDrawListSplitter* ptr)
    {
        // Null is accepted and stored unchanged.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawListSplitter* Ptr
    {
        // The pointer is handed back as stored, null included.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Both conversions are implicit and unchecked.
    /// </summary>
    public static implicit operator ImDrawListSplitterPtr(ImDrawListSplitter* ptr) => new ImDrawListSplitterPtr(ptr);
    public static implicit operator ImDrawListSplitter*(ImDrawListSplitterPtr wrapper) => wrapper.Ptr;
} // ImDrawListSplitterPtr

/// <summary>
/// A single vertex (20 bytes by default, override layout with IMGUI_OVERRIDE_DRAWVERT_STRUCT_LAYOUT)
/// </summary>
/// <param name="pos"> Position (2 floats). </param>
/// <param name="uv"> UV Coordinates (2 floats). </param>
/// <param name="col"> 8-bit color (ABGR). </param>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct ImDrawVert
{
    /// <summary>
    /// Position (2 floats).
    /// </summary>
    [FieldOffset(0)]
    public float2 pos = default; // Position (2 floats).

    /// <summary>
    /// UV Coordinates (2 floats).
    /// </summary>
    [FieldOffset(8)]
    public float2 uv = default; // UV Coordinates (2 floats).

    /// <summary>
    /// 8-bit color (ABGR).
    /// </summary>
    [FieldOffset(16)]
    public uint col = default; // 8-bit color (ABGR).

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawVert"/> struct.
    /// </summary>
    public ImDrawVert()
    {
    }
} // ImDrawVert

/// <summary>
/// Represents a pointer to an instance of <see cref="ImDrawVert" />.
/// </summary>
public unsafe struct ImDrawVertPtr : INullable
{
    /// <summary>
    /// Raw pointer into a vertex buffer; pointer arithmetic on the native pointer steps in 20-byte
    /// units, matching the explicit size of ImDrawVert.
    /// </summary>
    private ImDrawVert* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImDrawVertPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImDrawVertPtr(ImDrawVert* ptr)
    {
        // Null is stored without validation.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImDrawVert* Ptr
    {
        // Returns the stored pointer unchanged; it may point past the last written vertex, as the
        // draw list's write cursor does.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit and unchecked both ways, so the draw list's write cursor field converts straight to
    /// a native vertex pointer.
    /// </summary>
    public static implicit operator ImDrawVertPtr(ImDrawVert* ptr) => new ImDrawVertPtr(ptr);
    public static implicit operator ImDrawVert*(ImDrawVertPtr wrapper) => wrapper.Ptr;
} // ImDrawVertPtr

/// <summary>
/// Font runtime data.
/// </summary>
/// <param name="LastBaked"> Cache last bound baked. </param>
/// <param name="ContainerAtlas"> What we has been loaded into. </param>
/// <param name="Flags"> Font flags. </param>
/// <param name="CurrentRasterizerDensity"> Current rasterizer density for this font. </param>
/// <param name="FontId"> Unique identifier for the font. </param>
/// <param name="LegacySize"> Legacy font size. </param>
/// <param name="Sources"> Font input sources (where glyphs are imported from). </param>
/// <param name="EllipsisChar"> Character used for ellipsis rendering. </param>
/// <param name="FallbackChar"> Character used if a glyph isn't found. </param>
/// <param name="Used8kPagesMap"> Store 1-bit for each block of 8K codepoints that has one active glyph. </param>
/// <param name="EllipsisAutoBake"> Set when the ellipsis character is auto-baked. </param>
/// <param name="RemapPairs"> Remapping pairs of characters. </param>
[StructLayout(LayoutKind.Explicit, Size = 96)]
public struct ImFont
{
    /// <summary>
    /// Cache last bound baked.
    /// </summary>
    [FieldOffset(0)]
    public ImFontBakedPtr LastBaked = default; // Cache last bound baked.

    /// <summary>
    /// What we has been loaded into.
    /// </summary>
    [FieldOffset(8)]
    public ImFontAtlasPtr ContainerAtlas = default; // What we has been loaded into.

    /// <summary>
    /// Font flags.
    /// </summary>
    [FieldOffset(16)]
    public ImFontFlags Flags = default; // Font flags.

    /// <summary>
    /// Current rasterizer density for this font.
    /// </summary>
    [FieldOffset(20)]
    public float CurrentRasterizerDensity = default;

    /// <summary>
    /// Unique identifier for the font.
    /// </summary>
    [FieldOffset(24)]
    public ImGuiID FontId = default; // Unique identifier for the font.

    /// <summary>
    /// Legacy font size.
    /// </summary>
    [FieldOffset(28)]
    public float LegacySize = 0; // Legacy font size.

    /// <summary>
    /// Font input sources (where glyphs are imported from).
    /// </summary>
    [FieldOffset(32)]
    public ImVector<ImFontConfigPtr> Sources = default; // Font input sources (where glyphs are imported from).

    /// <summary>
    /// Character used for ellipsis rendering.
    /// </summary>
    [FieldOffset(48)]
    public uint EllipsisChar = default; // Character used for ellipsis rendering.

    /// <summary>
    /// Character used if a glyph isn't found.
    /// </summary>
    [FieldOffset(52)]
    public uint FallbackChar = default;

    /// <summary>
    /// Store 1-bit for each block of 8K codepoints that has one active glyph.
    /// </summary>
    [FieldOffset(56)]
    public InlineArrays.byte_17 Used8kPagesMap = default; // Store 1-bit for each block of 8K codepoints that has one active glyph.

    /// <summary>
    /// Set when the ellipsis character is auto-baked.
    /// </summary>
    [FieldOffset(73)]
    public Bool8 EllipsisAutoBake = false; // Set when the ellipsis character is auto-baked.

    /// <summary>
    /// Remapping pairs of characters.
    /// </summary>
    [FieldOffset(80)]
    public ImGuiStorage RemapPairs = default; // Remapping pairs of characters.

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFont"/> struct.
    /// </summary>
    public ImFont()
    {
    }
} // ImFont

/// <summary>
/// Represents a pointer to an instance of <see cref="ImFont" />.
/// </summary>
public unsafe partial struct ImFontPtr : INullable
{
    /// <summary>
    /// Raw pointer to a font owned by its atlas; the font is destroyed with the atlas, so this
    /// pointer must not be used after that.
    /// </summary>
    private ImFont* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImFontPtr(ImFont* ptr)
    {
        // Null is stored as is; callers check IsNull before use.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImFont* Ptr
    {
        // The stored pointer is returned unchanged, possibly null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit conversions both ways with no null check.
    /// </summary>
    public static implicit operator ImFontPtr(ImFont* ptr) => new ImFontPtr(ptr);
    public static implicit operator ImFont*(ImFontPtr wrapper) => wrapper.Ptr;
} // ImFontPtr

/// <summary>
/// Font atlas, containing multiple fonts, and their rendered texture. Stores: texture, fonts, and font oversampling settings.
/// </summary>
/// <param name="Flags"> Build flags (see ImFontAtlasFlags_). </param>
/// <param name="TexDesiredFormat"> Desired texture format (uses ImTextureFormat values; default to RGBA32; but may be changed after construction). </param>
/// <param name="TexGlyphPadding"> Padding between glyphs within texture in pixels. </param>
/// <param name="TexMinWidth"> Minimum desired texture width. Must be a power of two. </param>
/// <param name="TexMinHeight"> Minimum desired texture height. Must be a power of two. </param>
/// <param name="TexMaxWidth"> Maximum desired texture width. Must be a power of two. </param>
/// <param name="TexMaxHeight"> Maximum desired texture height. Must be a power of two. </param>
/// <param name="UserData"> For use by bindings (e.g. C# binding could store its own data). </param>
/// <param name="TexRef"> Texture reference for the atlas texture. </param>
/// <param name="TexData"> Texture data for the current texture used when building. </param>
/// <param name="TexList"> List of textures used by the atlas. </param>
/// <param name="Locked"> Disable texture/fonts manipulation: lock mid-frame to catch user bad manipulation bugs. </param>
/// <param name="RendererHasTextures"> Set when the renderer backend supports texture updates. </param>
/// <param name="TexIsBuilt"> Set when texture was built matching current font input. </param>
/// <param name="TexPixelsUseColors"> Tell whether our texture data is known to use colors (rather than just alpha channel), in order to help backend select a format. </param>
/// <param name="TexUvScale"> = (1.0f/TexWidth, 1.0f/TexHeight). </param>
/// <param name="TexUvWhitePixel"> Texture coordinates for our atlas solid white area at last known font scale (solid white area is used to render filled shapes). </param>
/// <param name="Fonts"> Hold all loaded fonts. Fonts are added by AddFont(). Fonts are automatically destroyed when their owner atlas is. </param>
/// <param name="Sources"> Rasterizing configuration data for each font. Source are added by AddFont(). </param>
/// <param name="TexUvLines"> (Legacy) UVs for baked anti-aliased lines &amp; shapes. </param>
/// <param name="TexNextUniqueID"> Next value to be stored in TexData-&gt;UniqueID. </param>
/// <param name="FontNextUniqueID"> Next value for ImFont::FontId. </param>
/// <param name="DrawListSharedDatas"> List of ImDrawListSharedData using this atlas. </param>
/// <param name="Builder"> Opaque texture builder data. </param>
/// <param name="FontLoader"> Font loader opaque interface (see imgui_freetype.cpp for default one) </param>
/// <param name="FontLoaderName"> Font loader name (for display e.g. in About box) </param>
/// <param name="FontLoaderData"> Font backend opaque storage </param>
/// <param name="FontLoaderFlags"> Shared flags (for all fonts) for custom font loader. </param>
/// <param name="RefCount"> Number of contexts using this atlas. </param>
/// <param name="OwnerContext"> Context which own the atlas will be in charge of updating and destroying it. </param>
[StructLayout(LayoutKind.Explicit, Size = 736)]
public struct ImFontAtlas
{
    /// <summary>
    /// Build flags (see ImFontAtlasFlags_).
    /// </summary>
    [FieldOffset(0)]
    public ImFontAtlasFlags Flags = default; // Build flags (see ImFontAtlasFlags_).

    /// <summary>
    /// Desired texture format (uses ImTextureFormat values; default to RGBA32; but may be changed after construction).
    /// </summary>
    [FieldOffset(4)]
    public ImTextureFormat TexDesiredFormat = ImTextureFormat.RGBA32; // Desired texture format (uses ImTextureFormat values; default to RGBA32; but may be changed after construction).

    /// <summary>
    /// Padding between glyphs within texture in pixels.
    /// </summary>
    [FieldOffset(8)]
    public int TexGlyphPadding = 0; // Padding between glyphs within texture in pixels.

    /// <summary>
    /// Minimum desired texture width. Must be a power of two.
    /// </summary>
    [FieldOffset(12)]
    public int TexMinWidth = default;

    /// <summary>
    /// Minimum desired texture height. Must be a power of two.
    /// </summary>
    [FieldOffset(16)]
    public int TexMinHeight = default;

    /// <summary>
    /// Maximum desired texture width. Must be a power of two.
    /// </summary>
    [FieldOffset(20)]
    public int TexMaxWidth = default;

    /// <summary>
    /// Maximum desired texture height. Must be a power of two.
    /// </summary>
    [FieldOffset(24)]
    public int TexMaxHeight = default;

    /// <summary>
    /// For use by bindings (e.g. C# binding could store its own data).
    /// </summary>
    [FieldOffset(32)]
    public nint UserData = default;

    /// <summary>
    /// Texture reference for the atlas texture.
    /// </summary>
    [FieldOffset(40)]
    public ImTextureRef TexRef = default; // Texture reference for the atlas texture.

    /// <summary>
    /// Texture data for the current texture used when building.
    /// </summary>
    [FieldOffset(56)]
    public ImTextureDataPtr TexData = default; // Texture data for the current texture used when building.

    /// <summary>
    /// List of textures used by the atlas.
    /// </summary>
    [FieldOffset(64)]
    public ImVector<ImTextureDataPtr> TexList = default; // List of textures used by the atlas.

    /// <summary>
    /// Disable texture/fonts manipulation: lock mid-frame to catch user bad manipulation bugs.
    /// </summary>
    [FieldOffset(80)]
    public Bool8 Locked = false; // Disable texture/fonts manipulation: lock mid-frame to catch user bad manipulation bugs.

    /// <summary>
    /// Set when the renderer backend supports texture updates.
    /// </summary>
    [FieldOffset(81)]
    public Bool8 RendererHasTextures = false;

    /// <summary>
    /// Set when texture was built matching current font input.
    /// </summary>
    [FieldOffset(82)]
    public Bool8 TexIsBuilt = false; // Set when texture was built matching current font input.

    /// <summary>
    /// Tell whether our texture data is known to use colors (rather than just alpha channel), in order to help backend select a format.
    /// </summary>
    [FieldOffset(83)]
    public Bool8 TexPixelsUseColors = default;

    /// <summary>
    /// = (1.0f/TexWidth, 1.0f/TexHeight).
    /// </summary>
    [FieldOffset(84)]
    public float2 TexUvScale = default;

    /// <summary>
    /// Texture coordinates for our atlas solid white area at last known font scale (solid white area is used to render filled shapes).
    /// </summary>
    [FieldOffset(92)]
    public float2 TexUvWhitePixel = default;

    /// <summary>
    /// Hold all loaded fonts. Fonts are added by AddFont(). Fonts are automatically destroyed when their owner atlas is.
    /// </summary>
    [FieldOffset(104)]
    public ImVector<ImFontPtr> Fonts = default;

    /// <summary>
    /// Rasterizing configuration data for each font. Source are added by AddFont().
    /// </summary>
    [FieldOffset(120)]
    public ImVector<ImFontConfig> Sources = default;

    /// <summary>
    /// (Legacy) UVs for baked anti-aliased lines &amp; shapes.
    /// </summary>
    [FieldOffset(136)]
    public InlineArrays.float4_33 TexUvLines = default;

    /// <summary>
    /// Next value to be stored in TexData-&gt;UniqueID.
    /// </summary>
    [FieldOffset(664)]
    public int TexNextUniqueID = 0; // Next value to be stored in TexData->UniqueID.

    /// <summary>
    /// Next value for ImFont::FontId.
    /// </summary>
    [FieldOffset(668)]
    public int FontNextUniqueID = 0; // Next value for ImFont::FontId.

    /// <summary>
    /// List of ImDrawListSharedData using this atlas.
    /// </summary>
    [FieldOffset(672)]
    public ImVector<ImDrawListSharedDataPtr> DrawListSharedDatas = default; // List of ImDrawListSharedData using this atlas.

    /// <summary>
    /// Opaque texture builder data.
    /// </summary>
    [FieldOffset(688)]
    public ImFontAtlasBuilderPtr Builder = default; // Opaque texture builder data.

    /// <summary>
    /// Font loader opaque interface (see imgui_freetype.cpp for default one)
    /// </summary>
    [FieldOffset(696)]
    public Ptr<ImFontLoader> FontLoader = default; // Font loader opaque interface (see imgui_freetype.cpp for default one)

    /// <summary>
    /// Font loader name (for display e.g. in About box)
    /// </summary>
    [FieldOffset(704)]
    public Ptr<byte> FontLoaderName = default; // Font loader name (for display e.g. in About box)

    /// <summary>
    /// Font backend opaque storage
    /// </summary>
    [FieldOffset(712)]
    public nint FontLoaderData = default; // Font backend opaque storage

    /// <summary>
    /// Shared flags (for all fonts) for custom font loader.
    /// </summary>
    [FieldOffset(720)]
    public uint FontLoaderFlags = 0; // Shared flags (for all fonts) for custom font loader.

    /// <summary>
    /// Number of contexts using this atlas.
    /// </summary>
    [FieldOffset(724)]
    public int RefCount = 0;

    /// <summary>
    /// Context which own the atlas will be in charge of updating and destroying it.
    /// </summary>
    [FieldOffset(728)]
    public ImGuiContextPtr OwnerContext = default;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlas"/> struct.
    /// </summary>
    public ImFontAtlas()
    {
    }
} // ImFontAtlas

/// <summary>
/// Represents a pointer to an instance of <see cref="ImFontAtlas" />.
/// </summary>
public unsafe partial struct ImFontAtlasPtr : INullable
{
    /// <summary>
    /// Raw pointer to a font atlas; the atlas may be shared by several contexts, as its RefCount
    /// field counts, so this wrapper never frees it.
    /// </summary>
    private ImFontAtlas* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlasPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImFontAtlasPtr(ImFontAtlas* ptr)
    {
        // Null is accepted and stored unchanged.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImFontAtlas* Ptr
    {
        // Returns the stored pointer as is, null included.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Both conversions are implicit and unchecked.
    /// </summary>
    public static implicit operator ImFontAtlasPtr(ImFontAtlas* ptr) => new ImFontAtlasPtr(ptr);
    public static implicit operator ImFontAtlas*(ImFontAtlasPtr wrapper) => wrapper.Ptr;
} // ImFontAtlasPtr

/// <summary>
/// Internal storage for incrementally packing and building a ImFontAtlas
/// </summary>
/// <param name="PackContext"> Opaque rectangle packer context. </param>
/// <param name="PackNodes"> Packer nodes. </param>
/// <param name="Rects"> Rectangles for packing. </param>
/// <param name="RectsIndex"> Mapping from rectangle id to entry in Rects[]. </param>
/// <param name="TempBuffer"> Misc scratch buffer. </param>
/// <param name="RectsIndexFreeListStart"> Start of free list for recycling RectsIndex entries. </param>
/// <param name="RectsPackedCount"> Number of packed rectangles. </param>
/// <param name="RectsPackedSurface"> Surface of packed rectangles. </param>
/// <param name="RectsDiscardedCount"> Number of discarded rectangles. </param>
/// <param name="RectsDiscardedSurface"> Surface of discarded rectangles. </param>
/// <param name="FrameCount"> Current frame count. </param>
/// <param name="MaxRectSize"> Largest rectangle size packed. </param>
/// <param name="MaxRectBounds"> Bottom-right most used pixels. </param>
/// <param name="LockDisableResize"> Disable texture resize. </param>
/// <param name="PreloadedAllGlyphsRanges"> Set when all glyph ranges have been preloaded. </param>
/// <param name="BakedPool"> ImFontBaked pool (facilitate e.g. rebuilding lists). </param>
/// <param name="BakedMap"> Storage of baked fonts. </param>
/// <param name="BakedDiscardedCount"> Number of discarded ImFontBaked entries. </param>
/// <param name="PackIdMouseCursors"> Custom rectangle id for white pixel and mouse cursors data. </param>
/// <param name="PackIdLinesTexData"> Custom rectangle id for baked anti-aliased lines. </param>
[StructLayout(LayoutKind.Explicit, Size = 248)]
public struct ImFontAtlasBuilder
{
    /// <summary>
    /// Opaque rectangle packer context.
    /// </summary>
    [FieldOffset(0)]
    public Internal.stbrp_context_opaque PackContext = default; // Opaque rectangle packer context.

    /// <summary>
    /// Packer nodes.
    /// </summary>
    [FieldOffset(80)]
    public ImVector<stbrp_node> PackNodes = default; // Packer nodes.

    /// <summary>
    /// Rectangles for packing.
    /// </summary>
    [FieldOffset(96)]
    public ImVector<ImTextureRect> Rects = default;

    /// <summary>
    /// Mapping from rectangle id to entry in Rects[].
    /// </summary>
    [FieldOffset(112)]
    public ImVector<Internal.ImFontAtlasRectEntry> RectsIndex = default;

    /// <summary>
    /// Misc scratch buffer.
    /// </summary>
    [FieldOffset(128)]
    public ImVector<byte> TempBuffer = default; // Misc scratch buffer.

    /// <summary>
    /// Start of free list for recycling RectsIndex entries.
    /// </summary>
    [FieldOffset(144)]
    public int RectsIndexFreeListStart = default;

    /// <summary>
    /// Number of packed rectangles.
    /// </summary>
    [FieldOffset(148)]
    public int RectsPackedCount = 0; // Number of packed rectangles.

    /// <summary>
    /// Surface of packed rectangles.
    /// </summary>
    [FieldOffset(152)]
    public int RectsPackedSurface = 0; // Surface of packed rectangles.

    /// <summary>
    /// Number of discarded rectangles.
    /// </summary>
    [FieldOffset(156)]
    public int RectsDiscardedCount = 0; // Number of discarded rectangles.

    /// <summary>
    /// Surface of discarded rectangles.
    /// </summary>
    [FieldOffset(160)]
    public int RectsDiscardedSurface = 0; // Surface of discarded rectangles.

    /// <summary>
    /// Current frame count.
    /// </summary>
    [FieldOffset(164)]
    public int FrameCount = 0;

    /// <summary>
    /// Largest rectangle size packed.
    /// </summary>
    [FieldOffset(168)]
    public int2 MaxRectSize = default;

    /// <summary>
    /// Bottom-right most used pixels.
    /// </summary>
    [FieldOffset(176)]
    public int2 MaxRectBounds = default; // Bottom-right most used pixels.

    /// <summary>
    /// Disable texture resize.
    /// </summary>
    [FieldOffset(184)]
    public Bool8 LockDisableResize = false; // Disable texture resize.

    /// <summary>
    /// Set when all glyph ranges have been preloaded.
    /// </summary>
    [FieldOffset(185)]
    public Bool8 PreloadedAllGlyphsRanges = default;

    /// <summary>
    /// ImFontBaked pool (facilitate e.g. rebuilding lists).
    /// </summary>
    [FieldOffset(192)]
    public ImStableVector<ImFontBaked> BakedPool = default; // ImFontBaked pool (facilitate e.g. rebuilding ImFontBaked lists).

    /// <summary>
    /// Storage of baked fonts.
    /// </summary>
    [FieldOffset(216)]
    public ImGuiStorage BakedMap = default; // Storage of baked fonts.

    /// <summary>
    /// Number of discarded ImFontBaked entries.
    /// </summary>
    [FieldOffset(232)]
    public int BakedDiscardedCount = default;

    /// <summary>
    /// Custom rectangle id for white pixel and mouse cursors data.
    /// </summary>
    [FieldOffset(236)]
    public ImFontAtlasRectId PackIdMouseCursors = default; // Custom rectangle id for white pixel and mouse cursors data

    /// <summary>
    /// Custom rectangle id for baked anti-aliased lines.
    /// </summary>
    [FieldOffset(240)]
    public ImFontAtlasRectId PackIdLinesTexData = default; // Custom rectangle id for baked anti-aliased lines

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlasBuilder"/> struct.
    /// </summary>
    public ImFontAtlasBuilder()
    {
    }
} // ImFontAtlasBuilder

/// <summary>
/// Represents a pointer to an instance of <see cref="ImFontAtlasBuilder" />.
/// </summary>
public unsafe struct ImFontAtlasBuilderPtr : INullable
{
    /// <summary>
    /// Raw pointer to the atlas's opaque builder data; it may be null when the atlas has no
    /// builder, so IsNull should be tested first.
    /// </summary>
    private ImFontAtlasBuilder* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlasBuilderPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImFontAtlasBuilderPtr(ImFontAtlasBuilder* ptr)
    {
        // Null is stored without complaint.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImFontAtlasBuilder* Ptr
    {
        // The stored pointer is returned unchanged.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit, unchecked conversions in both directions.
    /// </summary>
    public static implicit operator ImFontAtlasBuilderPtr(ImFontAtlasBuilder* ptr) => new ImFontAtlasBuilderPtr(ptr);
    public static implicit operator ImFontAtlasBuilder*(ImFontAtlasBuilderPtr wrapper) => wrapper.Ptr;
} // ImFontAtlasBuilderPtr

/// <summary>
/// Information about one rectangle of the atlas.
/// </summary>
/// <param name="x"> X position in the texture. </param>
/// <param name="y"> Y position in the texture. </param>
/// <param name="w"> Width in pixels. </param>
/// <param name="h"> Height in pixels. </param>
/// <param name="uv0"> UV coordinates of the top-left corner. </param>
/// <param name="uv1"> UV coordinates of the bottom-right corner. </param>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ImFontAtlasRect
{
    /// <summary>
    /// X position in the texture.
    /// </summary>
    [FieldOffset(0)]
    public ushort x = 0; // X position in the texture.

    /// <summary>
    /// Y position in the texture.
    /// </summary>
    [FieldOffset(2)]
    public ushort y = 0; // Y position in the texture.

    /// <summary>
    /// Width in pixels.
    /// </summary>
    [FieldOffset(4)]
    public ushort w = 0; // Width in pixels.

    /// <summary>
    /// Height in pixels.
    /// </summary>
    [FieldOffset(6)]
    public ushort h = 0; // Height in pixels.

    /// <summary>
    /// UV coordinates of the top-left corner.
    /// </summary>
    [FieldOffset(8)]
    public float2 uv0 = default; // UV coordinates of the top-left corner.

    /// <summary>
    /// UV coordinates of the bottom-right corner.
    /// </summary>
    [FieldOffset(16)]
    public float2 uv1 = default; // UV coordinates of the bottom-right corner.

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlasRect"/> struct.
    /// </summary>
    public ImFontAtlasRect()
    {
    }
} // ImFontAtlasRect

/// <summary>
/// Represents a pointer to an instance of <see cref="ImFontAtlasRect" />.
/// </summary>
public unsafe struct ImFontAtlasRectPtr : INullable
{
    /// <summary>
    /// Raw pointer to one atlas rectangle; its uv0 and uv1 are texture-relative, so they go stale
    /// if the atlas texture is resized.
    /// </summary>
    private ImFontAtlasRect* _ptr;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImFontAtlasRectPtr" /> struct.
    /// </summary>
    /// <param name="ptr"> The pointer to use. </param>
    public ImFontAtlasRectPtr(ImFontAtlasRect* ptr)
    {
        // Null is stored as is; no check happens here.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImFontAtlasRect* Ptr
    {
        // Returns the stored pointer unchanged, possibly null.
        get => _ptr;
    }


    /// <inheritdoc/>
    public bool IsNull() => _ptr == null;
    /// <summary>
    /// Implicit conversions both ways; null passes through unchecked.
    /// </summary>
    public static implicit operator ImFontAtlasRectPtr(ImFontAtlasRect* ptr) => new ImFontAtlasRectPtr(ptr);
    public static implicit operator ImFontAtlasRect*(ImFontAtlasRectPtr wrapper) => wrapper.Ptr;
} // ImFontAtlasRectPtr
