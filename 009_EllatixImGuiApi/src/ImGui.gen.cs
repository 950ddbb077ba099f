/*
 * Mirrors native ImGui structures as blittable C# structs whose explicit field offsets and Size
 * values fix every byte, and pairs each with a pointer wrapper that holds the address of one such
 * struct in unmanaged memory. The wrappers convert implicitly to and from the raw pointer, so code
 * can pass either form to interop calls, and IsNull only compares that address with zero. The
 * offsets assume 8-byte pointers: every nint field, and the padding placed before it, follows from
 * that, so these layouts match only a 64-bit process. Callback slots are stored as untyped nint
 * addresses, with their intended signatures kept only in comments or in separate delegate types.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.ImGuiApi
{
    // Structures
    #region ImGuiMultiSelectIOPtr
    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiMultiSelectIOPtr : INullable
    {
        /// <summary>
        /// Address of one ImGuiMultiSelectIO in memory that this wrapper neither allocates nor
        /// frees; a default-constructed wrapper holds null.
        /// </summary>
        private unsafe ImGuiMultiSelectIO* _ptr;
        public unsafe ImGuiMultiSelectIOPtr(ImGuiMultiSelectIO* ptr) => _ptr = ptr;
        public unsafe ImGuiMultiSelectIO* Ptr => _ptr;
        /// <summary>
        /// Only tests for a zero address; a non-zero pointer to memory that has since been released
        /// still reports false.
        /// </summary>
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        /// <summary>
        /// Together with the reverse operator below, this lets a raw pointer and a wrapper be used
        /// interchangeably; only the address is copied, never the struct it points to.
        /// </summary>
        public static unsafe implicit operator ImGuiMultiSelectIOPtr(ImGuiMultiSelectIO* ptr) => new ImGuiMultiSelectIOPtr(ptr);
        public static unsafe implicit operator ImGuiMultiSelectIO*(ImGuiMultiSelectIOPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiPayload
    /// <summary>
    /// Size = 64 fixes the total, including bytes 59 to 63 after Delivery that no field covers, so
    /// pointer arithmetic and arrays of payloads step by 64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct ImGuiPayload
    {
        /// <summary>
        /// Size = 33 pads this one-field struct to 33 bytes, so DataType spans offsets 24 to 56 and
        /// ends exactly where Preview starts (24 + 33 = 57).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 33)]
        [UnsafeValueType]
        public struct DataTypeFixedBuffer
        {
            /// <summary>
            /// Only the first of the 33 bytes has a name; the others are reached by building a span
            /// from a reference to this field, as ImGuiPayloadPtr.DataType does.
            /// </summary>
            public byte FixedElementField;
        }

        /// <summary>
        /// Pointer-sized, so in a 64-bit process it fills offsets 0 to 7 and DataSize starts at 8.
        /// </summary>
        [FieldOffset(0)] public nint /* void* */ Data;
        [FieldOffset(8)] public int DataSize; /* Data payload */
        [FieldOffset(12)] public ImGuiID SourceId; /* Source item id */
        [FieldOffset(16)] public ImGuiID SourceParentId; /* Source parent id (if available) */
        [FieldOffset(20)] public int DataFrameCount; /* Data timestamp */
        [FieldOffset(24)] public DataTypeFixedBuffer DataType; /* Data type tag (short user-supplied string, 32 characters max) */
        /// <summary>
        /// Bool8 occupies a single byte, which is why Delivery can sit at 58, directly after it.
        /// </summary>
        [FieldOffset(57)] public Bool8 Preview; /* Set when AcceptDragDropPayload() was called and mouse has been hovering the target item (nb: handle overlapping drag targets) */
        [FieldOffset(58)] public Bool8 Delivery; /* Set when AcceptDragDropPayload() was called and mouse button is released over the target item. */

        /// <summary>
        /// A value built this way describes no payload: Data is a zero address, DataSize is 0, and
        /// both flags are off.
        /// </summary>
        public ImGuiPayload()
        {
            Data = default;
            DataSize = default;
            SourceId = default;
            SourceParentId = default;
            DataFrameCount = default;
            Preview = default;
            Delivery = default;
        }
    }
    #endregion

    #region ImGuiPayloadPtr
    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiPayloadPtr : INullable
    {
        /// <summary>
        /// The DataType span property dereferences this without a null check, so check IsNull
        /// before asking a wrapper for its DataType.
        /// </summary>
        private unsafe ImGuiPayload* _ptr;
        public unsafe ImGuiPayloadPtr(ImGuiPayload* ptr) => _ptr = ptr;
        public unsafe ImGuiPayload* Ptr => _ptr;
        /// <summary>
        /// Call this before reading fields through Ptr, since no accessor here guards against a
        /// zero address.
        /// </summary>
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiPayloadPtr(ImGuiPayload* ptr) => new ImGuiPayloadPtr(ptr);
        public static unsafe implicit operator ImGuiPayload*(ImGuiPayloadPtr wrapper) => wrapper.Ptr;

        // Locals
        public unsafe Span<byte> DataType => MemoryMarshal.CreateSpan<byte>(ref (*_ptr).DataType.FixedElementField, 33);
    }
    #endregion

    #region ImGuiPlatformImeDataPtr
    /// <summary>
    /// Adds up to 20 bytes: two one-byte flags at 0 and 1, two padding bytes so the 8-byte float2
    /// starts at 4, InputLineHeight at 12, and the 4-byte ViewportId at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct ImGuiPlatformImeData
    {
        [FieldOffset(0)] public Bool8 WantVisible; /* A widget wants the IME to be visible */
        [FieldOffset(1)] public Bool8 WantTextInput; /* A widget wants text input, not necessarily IME to be visible */
        /// <summary>
        /// Two floats, so it spans offsets 4 to 11.
        /// </summary>
        [FieldOffset(4)] public float2 InputPos; /* Position of the input cursor */
        [FieldOffset(12)] public float InputLineHeight; /* Line height */
        [FieldOffset(16)] public ImGuiID ViewportId; /* ID of platform window/viewport */

        /// <summary>
        /// Leaves both flags off, so a freshly built value asks for neither IME display nor text
        /// input.
        /// </summary>
        public ImGuiPlatformImeData()
        {
            WantVisible = default;
            WantTextInput = default;
            InputPos = default;
            InputLineHeight = default;
            ViewportId = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiPlatformImeDataPtr : INullable
    {
        /// <summary>
        /// Writes made through Ptr change the native struct itself; a copy of ImGuiPlatformImeData
        /// taken by value would not.
        /// </summary>
        private unsafe ImGuiPlatformImeData* _ptr;
        public unsafe ImGuiPlatformImeDataPtr(ImGuiPlatformImeData* ptr) => _ptr = ptr;
        public unsafe ImGuiPlatformImeData* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiPlatformImeDataPtr(ImGuiPlatformImeData* ptr) => new ImGuiPlatformImeDataPtr(ptr);
        public static unsafe implicit operator ImGuiPlatformImeData*(ImGuiPlatformImeDataPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiPlatformIOPtr
    /// <summary>
    /// Size 328 is where Viewports ends: the three 16-byte vectors start at 280, 296 and 312, and
    /// 312 + 16 = 328.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 328)]
    public struct ImGuiPlatformIO
    {
        /// <summary>
        /// Cdecl delegate types with the signatures the two clipboard slots expect; the slots store
        /// only addresses, so a delegate has to be turned into a function pointer before it is
        /// written there.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate byte* GetClipboardTextFnDelegate(ImGuiContextPtr ctx);

        /// <summary>
        /// The text arrives as a raw byte pointer, and no length comes with it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void SetClipboardTextFnDelegate(ImGuiContextPtr ctx, byte* text);


        // Platform functions (e.g. clipboard, open in shell, IME)

        [FieldOffset(0)] public nint Platform_GetClipboardTextFn;
        /// <summary>
        /// If this holds a pointer obtained from a managed delegate through
        /// Marshal.GetFunctionPointerForDelegate, that delegate has to stay reachable for as long
        /// as the pointer is stored, or the garbage collector can reclaim it.
        /// </summary>
        [FieldOffset(8)] public nint Platform_SetClipboardTextFn;

        /// <summary>
        /// Opaque value stored next to the clipboard callbacks; nothing in this struct reads it.
        /// </summary>
        [FieldOffset(16)] public nint Platform_ClipboardUserData;
        [FieldOffset(24)] public nint Platform_OpenInShellFn; // Optional: Open link/folder/file in OS Shell
        [FieldOffset(32)] public nint Platform_OpenInShellUserData;
        [FieldOffset(40)] public nint Platform_SetImeDataFn; // Delegate<ImGuiPlatformImeDataPtr> // Optional: Notify OS Input Method Editor of the screen position of your cursor for text input position (e.g. when using Japanese/Chinese IME on Windows)
        [FieldOffset(48)] public nint Platform_ImeUserData;

        /// <summary>
        /// Holds a character code in 4 bytes; a '.' would be stored as 46.
        /// </summary>
        [FieldOffset(56)] public uint Platform_LocaleDecimalPoint; // '.'      // Configure decimal point e.g. '.' or ','

        /// <summary>
        /// Zero after the parameterless constructor, like Renderer_TextureMaxHeight below.
        /// </summary>
        [FieldOffset(60)] public int Renderer_TextureMaxWidth; // = 0  // Renderer: Texture: Maximum size for a texture
        [FieldOffset(64)] public int Renderer_TextureMaxHeight; // = 0  // Renderer: Texture: Maximum size for a texture

        /// <summary>
        /// Sits at 72 rather than 68: the two ints end at 68, and four padding bytes align this
        /// 8-byte field.
        /// </summary>
        [FieldOffset(72)] public nint Renderer_RenderState;

        // Platform function to create and destroy a new platform window/viewport
        [FieldOffset(80)] public nint Platform_CreateWindow;  // Delegate<ImGuiViewportPtr>                                          // Create the platform window for this viewport (e.g. create a native window)
        [FieldOffset(88)] public nint Platform_DestroyWindow; // Delegate<ImGuiViewportPtr>                                          // Destroy platform backend data / platform window for this viewport (e.g. kill the native window)

        /// <summary>
        /// The commented signature is the only record of what this slot should point to; nothing at
        /// compile time checks a pointer written here.
        /// </summary>
        [FieldOffset(96)] public nint /* delegate*<ImGuiViewportPtr, void> */ Platform_ShowWindow;    // e.g. ShowWindow()
        [FieldOffset(104)] public nint Platform_SetWindowPos;  // e.g. SetWindowPos()
        [FieldOffset(112)] public nint Platform_GetWindowPos;  // e.g. GetWindowRect()

        [FieldOffset(120)] public nint Platform_SetWindowSize; // e.g. SetWindowSize()
        [FieldOffset(128)] public nint Platform_GetWindowSize; // e.g. GetWindowRect()

        [FieldOffset(136)] public nint Platform_GetWindowFramebufferScale;

        [FieldOffset(144)] public nint /* delegate*<ImGuiViewportPtr, void> */ Platform_SetWindowFocus;     // e.g. SetForegroundWindow()
        [FieldOffset(152)] public nint /* delegate*<ImGuiViewportPtr, bool> */ Platform_GetWindowFocus;     // e.g. GetForegroundWindow() == hwnd

        [FieldOffset(160)] public nint /* delegate*<ImGuiViewportPtr, bool> */ Platform_GetWindowMinimized; // e.g. IsIconic(hwnd)

        [FieldOffset(168)] public nint /* delegate*<ImGuiViewportPtr, byte*, void> */ Platform_SetWindowTitle; // e.g. SetWindowText()

        [FieldOffset(176)] public nint /* delegate*<ImGuiViewportPtr, float, void> */ Platform_SetWindowAlpha; // e.g. glfwSetWindowOpacity()

        [FieldOffset(184)] public nint Platform_UpdateWindow;

        [FieldOffset(192)] public nint /* delegate*<ImGuiViewportPtr, void*, void> */ Platform_RenderWindow;

        [FieldOffset(200)] public nint /* delegate*<ImGuiViewportPtr, void*, void> */ Platform_SwapBuffers;
        [FieldOffset(208)] public nint /* delegate*<ImGuiViewportPtr, float> */ Platform_GetWindowDpiScale;
        [FieldOffset(216)] public nint Platform_OnChangedViewport;
        [FieldOffset(224)] public nint Platform_GetWindowWorkAreaInsets;
        [FieldOffset(232)] public nint Platform_CreateVkSurface;

        // Renderer functions for secondary viewports
        [FieldOffset(240)] public nint Renderer_CreateWindow;
        [FieldOffset(248)] public nint Renderer_DestroyWindow;
        [FieldOffset(256)] public nint Renderer_SetWindowSize;
        [FieldOffset(264)] public nint Renderer_RenderWindow;
        [FieldOffset(272)] public nint Renderer_SwapBuffers;

        /// <summary>
        /// Each ImVector takes 16 bytes, which is the step between Monitors, Textures and
        /// Viewports.
        /// </summary>
        [FieldOffset(280)] public ImVector<ImGuiPlatformMonitor> Monitors;
        [FieldOffset(296)] public ImVector<ImTextureDataPtr> Textures;
        [FieldOffset(312)] public ImVector<ImGuiViewportPtr> Viewports; // Viewports list

        /// <summary>
        /// Every slot starts at zero, so each callback stays absent until an address is written
        /// into it.
        /// </summary>
        public ImGuiPlatformIO()
        {
            Platform_GetClipboardTextFn = default;
            Platform_SetClipboardTextFn = default;
            Platform_ClipboardUserData = default;
            Platform_OpenInShellFn = default;
            Platform_OpenInShellUserData = default;
            Platform_SetImeDataFn = default;
            Platform_ImeUserData = default;
            Platform_LocaleDecimalPoint = default;
            Renderer_TextureMaxWidth = default;
            Renderer_TextureMaxHeight = default;
            Renderer_RenderState = default;
            Platform_CreateWindow = default;
            Platform_DestroyWindow = default;
            Platform_ShowWindow = default;
            Platform_SetWindowPos = default;
            Platform_GetWindowPos = default;
            Platform_SetWindowSize = default;
            Platform_GetWindowSize = default;
            Platform_GetWindowFramebufferScale = default;
            Platform_SetWindowFocus = default;
            Platform_GetWindowFocus = default;
            Platform_GetWindowMinimized = default;
            Platform_SetWindowTitle = default;
            Platform_SetWindowAlpha = default;
            Platform_UpdateWindow = default;
            Platform_RenderWindow = default;
            Platform_SwapBuffers = default;
            Platform_GetWindowDpiScale = default;
            Platform_OnChangedViewport = default;
            Platform_GetWindowWorkAreaInsets = default;
            Platform_CreateVkSurface = default;
            Renderer_CreateWindow = default;
            Renderer_DestroyWindow = default;
            Renderer_SetWindowSize = default;
            Renderer_RenderWindow = default;
            Renderer_SwapBuffers = default;
            Monitors = default;
            Textures = default;
            Viewports = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct ImGuiPlatformIOPtr : INullable
    {
        /// <summary>
        /// Points at a struct laid out as ImGuiPlatformIO; reading a callback slot through it
        /// copies only that 8-byte address.
        /// </summary>
        private unsafe ImGuiPlatformIO* _ptr;
        public unsafe ImGuiPlatformIOPtr(ImGuiPlatformIO* ptr) => _ptr = ptr;
        public unsafe ImGuiPlatformIO* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiPlatformIOPtr(ImGuiPlatformIO* ptr) => new ImGuiPlatformIOPtr(ptr);
        public static unsafe implicit operator ImGuiPlatformIO*(ImGuiPlatformIOPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiPlatformMonitorPtr
    /// <summary>
    /// 48 bytes: four float2 values fill 0 to 31, DpiScale takes 32 to 35, and four padding bytes
    /// let PlatformHandle start on an 8-byte boundary at 40.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct ImGuiPlatformMonitor
    {
        [FieldOffset(0)] public float2 MainPos; // Coordinates of the area displayed on this monitor (Min = upper left, Max = bottom right)
        [FieldOffset(8)] public float2 MainSize; // Coordinates of the area displayed on this monitor (Min = upper left, Max = bottom right)
        [FieldOffset(16)] public float2 WorkPos; // Coordinates without task bars / side bars / menu bars. Used to avoid positioning popups/tooltips inside this region. If you don't have this info, please copy the value for MainPos/MainSize.
        [FieldOffset(24)] public float2 WorkSize; // If you don't have this info, please copy the value for MainPos/MainSize.
        /// <summary>
        /// The scale is relative to 96 DPI, so a 144 DPI monitor reports 1.5 (144 / 96).
        /// </summary>
        [FieldOffset(32)] public float DpiScale; // 1.0f = 96 DPI
        /// <summary>
        /// Opaque handle; only its pointer-sized value is stored, and this struct never interprets
        /// it.
        /// </summary>
        [FieldOffset(40)] public nint PlatformHandle; // Backend dependant data (e.g. HMONITOR, GLFWmonitor*, SDL Display Index, NSScreen*)

        public ImGuiPlatformMonitor()
        {
            MainPos = default;
            MainSize = default;
            WorkPos = default;
            WorkSize = default;
            DpiScale = default;
            PlatformHandle = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiPlatformMonitorPtr : INullable
    {
        /// <summary>
        /// Like the other wrappers, it copies only the address, so several wrappers can refer to
        /// the same monitor entry.
        /// </summary>
        private unsafe ImGuiPlatformMonitor* _ptr;
        public unsafe ImGuiPlatformMonitorPtr(ImGuiPlatformMonitor* ptr) => _ptr = ptr;
        public unsafe ImGuiPlatformMonitor* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiPlatformMonitorPtr(ImGuiPlatformMonitor* ptr) => new ImGuiPlatformMonitorPtr(ptr);
        public static unsafe implicit operator ImGuiPlatformMonitor*(ImGuiPlatformMonitorPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiSelectionBasicStoragePtr
    /// <summary>
    /// 48 bytes: Size at 0, the one-byte PreserveOrder at 4, padding up to 8 for UserData, the
    /// callback at 16, _SelectionOrder at 24, four padding bytes, then the 16-byte ImGuiStorage at
    /// 32 (32 + 16 = 48).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct ImGuiSelectionBasicStorage
    {
        [FieldOffset(0)] public int Size;
        [FieldOffset(4)] public Bool8 PreserveOrder;
        [FieldOffset(8)] public nint UserData;
        /// <summary>
        /// Untyped slot; the comment gives the intended signature, which maps an int index to an
        /// ImGuiID.
        /// </summary>
        [FieldOffset(16)] public nint /* delegate*<ImGuiSelectionBasicStoragePtr, int, ImGuiID> */ AdapterIndexToStorageId;
        [FieldOffset(24)] public int _SelectionOrder;
        /// <summary>
        /// Embedded by value, so its vector header lives inside this struct rather than behind a
        /// pointer.
        /// </summary>
        [FieldOffset(32)] public ImGuiStorage _Storage;

        public ImGuiSelectionBasicStorage()
        {
            Size = default;
            PreserveOrder = default;
            UserData = default;
            AdapterIndexToStorageId = default;
            _SelectionOrder = default;
            _Storage = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiSelectionBasicStoragePtr : INullable
    {
        /// <summary>
        /// Field writes through Ptr reach the native storage; the embedded _Storage is not behind a
        /// second pointer.
        /// </summary>
        private unsafe ImGuiSelectionBasicStorage* _ptr;
        public unsafe ImGuiSelectionBasicStoragePtr(ImGuiSelectionBasicStorage* ptr) => _ptr = ptr;
        public unsafe ImGuiSelectionBasicStorage* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiSelectionBasicStoragePtr(ImGuiSelectionBasicStorage* ptr) => new ImGuiSelectionBasicStoragePtr(ptr);
        public static unsafe implicit operator ImGuiSelectionBasicStorage*(ImGuiSelectionBasicStoragePtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiSelectionExternalStoragePtr
    /// <summary>
    /// Two pointer-sized fields, 8 + 8 = 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ImGuiSelectionExternalStorage
    {
        [FieldOffset(0)] public nint UserData;
        /// <summary>
        /// Called with the storage itself, an item index and the new selected state, as the
        /// trailing comment lays out.
        /// </summary>
        [FieldOffset(8)] public nint /* delegate*<ImGuiSelectionExternalStoragePtr, int, bool, void> */ AdapterSetItemSelected; // void (*AdapterSetItemSelected)(ImGuiSelectionExternalStorage* self, int idx, bool selected)

        public ImGuiSelectionExternalStorage()
        {
            UserData = default;
            AdapterSetItemSelected = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiSelectionExternalStoragePtr : INullable
    {
        private unsafe ImGuiSelectionExternalStorage* _ptr;
        public unsafe ImGuiSelectionExternalStoragePtr(ImGuiSelectionExternalStorage* ptr) => _ptr = ptr;
        public unsafe ImGuiSelectionExternalStorage* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiSelectionExternalStoragePtr(ImGuiSelectionExternalStorage* ptr) => new ImGuiSelectionExternalStoragePtr(ptr);
        public static unsafe implicit operator ImGuiSelectionExternalStorage*(ImGuiSelectionExternalStoragePtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiSelectionRequestPtr
    /// <summary>
    /// 24 bytes: Type must be 4 bytes wide, since Selected follows at 4; RangeDirection sits at 5,
    /// two padding bytes align RangeFirstItem at 8, and RangeLastItem starts at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct ImGuiSelectionRequest
    {
        [FieldOffset(0)] public ImGuiSelectionRequestType Type;
        [FieldOffset(4)] public Bool8 Selected; // Parameter for SetAll
        /// <summary>
        /// Signed byte, so it can hold -1 as well as +1.
        /// </summary>
        [FieldOffset(5)] public sbyte RangeDirection; // +1/-1: forward/backward direction
        /// <summary>
        /// 64-bit item values, each needing its own 8-byte-aligned slot.
        /// </summary>
        [FieldOffset(8)] public ulong RangeFirstItem; // Parameters for SetRange
        [FieldOffset(16)] public ulong RangeLastItem;

        public ImGuiSelectionRequest()
        {
            // Uses the named None member instead of default.
            Type = ImGuiSelectionRequestType.None;
            Selected = default;
            RangeDirection = default;
            RangeFirstItem = default;
            RangeLastItem = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiSelectionRequestPtr : INullable
    {
        private unsafe ImGuiSelectionRequest* _ptr;
        public unsafe ImGuiSelectionRequestPtr(ImGuiSelectionRequest* ptr) => _ptr = ptr;
        public unsafe ImGuiSelectionRequest* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiSelectionRequestPtr(ImGuiSelectionRequest* ptr) => new ImGuiSelectionRequestPtr(ptr);
        public static unsafe implicit operator ImGuiSelectionRequest*(ImGuiSelectionRequestPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiSizeCallbackDataPtr
    /// <summary>
    /// 32 bytes: UserData at 0, then three 8-byte float2 values at 8, 16 and 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct ImGuiSizeCallbackData
    {
        [FieldOffset(0)] public nint UserData; // Read-only. User data passed to SetNextWindowSizeConstraints().
        [FieldOffset(8)] public float2 Pos; // Read-only. Window position, for reference.
        [FieldOffset(16)] public float2 CurrentSize; // Read-only. Current size.
        /// <summary>
        /// Write it through the pointer, as in Ptr-&gt;DesiredSize; assigning to a struct copied
        /// out of the pointer changes only the copy.
        /// </summary>
        [FieldOffset(24)] public float2 DesiredSize; // Read-write. Desired size, based on user's mouse position. Write to this field to restrain resizing.

        public ImGuiSizeCallbackData()
        {
            UserData = default;
            Pos = default;
            CurrentSize = default;
            DesiredSize = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiSizeCallbackDataPtr : INullable
    {
        /// <summary>
        /// Gives callers a way to reach DesiredSize in place instead of through a copy.
        /// </summary>
        private unsafe ImGuiSizeCallbackData* _ptr;
        public unsafe ImGuiSizeCallbackDataPtr(ImGuiSizeCallbackData* ptr) => _ptr = ptr;
        public unsafe ImGuiSizeCallbackData* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiSizeCallbackDataPtr(ImGuiSizeCallbackData* ptr) => new ImGuiSizeCallbackDataPtr(ptr);
        public static unsafe implicit operator ImGuiSizeCallbackData*(ImGuiSizeCallbackDataPtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiStoragePtr
    /// <summary>
    /// Exactly one 16-byte ImVector, so the struct has the same size as the vector header.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ImGuiStorage
    {
        [FieldOffset(0)] public ImVector<ImGuiStoragePair> Data; // Vector of Key->Value pairs for storage

        public ImGuiStorage()
        {
            Data = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiStoragePtr : INullable
    {
        private unsafe ImGuiStorage* _ptr;
        public unsafe ImGuiStoragePtr(ImGuiStorage* ptr) => _ptr = ptr;
        public unsafe ImGuiStorage* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiStoragePtr(ImGuiStorage* ptr) => new ImGuiStoragePtr(ptr);
        public static unsafe implicit operator ImGuiStorage*(ImGuiStoragePtr wrapper) => wrapper.Ptr;
    }
    #endregion

    #region ImGuiStoragePairPtr
    /// <summary>
    /// 16 bytes: the 4-byte key at 0, four padding bytes, then an 8-byte slot at 8 shared by three
    /// views.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ImGuiStoragePair
    {
        [FieldOffset(0)] public ImGuiID key;
        /// <summary>
        /// val_i, val_f and val_p all start at offset 8, so writing one overwrites the others;
        /// val_i and val_f cover only 4 of the 8 bytes that val_p covers.
        /// </summary>
        [FieldOffset(8)] public int val_i;
        [FieldOffset(8)] public float val_f;
        [FieldOffset(8)] public nint val_p;

        /// <summary>
        /// Because the three values overlap, the final val_p = default clears all 8 shared bytes,
        /// whatever the two earlier assignments wrote.
        /// </summary>
        public ImGuiStoragePair()
        {
            key = default;
            val_i = default;
            val_f = default;
            val_p = default;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ImGuiStoragePairPtr : INullable
    {
        /// <summary>
        /// Fields read through this pointer give the raw union bytes, so the caller has to know
        /// which of val_i, val_f or val_p was stored.
        /// </summary>
        private unsafe ImGuiStoragePair* _ptr;
        public unsafe ImGuiStoragePairPtr(ImGuiStoragePair* ptr) => _ptr = ptr;
        public unsafe ImGuiStoragePair* Ptr => _ptr;
        public unsafe bool IsNull() => (nuint)_ptr == 0u;
        public static unsafe implicit operator ImGuiStoragePairPtr(ImGuiStoragePair* ptr) => new ImGuiStoragePairPtr(ptr);
        public static unsafe implicit operator ImGuiStoragePair*(ImGuiStoragePairPtr wrapper) => wrapper.Ptr;
    }
    #endregion

}
