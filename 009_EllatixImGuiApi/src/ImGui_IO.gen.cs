using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.InlineArrays;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi
{
    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiContext"/>. Used for passthrough fields.
    /// </summary>
    /// <param name="ptr"> The pointer to <see cref="ImGuiContext"/> being wrapped. </param>
    public unsafe partial struct ImGuiContextPtr(ImGuiContext* ptr) : INullable
    {
        /// <summary>
        /// The pointer is stored without a check. Null is a legal value here, and IsNull is how
        /// callers test for it.
        /// </summary>
        private ImGuiContext* _ptr = ptr;

        /// <summary>
        /// The pointer to <see cref="ImGuiContext"/> being wrapped.
        /// </summary>
        public ImGuiContext* Ptr => _ptr;

        /// <inheritdoc />
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiContext"/> to <see cref="ImGuiContextPtr"/>.
        /// </summary>
        /// <param name="ptr"> The pointer to <see cref="ImGuiContext"/> being converted. </param>
        /// <returns> A wrapper around the original pointer. </returns>
        public static implicit operator ImGuiContextPtr(ImGuiContext* ptr)
        {
            // This conversion never fails: a null pointer simply becomes a wrapper for which
            // IsNull returns true.
            return new ImGuiContextPtr(ptr);
        }

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiContextPtr"/> to <see cref="ImGuiContext"/>.
        /// </summary>
        /// <param name="wrapper"> The wrapper being converted. </param>
        /// <returns> The wrapped pointer. </returns>
        public static implicit operator ImGuiContext*(ImGuiContextPtr wrapper)
        {
            // Returns the raw pointer as it is, including null.
            return wrapper.Ptr;
        }
    }

    /// <summary>
    /// Wraps the native <see cref="ImGuiContext"/> structure.
    /// </summary>
    public unsafe partial struct ImGuiContextPtr
    {
        /// <summary>
        /// Gets a field access for <see cref="ImGuiContext.ContextName"/>.
        /// </summary>
        public Span<byte> ContextName => new Span<byte>(_ptr->ContextName, 16);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiContext.DragDropPayloadBufLocal"/>.
        /// </summary>
        public Span<byte> DragDropPayloadBufLocal => new Span<byte>(_ptr->DragDropPayloadBufLocal, 16);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiContext.FramerateSecPerFrame"/>.
        /// </summary>
        public Span<float> FramerateSecPerFrame => new Span<float>(_ptr->FramerateSecPerFrame, 60);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiContext.TempKeychordName"/>.
        /// </summary>
        public Span<byte> TempKeychordName => new Span<byte>(_ptr->TempKeychordName, 64);

    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiInputTextCallbackData"/>. Used for passthrough fields.
    /// </summary>
    /// <param name="ptr"> The pointer to <see cref="ImGuiInputTextCallbackData"/> being wrapped. </param>
    public unsafe partial struct ImGuiInputTextCallbackDataPtr(ImGuiInputTextCallbackData* ptr) : INullable
    {
        private ImGuiInputTextCallbackData* _ptr = ptr;

        /// <summary>
        /// The pointer to <see cref="ImGuiInputTextCallbackData"/> being wrapped.
        /// </summary>
        public ImGuiInputTextCallbackData* Ptr => _ptr;

        /// <inheritdoc />
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiInputTextCallbackData"/> to <see cref="ImGuiInputTextCallbackDataPtr"/>.
        /// </summary>
        /// <param name="ptr"> The pointer to <see cref="ImGuiInputTextCallbackData"/> being converted. </param>
        /// <returns> A wrapper around the original pointer. </returns>
        public static implicit operator ImGuiInputTextCallbackDataPtr(ImGuiInputTextCallbackData* ptr)
        {
            return new ImGuiInputTextCallbackDataPtr(ptr);
        }

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiInputTextCallbackDataPtr"/> to <see cref="ImGuiInputTextCallbackData"/>.
        /// </summary>
        /// <param name="wrapper"> The wrapper being converted. </param>
        /// <returns> The wrapped pointer. </returns>
        public static implicit operator ImGuiInputTextCallbackData*(ImGuiInputTextCallbackDataPtr wrapper)
        {
            return wrapper.Ptr;
        }
    }

    /// <summary>
    /// Instance of a value type (struct) mapping to ImGui's internal data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public partial struct ImGuiInputTextCallbackData
    {
        /// <summary>
        /// Ctx is a pointer-sized wrapper taking 8 bytes, which places EventFlag at offset 8.
        /// </summary>
        [FieldOffset(0)]
        public ImGuiContextPtr Ctx = default;

        [FieldOffset(8)]
        public ImGuiInputTextFlags EventFlag = ImGuiInputTextFlags.None;

        [FieldOffset(12)]
        public ImGuiInputTextFlags Flags = ImGuiInputTextFlags.None;

        [FieldOffset(16)]
        public nint UserData = 0;

        [FieldOffset(24)]
        public uint EventChar = 0;

        [FieldOffset(28)]
        public ImGuiKey EventKey = ImGuiKey.None;

        /// <summary>
        /// Buf points to a buffer holding BufSize bytes in total, while BufTextLen counts only the
        /// text currently in it.
        /// </summary>
        [FieldOffset(32)]
        public Ptr<byte> Buf = default;

        [FieldOffset(40)]
        public int BufTextLen = 0;

        [FieldOffset(44)]
        public int BufSize = 0;

        /// <summary>
        /// Bool8 takes one byte. CursorPos starts at 52 to keep 4-byte alignment.
        /// </summary>
        [FieldOffset(48)]
        public Bool8 BufDirty = default;

        [FieldOffset(52)]
        public int CursorPos = 0;

        [FieldOffset(56)]
        public int SelectionStart = 0;

        [FieldOffset(60)]
        public int SelectionEnd = 0;

        public ImGuiInputTextCallbackData()
        {
        }
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiInputTextCallbackData"/>.
    /// </summary>
    public partial struct ImGuiInputTextCallbackDataPtr
    {
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiIO"/>. Used for passthrough fields.
    /// </summary>
    /// <param name="ptr"> The pointer to <see cref="ImGuiIO"/> being wrapped. </param>
    public unsafe partial struct ImGuiIOPtr(ImGuiIO* ptr) : INullable
    {
        private ImGuiIO* _ptr = ptr;

        /// <summary>
        /// The pointer to <see cref="ImGuiIO"/> being wrapped.
        /// </summary>
        public ImGuiIO* Ptr => _ptr;

        /// <inheritdoc />
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiIO"/> to <see cref="ImGuiIOPtr"/>.
        /// </summary>
        /// <param name="ptr"> The pointer to <see cref="ImGuiIO"/> being converted. </param>
        /// <returns> A wrapper around the original pointer. </returns>
        public static implicit operator ImGuiIOPtr(ImGuiIO* ptr)
        {
            return new ImGuiIOPtr(ptr);
        }

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiIOPtr"/> to <see cref="ImGuiIO"/>.
        /// </summary>
        /// <param name="wrapper"> The wrapper being converted. </param>
        /// <returns> The wrapped pointer. </returns>
        public static implicit operator ImGuiIO*(ImGuiIOPtr wrapper)
        {
            return wrapper.Ptr;
        }
    }

    /// <summary>
    /// Wraps the native <see cref="ImGuiIO"/> structure.
    /// </summary>
    public unsafe partial struct ImGuiIOPtr
    {
        /// <summary>
        /// Gets a field access for <see cref="ImGuiIO.MouseClickedTime"/>.
        /// </summary>
        public Span<double> MouseClickedTime => new Span<double>(_ptr->MouseClickedTime, 5);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiIO.MouseReleasedTime"/>.
        /// </summary>
        public Span<double> MouseReleasedTime => new Span<double>(_ptr->MouseReleasedTime, 5);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiIO.MouseDownDuration"/>.
        /// </summary>
        public Span<float> MouseDownDuration => new Span<float>(_ptr->MouseDownDuration, 5);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiIO.MouseDownDurationPrev"/>.
        /// </summary>
        public Span<float> MouseDownDurationPrev => new Span<float>(_ptr->MouseDownDurationPrev, 5);

        /// <summary>
        /// Gets a field access for <see cref="ImGuiIO.MouseDragMaxDistanceSqr"/>.
        /// </summary>
        public Span<float> MouseDragMaxDistanceSqr => new Span<float>(_ptr->MouseDragMaxDistanceSqr, 5);

    }

    /// <summary>
    /// Instance of a value type (struct) mapping to ImGui's internal data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 3064)]
    public unsafe partial struct ImGuiIO
    {
        [FieldOffset(0)]
        public ImGuiConfigFlags ConfigFlags = ImGuiConfigFlags.None;

        [FieldOffset(4)]
        public ImGuiBackendFlags BackendFlags = ImGuiBackendFlags.None;

        /// <summary>
        /// A float2 is 8 bytes, so DisplayFramebufferScale follows at 16.
        /// </summary>
        [FieldOffset(8)]
        public float2 DisplaySize = default;

        [FieldOffset(16)]
        public float2 DisplayFramebufferScale = default;

        [FieldOffset(24)]
        public float DeltaTime = 0f;

        [FieldOffset(28)]
        public float IniSavingRate = 0f;

        [FieldOffset(32)]
        public Ptr<byte> IniFilename = default;

        [FieldOffset(40)]
        public Ptr<byte> LogFilename = default;

        [FieldOffset(48)]
        public nint UserData = 0;

        [FieldOffset(56)]
        public ImFontAtlasPtr Fonts = default;

        [FieldOffset(64)]
        public ImFontPtr FontDefault = default;

        [FieldOffset(72)]
        public Bool8 FontAllowUserScaling = default;

        [FieldOffset(73)]
        public Bool8 ConfigNavSwapGamepadButtons = default;

        [FieldOffset(74)]
        public Bool8 ConfigNavMoveSetMousePos = default;

        [FieldOffset(75)]
        public Bool8 ConfigNavCaptureKeyboard = default;

        [FieldOffset(76)]
        public Bool8 ConfigNavEscapeClearFocusItem = default;

        [FieldOffset(77)]
        public Bool8 ConfigNavEscapeClearFocusWindow = default;

        [FieldOffset(78)]
        public Bool8 ConfigNavCursorVisibleAuto = default;

        [FieldOffset(79)]
        public Bool8 ConfigNavCursorVisibleAlways = default;

        [FieldOffset(80)]
        public Bool8 ConfigDockingNoSplit = default;

        [FieldOffset(81)]
        public Bool8 ConfigDockingWithShift = default;

        [FieldOffset(82)]
        public Bool8 ConfigDockingAlwaysTabBar = default;

        [FieldOffset(83)]
        public Bool8 ConfigDockingTransparentPayload = default;

        [FieldOffset(84)]
        public Bool8 ConfigViewportsNoAutoMerge = default;

        [FieldOffset(85)]
        public Bool8 ConfigViewportsNoTaskBarIcon = default;

        [FieldOffset(86)]
        public Bool8 ConfigViewportsNoDecoration = default;

        [FieldOffset(87)]
        public Bool8 ConfigViewportsNoDefaultParent = default;

        [FieldOffset(88)]
        public Bool8 ConfigViewportPlatformFocusSetsImGuiFocus = default;

        [FieldOffset(89)]
        public Bool8 ConfigDpiScaleFonts = default;

        [FieldOffset(90)]
        public Bool8 ConfigDpiScaleViewports = default;

        [FieldOffset(91)]
        public Bool8 MouseDrawCursor = default;

        [FieldOffset(92)]
        public Bool8 ConfigMacOSXBehaviors = default;

        [FieldOffset(93)]
        public Bool8 ConfigInputTrickleEventQueue = default;

        [FieldOffset(94)]
        public Bool8 ConfigInputTextCursorBlink = default;

        [FieldOffset(95)]
        public Bool8 ConfigInputTextEnterKeepActive = default;

        [FieldOffset(96)]
        public Bool8 ConfigDragClickToInputText = default;

        [FieldOffset(97)]
        public Bool8 ConfigWindowsResizeFromEdges = default;

        [FieldOffset(98)]
        public Bool8 ConfigWindowsMoveFromTitleBarOnly = default;

        [FieldOffset(99)]
        public Bool8 ConfigWindowsCopyContentsWithCtrlC = default;

        [FieldOffset(100)]
        public Bool8 ConfigScrollbarScrollByPage = default;

        /// <summary>
        /// The Bool8 flags end at 101. The float starts at 104 to keep 4-byte alignment.
        /// </summary>
        [FieldOffset(104)]
        public float ConfigMemoryCompactTimer = 0f;

        [FieldOffset(108)]
        public float MouseDoubleClickTime = 0f;

        [FieldOffset(112)]
        public float MouseDoubleClickMaxDist = 0f;

        [FieldOffset(116)]
        public float MouseDragThreshold = 0f;

        [FieldOffset(120)]
        public float KeyRepeatDelay = 0f;

        [FieldOffset(124)]
        public float KeyRepeatRate = 0f;

        [FieldOffset(128)]
        public Bool8 ConfigErrorRecovery = default;

        [FieldOffset(129)]
        public Bool8 ConfigErrorRecoveryEnableAssert = default;

        [FieldOffset(130)]
        public Bool8 ConfigErrorRecoveryEnableDebugLog = default;

        [FieldOffset(131)]
        public Bool8 ConfigErrorRecoveryEnableTooltip = default;

        [FieldOffset(132)]
        public Bool8 ConfigDebugIsDebuggerPresent = default;

        [FieldOffset(133)]
        public Bool8 ConfigDebugHighlightIdConflicts = default;

        [FieldOffset(134)]
        public Bool8 ConfigDebugHighlightIdConflictsShowItemPicker = default;

        [FieldOffset(135)]
        public Bool8 ConfigDebugBeginReturnValueOnce = default;

        [FieldOffset(136)]
        public Bool8 ConfigDebugBeginReturnValueLoop = default;

        [FieldOffset(137)]
        public Bool8 ConfigDebugIgnoreFocusLoss = default;

        [FieldOffset(138)]
        public Bool8 ConfigDebugIniSettings = default;

        /// <summary>
        /// The debug flags end at 139, and the gap up to 144 aligns this pointer to 8 bytes.
        /// </summary>
        [FieldOffset(144)]
        public Ptr<byte> BackendPlatformName = default;

        [FieldOffset(152)]
        public Ptr<byte> BackendRendererName = default;

        [FieldOffset(160)]
        public nint BackendPlatformUserData = 0;

        [FieldOffset(168)]
        public nint BackendRendererUserData = 0;

        [FieldOffset(176)]
        public nint BackendLanguageUserData = 0;

        [FieldOffset(184)]
        public Bool8 WantCaptureMouse = default;

        [FieldOffset(185)]
        public Bool8 WantCaptureKeyboard = default;

        [FieldOffset(186)]
        public Bool8 WantTextInput = default;

        [FieldOffset(187)]
        public Bool8 WantSetMousePos = default;

        [FieldOffset(188)]
        public Bool8 WantSaveIniSettings = default;

        [FieldOffset(189)]
        public Bool8 NavActive = default;

        [FieldOffset(190)]
        public Bool8 NavVisible = default;

        /// <summary>
        /// The Bool8 flags run from 184 through 190, so the float is placed at the next 4-byte
        /// boundary, 192.
        /// </summary>
        [FieldOffset(192)]
        public float Framerate = 0f;

        [FieldOffset(196)]
        public int MetricsRenderVertices = 0;

        [FieldOffset(200)]
        public int MetricsRenderIndices = 0;

        [FieldOffset(204)]
        public int MetricsRenderWindows = 0;

        [FieldOffset(208)]
        public int MetricsActiveWindows = 0;

        /// <summary>
        /// MouseDelta ends at 220, and Ctx starts at 224 so that the pointer stays 8-byte aligned.
        /// </summary>
        [FieldOffset(212)]
        public float2 MouseDelta = default;

        [FieldOffset(224)]
        public ImGuiContextPtr Ctx = default;

        [FieldOffset(232)]
        public float2 MousePos = default;

        /// <summary>
        /// MouseDown is a 5-byte array at 240, followed by padding up to the float at 248.
        /// </summary>
        [FieldOffset(240)]
        public Bool8_5 MouseDown = default;

        [FieldOffset(248)]
        public float MouseWheel = 0f;

        [FieldOffset(252)]
        public float MouseWheelH = 0f;

        [FieldOffset(256)]
        public ImGuiMouseSource MouseSource = ImGuiMouseSource.Mouse;

        [FieldOffset(260)]
        public ImGuiID MouseHoveredViewport = default;

        [FieldOffset(264)]
        public Bool8 KeyCtrl = default;

        [FieldOffset(265)]
        public Bool8 KeyShift = default;

        [FieldOffset(266)]
        public Bool8 KeyAlt = default;

        [FieldOffset(267)]
        public Bool8 KeySuper = default;

        [FieldOffset(268)]
        public ImGuiKeyChord KeyMods = default;

        /// <summary>
        /// KeysData starts at 272 and the next field sits at 2752, so this inline array spans 2480
        /// bytes, which is 155 entries of the 16-byte ImGuiKeyData. Changing the count or the size
        /// of ImGuiKeyData moves every field after it.
        /// </summary>
        [FieldOffset(272)]
        public ImGuiKeyData_155 KeysData = default;

        /// <summary>
        /// This starts right after the 2480-byte key array ends, at 272 + 2480 = 2752.
        /// </summary>
        [FieldOffset(2752)]
        public Bool8 WantCaptureMouseUnlessPopupClose = default;

        [FieldOffset(2756)]
        public float2 MousePosPrev = default;

        /// <summary>
        /// This holds five float2 values of 8 bytes each, so it ends at 2804. The following double
        /// array starts at 2808 because a double needs 8-byte alignment.
        /// </summary>
        [FieldOffset(2764)]
        public float2_5 MouseClickedPos = default;

        /// <summary>
        /// The five doubles span 40 bytes, from 2808 to 2848, and each span accessor on ImGuiIOPtr
        /// hardcodes that same count of 5. The fixed size and the accessor length must change
        /// together, or the span reads past the array.
        /// </summary>
        [FieldOffset(2808)]
        public fixed double MouseClickedTime[5];

        [FieldOffset(2848)]
        public Bool8_5 MouseClicked = default;

        [FieldOffset(2853)]
        public Bool8_5 MouseDoubleClicked = default;

        /// <summary>
        /// These five ushorts fill 2858 to 2868 and sit directly after two 5-byte Bool8 arrays. The
        /// start at 2858 keeps them on a 2-byte boundary.
        /// </summary>
        [FieldOffset(2858)]
        public ushort_5 MouseClickedCount = default;

        [FieldOffset(2868)]
        public ushort_5 MouseClickedLastCount = default;

        /// <summary>
        /// This ends at 2883, and the gap up to 2888 puts MouseReleasedTime on an 8-byte boundary.
        /// </summary>
        [FieldOffset(2878)]
        public Bool8_5 MouseReleased = default;

        [FieldOffset(2888)]
        public fixed double MouseReleasedTime[5];

        [FieldOffset(2928)]
        public Bool8_5 MouseDownOwned = default;

        [FieldOffset(2933)]
        public Bool8_5 MouseDownOwnedUnlessPopupClose = default;

        [FieldOffset(2938)]
        public Bool8 MouseWheelRequestAxisSwap = default;

        [FieldOffset(2939)]
        public Bool8 MouseCtrlLeftAsRightClick = default;

        /// <summary>
        /// Five floats cover 2940 to 2960, which is where MouseDownDurationPrev begins. The two
        /// arrays are packed back to back with no padding between them.
        /// </summary>
        [FieldOffset(2940)]
        public fixed float MouseDownDuration[5];

        [FieldOffset(2960)]
        public fixed float MouseDownDurationPrev[5];

        /// <summary>
        /// Five float2 values take 40 bytes, from 2980 to 3020, which is where
        /// MouseDragMaxDistanceSqr begins.
        /// </summary>
        [FieldOffset(2980)]
        public float2_5 MouseDragMaxDistanceAbs = default;

        [FieldOffset(3020)]
        public fixed float MouseDragMaxDistanceSqr[5];

        [FieldOffset(3040)]
        public float PenPressure = 0f;

        [FieldOffset(3044)]
        public Bool8 AppFocusLost = default;

        [FieldOffset(3045)]
        public Bool8 AppAcceptingEvents = default;

        /// <summary>
        /// This 2-byte field fills 3046 to 3048 just ahead of the vector at 3048. The vector's 16
        /// bytes bring the struct to its declared size of 3064.
        /// </summary>
        [FieldOffset(3046)]
        public ushort InputQueueSurrogate = 0;

        [FieldOffset(3048)]
        public ImVector<uint> InputQueueCharacters = default;

        public ImGuiIO()
        {
        }
    }

    /// <summary>
    /// Instance of a value type (struct) mapping to ImGui's internal data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public partial struct ImGuiKeyData
    {
        /// <summary>
        /// Down is a single byte, and the floats start at 4. Each entry is 16 bytes, the stride the
        /// 155-entry array in ImGuiIO depends on.
        /// </summary>
        [FieldOffset(0)]
        public Bool8 Down = default;

        [FieldOffset(4)]
        public float DownDuration = 0f;

        [FieldOffset(8)]
        public float DownDurationPrev = 0f;

        [FieldOffset(12)]
        public float AnalogValue = 0f;

        public ImGuiKeyData()
        {
        }
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiKeyData"/>.
    /// </summary>
    public partial struct ImGuiKeyDataPtr
    {
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiKeyData"/>. Used for passthrough fields.
    /// </summary>
    /// <param name="ptr"> The pointer to <see cref="ImGuiKeyData"/> being wrapped. </param>
    public unsafe partial struct ImGuiKeyDataPtr(ImGuiKeyData* ptr) : INullable
    {
        private ImGuiKeyData* _ptr = ptr;

        /// <summary>
        /// The pointer to <see cref="ImGuiKeyData"/> being wrapped.
        /// </summary>
        public ImGuiKeyData* Ptr => _ptr;

        /// <inheritdoc />
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiKeyData"/> to <see cref="ImGuiKeyDataPtr"/>.
        /// </summary>
        /// <param name="ptr"> The pointer to <see cref="ImGuiKeyData"/> being converted. </param>
        /// <returns> A wrapper around the original pointer. </returns>
        public static implicit operator ImGuiKeyDataPtr(ImGuiKeyData* ptr)
        {
            return new ImGuiKeyDataPtr(ptr);
        }

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiKeyDataPtr"/> to <see cref="ImGuiKeyData"/>.
        /// </summary>
        /// <param name="wrapper"> The wrapper being converted. </param>
        /// <returns> The wrapped pointer. </returns>
        public static implicit operator ImGuiKeyData*(ImGuiKeyDataPtr wrapper)
        {
            return wrapper.Ptr;
        }
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiListClipper"/>. Used for passthrough fields.
    /// </summary>
    /// <param name="ptr"> The pointer to <see cref="ImGuiListClipper"/> being wrapped. </param>
    public unsafe partial struct ImGuiListClipperPtr(ImGuiListClipper* ptr) : INullable
    {
        private ImGuiListClipper* _ptr = ptr;

        /// <summary>
        /// The pointer to <see cref="ImGuiListClipper"/> being wrapped.
        /// </summary>
        public ImGuiListClipper* Ptr => _ptr;

        /// <inheritdoc />
        public bool IsNull() => _ptr == null;

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiListClipper"/> to <see cref="ImGuiListClipperPtr"/>.
        /// </summary>
        /// <param name="ptr"> The pointer to <see cref="ImGuiListClipper"/> being converted. </param>
        /// <returns> A wrapper around the original pointer. </returns>
        public static implicit operator ImGuiListClipperPtr(ImGuiListClipper* ptr)
        {
            return new ImGuiListClipperPtr(ptr);
        }

        /// <summary>
        /// Implicit conversion from <see cref="ImGuiListClipperPtr"/> to <see cref="ImGuiListClipper"/>.
        /// </summary>
        /// <param name="wrapper"> The wrapper being converted. </param>
        /// <returns> The wrapped pointer. </returns>
        public static implicit operator ImGuiListClipper*(ImGuiListClipperPtr wrapper)
        {
            return wrapper.Ptr;
        }
    }

    /// <summary>
    /// Instance of a value type (struct) mapping to ImGui's internal data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public partial struct ImGuiListClipper : IDisposable
    {
        [FieldOffset(0)]
        public ImGuiContextPtr Ctx = default;

        [FieldOffset(8)]
        public int DisplayStart = 0;

        [FieldOffset(12)]
        public int DisplayEnd = 0;

        [FieldOffset(16)]
        public int ItemsCount = 0;

        [FieldOffset(20)]
        public float ItemsHeight = 0f;

        /// <summary>
        /// StartPosY is a double and sits at offset 24, the next 8-byte boundary after ItemsHeight
        /// ends at 24.
        /// </summary>
        [FieldOffset(24)]
        public double StartPosY = 0d;

        [FieldOffset(32)]
        public double StartSeekOffsetY = 0d;

        [FieldOffset(40)]
        public nint TempData = 0;

        public ImGuiListClipper()
        {
        }

        /// <inheritdoc cref="ImGuiListClipperExtensions.End"/>
        public void Dispose() => this.End();
    }

    /// <summary>
    /// Wraps a pointer to <see cref="ImGuiListClipper"/>.
    /// </summary>
    public partial struct ImGuiListClipperPtr
    {
    }

    /// <summary>
    /// Instance of a value type (struct) mapping to ImGui's internal data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public partial struct ImGuiMultiSelectIO
    {
        /// <summary>
        /// An ImVector takes 16 bytes, so RangeSrcItem begins at 16.
        /// </summary>
        [FieldOffset(0)]
        public ImVector<ImGuiSelectionRequest> Requests = default;

        [FieldOffset(16)]
        public ulong RangeSrcItem = 0;

        [FieldOffset(24)]
        public ulong NavIdItem = 0;

        /// <summary>
        /// The two Bool8 fields occupy bytes 32 and 33. ItemsCount starts at 36 for 4-byte
        /// alignment, and ends at 40, which is the declared size.
        /// </summary>
        [FieldOffset(32)]
        public Bool8 NavIdSelected = default;

        [FieldOffset(33)]
        public Bool8 RangeSrcReset = default;

        [FieldOffset(36)]
        public int ItemsCount = 0;

        public ImGuiMultiSelectIO()
        {
        }
    }
}
