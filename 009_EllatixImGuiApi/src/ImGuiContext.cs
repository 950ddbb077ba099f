using Ellatix.ImGuiApi.Internal;
using Ellatix.ImGuiApi.InlineArrays;
using Ellatix.Numerics;
using Ellatix.Pointers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Explicit layout mirrors the native record byte for byte, so Size and every FieldOffset must
/// match the native build exactly. Adding, removing or moving a field here without the same change
/// natively makes every later field read the wrong bytes of the live context.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 11320)]
public unsafe struct ImGuiContext()
{
    /// <summary>
    /// True after calling Initialize()
    /// </summary>
    [FieldOffset(0)] public Bool8 Initialized;

    /// <summary>
    /// IO is embedded by value and runs from offset 8 up to PlatformIO at 3072, so the managed
    /// ImGuiIO must occupy at most 3064 bytes or it overlaps the next field.
    /// </summary>
    [FieldOffset(8)] public ImGuiIO IO;

    /// <summary>
    /// Platform interface.
    /// </summary>
    [FieldOffset(3072)] public ImGuiPlatformIO PlatformIO;

    /// <summary>
    /// Modify using PushStyleColor()/PopStyleColor()
    /// </summary>
    [FieldOffset(3400)] public ImGuiStyle Style;

    /// <summary>
    /// Copied from IO.ConfigFlags at NewFrame, so writing IO.ConfigFlags mid-frame does not change
    /// this value until the next frame starts.
    /// </summary>
    [FieldOffset(4676)] public ImGuiConfigFlags ConfigFlagsCurrFrame;   // = g.IO.ConfigFlags at the time of NewFrame()
    /// <summary>
    /// Holds the previous frame's flags; comparing it with ConfigFlagsCurrFrame shows which config
    /// flags changed between frames.
    /// </summary>
    [FieldOffset(4680)] public ImGuiConfigFlags ConfigFlagsLastFrame;
    /// <summary>
    /// ImVector here is a managed view over native memory, so its data pointer belongs to the
    /// native side and must not be freed or replaced from managed code.
    /// </summary>
    [FieldOffset(4688)] public ImVector<ImFontAtlasPtr> FontAtlases;        // Font atlases.
    /// <summary>
    /// Font and FontBaked are raw native pointers, valid only while the atlas that owns them is
    /// alive.
    /// </summary>
    [FieldOffset(4704)] public ImFontPtr Font;           // Currently bound font.
    [FieldOffset(4712)] public ImFontBakedPtr FontBaked;     // Currently bound _baked_ font data.
    /// <summary>
    /// FontSize, FontSizeBase and FontBakedScale belong together as a set; changing one alone
    /// leaves them inconsistent with the bound baked font.
    /// </summary>
    [FieldOffset(4720)] public float FontSize;
    [FieldOffset(4724)] public float FontSizeBase;
    /// <summary>
    /// Ratio example: a baked size of 26 for a font size of 13 gives a scale of 2.
    /// </summary>
    [FieldOffset(4728)] public float FontBakedScale;       // FontBaked->Size / Font->FontSize.

    [FieldOffset(4732)] public float FontRasterizerDensity;
    /// <summary>
    /// The gap before offset 4744 is alignment padding; DrawListSharedData needs 8-byte alignment.
    /// </summary>
    [FieldOffset(4736)] public float CurrentDpiScale;       // == ViewportFor(window).DpiScale of current window.
    [FieldOffset(4744)] public ImDrawListSharedData DrawListSharedData;
    /// <summary>
    /// Time is a double at an 8-aligned offset; reading it as a float would misread both halves.
    /// </summary>
    [FieldOffset(5312)] public double Time;
    /// <summary>
    /// FrameCount, FrameCountEnded, FrameCountPlatformEnded and FrameCountRendered record how far
    /// each stage of the frame has run. They are equal once a frame has fully finished.
    /// </summary>
    [FieldOffset(5320)] public int FrameCount;
    [FieldOffset(5324)] public int FrameCountEnded;
    [FieldOffset(5328)] public int FrameCountPlatformEnded;
    [FieldOffset(5332)] public int FrameCountRendered;
    [FieldOffset(5336)] public ImGuiID WithinEndChildID;      // Set within EndChild()
    [FieldOffset(5340)] public Bool8 WithinFrameScope;       // Set by NewFrame(), cleared by EndFrame()
    /// <summary>
    /// Bool8 fields take one byte each and pack at consecutive offsets, so they must not be retyped
    /// to a 4-byte bool.
    /// </summary>
    [FieldOffset(5341)] public Bool8 WithinFrameScopeWithImplicitWindow;//Set by NewFrame(), cleared by EndFrame() when the implicit debug window has been pushed
    [FieldOffset(5342)] public Bool8 GcCompactAll;           // Request full GC
    [FieldOffset(5343)] public Bool8 TestEngineHookItems;    // Will call test engine hooks: ImGuiTestEngineHook_ItemAdd(), ImGuiTestEngineHook_ItemInfo(), ImGuiTestEngineHook_Log()
    [FieldOffset(5344)] public nint TestEngine;                // Test engine user data
    /// <summary>
    /// Fixed 16-byte buffer for the context name. A name that fills all 16 bytes leaves no room for
    /// a terminator.
    /// </summary>
    [FieldOffset(5352)] public fixed byte ContextName[16];
    /// <summary>
    /// Events wait here until NewFrame applies them to IO; writing IO fields directly bypasses this
    /// queue.
    /// </summary>
    [FieldOffset(5368)] public ImVector<ImGuiInputEvent> InputEventsQueue;       // Input events which will be trickled/written into IO structure.
    [FieldOffset(5384)] public ImVector<ImGuiInputEvent> InputEventsTrail;       // Past input events processed in NewFrame(). This is to allow domain-specific application to access e.g mouse/pen trail.
    [FieldOffset(5400)] public ImGuiMouseSource InputEventsNextMouseSource;
    [FieldOffset(5404)] public uint InputEventsNextEventId;
    /// <summary>
    /// Windows, WindowsFocusOrder and WindowsTempSortBuffer hold pointers to the same native
    /// windows in different orders. Reordering one does not reorder the others.
    /// </summary>
    [FieldOffset(5408)] public ImVector<ImGuiWindowPtr> Windows;                  // Windows, sorted in display order, back to front
    [FieldOffset(5424)] public ImVector<ImGuiWindowPtr> WindowsFocusOrder;        // Windows, sorted in focus order, back to front.
    [FieldOffset(5440)] public ImVector<ImGuiWindowPtr> WindowsTempSortBuffer;    // Temporary buffer used in EndFrame() to reorder windows so parents are kept before their child
    [FieldOffset(5456)] public ImVector<ImGuiWindowStackData> CurrentWindowStack;
    /// <summary>
    /// Looking a window up by ID through this storage avoids a linear scan of Windows.
    /// </summary>
    [FieldOffset(5472)] public ImGuiStorage WindowsById;           // Map window's ImGuiID to ImGuiWindow*
    [FieldOffset(5488)] public int WindowsActiveCount;        // Number of unique windows submitted by frame
    [FieldOffset(5492)] public float WindowsBorderHoverPadding;  // Padding around resizable windows for which hovering on counts as hovering the window == ImMax(style.TouchExtraPadding, WINDOWS_HOVER_PADDING).
    [FieldOffset(5496)] public ImGuiID DebugBreakInWindow;       // Set to break in Begin() call.
    /// <summary>
    /// Every window pointer from here on is 8 bytes, so these fields assume a 64-bit process.
    /// </summary>
    [FieldOffset(5504)] public ImGuiWindowPtr CurrentWindow;              // Window being drawn into
    [FieldOffset(5512)] public ImGuiWindowPtr HoveredWindow;              // Window the mouse is hovering. Will typically catch mouse inputs.
    [FieldOffset(5520)] public ImGuiWindowPtr HoveredWindowUnderMovingWindow;// Hovered window ignoring MovingWindow. Only set if MovingWindow is set.
    [FieldOffset(5528)] public ImGuiWindowPtr HoveredWindowBeforeClear;   // Window the mouse is hovering. Filled even with _NoMouse. This is currently useful for multi-context compositor applications.
    [FieldOffset(5536)] public ImGuiWindowPtr MovingWindow;               // Track the window we clicked on (in order to preserve focus). The actual window that is moved is generally MovingWindow->RootWindowDockTree.
    [FieldOffset(5544)] public ImGuiWindowPtr WheelingWindow;             // Track the window we started mouse-wheeling on. Until a timer elapse or mouse has moved, generally keep scrolling the same window even if during the course of scrolling the mouse ends up hovering a child window.
    [FieldOffset(5552)] public float2 WheelingWindowRefMousePos;
    /// <summary>
    /// WheelingWindowStartFrame through WheelingAxisAvg keep wheel scrolling on the window where it
    /// began. They only matter while WheelingWindow or its start frame is set.
    /// </summary>
    [FieldOffset(5560)] public int WheelingWindowStartFrame;  // This may be set one frame before WheelingWindow is != NULL
    [FieldOffset(5564)] public int WheelingWindowScrolledFrame;
    [FieldOffset(5568)] public float WheelingWindowReleaseTimer;
    [FieldOffset(5572)] public float2 WheelingWindowWheelRemainder;
    [FieldOffset(5580)] public float2 WheelingAxisAvg;
    [FieldOffset(5588)] public ImGuiID DebugDrawIdConflictsId;    // Set when we detect multiple items with the same identifier
    [FieldOffset(5592)] public ImGuiID DebugHookIdInfo;           // Will call core hooks: DebugHookIdInfo() from GetID functions, used by ID Stack Tool [next HoveredId/ActiveId to not pull in an extra cache-line]
    [FieldOffset(5596)] public ImGuiID HoveredId;                 // Hovered widget, filled during the frame
    [FieldOffset(5600)] public ImGuiID HoveredIdPreviousFrame;
    [FieldOffset(5604)] public int HoveredIdPreviousFrameItemCount;// Count numbers of items using the same ID as last frame's hovered id
    [FieldOffset(5608)] public float HoveredIdTimer;               // Measure contiguous hovering time
    [FieldOffset(5612)] public float HoveredIdNotActiveTimer;      // Measure contiguous hovering time where the item has not been active
    [FieldOffset(5616)] public Bool8 HoveredIdAllowOverlap;
    [FieldOffset(5617)] public Bool8 HoveredIdIsDisabled;         // At least one widget passed the rect test, but has been discarded by disabled flag or popup inhibit. May be true even if HoveredId == 0.
    [FieldOffset(5618)] public Bool8 ItemUnclipByLog;             // Disable ItemAdd() clipping.
    [FieldOffset(5620)] public ImGuiID ActiveId;                  // Active widget
    /// <summary>
    /// Stored as an ID rather than a bool so it can be compared against ActiveId after the widget
    /// has gone.
    /// </summary>
    [FieldOffset(5624)] public ImGuiID ActiveIdIsAlive;           // Active widget has been seen this frame (we can't use a bool as the item may disappear before we can use this)
    [FieldOffset(5628)] public float ActiveIdTimer;
    [FieldOffset(5632)] public Bool8 ActiveIdIsJustActivated;     // Set at the time of activation for one frame
    [FieldOffset(5633)] public Bool8 ActiveIdAllowOverlap;        // Active widget allows another widget to steal active id
    [FieldOffset(5634)] public Bool8 ActiveIdNoClearOnFocusLoss;
    [FieldOffset(5635)] public Bool8 ActiveIdHasBeenPressedBefore;// Track whether the active id led to a press (this is to allow changing between PressOnClick/PressOnRelease without pressing twice).
    [FieldOffset(5636)] public Bool8 ActiveIdHasBeenEditedBefore; // Was the value associated to the widget ever edited over the course of the active state.
    [FieldOffset(5637)] public Bool8 ActiveIdHasBeenEditedThisFrame;
    [FieldOffset(5638)] public Bool8 ActiveIdFromShortcut;
    /// <summary>
    /// The 1-byte gap after ActiveIdFromShortcut keeps ActiveIdMouseButton 4-byte aligned.
    /// </summary>
    [FieldOffset(5640)] public int ActiveIdMouseButton;
    [FieldOffset(5644)] public float2 ActiveIdClickOffset;        // Clicked offset from upper-left corner, if applicable (currently only set by ButtonBehavior)
    [FieldOffset(5656)] public ImGuiWindowPtr ActiveIdWindow;
    [FieldOffset(5664)] public ImGuiInputSource ActiveIdSource;             // Activating source: ImGuiInputSource_Mouse OR ImGuiInputSource_Keyboard OR ImGuiInputSource_Gamepad
    [FieldOffset(5668)] public ImGuiID ActiveIdPreviousFrame;
    [FieldOffset(5672)] public ImGuiDeactivatedItemData DeactivatedItemData;
    /// <summary>
    /// Filled only by the drag and slider widgets, so for any other active widget this holds stale
    /// data.
    /// </summary>
    [FieldOffset(5684)] public ImGuiDataTypeStorage ActiveIdValueOnActivation;// Backup of initial value at the time of activation. ONLY SET BY SPECIFIC WIDGETS: DragXXX and SliderXXX.
    [FieldOffset(5692)] public ImGuiID LastActiveId;             // Store the last non-zero ActiveId, useful for animation.
    [FieldOffset(5696)] public float LastActiveIdTimer;           // Store the last non-zero ActiveId timer since the beginning of activation, useful for animation.
    /// <summary>
    /// The three key timestamps are doubles on the same clock as Time, so compare them with Time,
    /// not with float timers.
    /// </summary>
    [FieldOffset(5704)] public double LastKeyModsChangeTime;  // Record the last time key mods changed (affect repeat delay when using shortcut logic)
    [FieldOffset(5712)] public double LastKeyModsChangeFromNoneTime;// Record the last time key mods changed away from being 0 (affect repeat delay when using shortcut logic)
    [FieldOffset(5720)] public double LastKeyboardKeyPressTime; // Record the last time a keyboard key (ignore mouse/gamepad ones) was pressed.
    /// <summary>
    /// Fixed 20-byte bitset, exactly filling the space up to KeysOwnerData at 5748.
    /// </summary>
    [FieldOffset(5728)] public ImBitArrayForNamedKeys KeysMayBeCharInput;  // Lookup to tell if a key can emit char input, see IsKeyChordPotentiallyCharInput(). sizeof() = 20 bytes
    /// <summary>
    /// Ownership data spans 5748 to 7608, 1860 bytes in all; the inline array length must match the
    /// native count of named keys.
    /// </summary>
    [FieldOffset(5748)] public ImGuiKeyOwnerData_155 KeysOwnerData;
    [FieldOffset(7608)] public ImGuiKeyRoutingTable KeysRoutingTable;
    [FieldOffset(7952)] public uint ActiveIdUsingNavDirMask;    // Active widget will want to read those nav move requests (e.g. can activate a button and move away from it)
    [FieldOffset(7956)] public Bool8 ActiveIdUsingAllKeyboardKeys;// Active widget will want to read all keyboard keys inputs. (this is a shortcut for not taking ownership of 100+ keys, frequently used by drag operations)
    /// <summary>
    /// Left at zero, no break is triggered.
    /// </summary>
    [FieldOffset(7960)] public ImGuiKeyChord DebugBreakInShortcutRouting; // Set to break in SetShortcutRouting()/Shortcut() calls.

    // Next window/item data
    [FieldOffset(7964)] public ImGuiID CurrentFocusScopeId;       // Value for currently appending items == g.FocusScopeStack.back(). Not to be mistaken with g.NavFocusScopeId.
    /// <summary>
    /// Mirrors the top of ItemFlagsStack, so it must be restored whenever that stack is popped.
    /// </summary>
    [FieldOffset(7968)] public ImGuiItemFlags CurrentItemFlags;  // Value for currently appending items == g.ItemFlagsStack.back()
    [FieldOffset(7972)] public ImGuiID DebugLocateId;             // Storage for DebugLocateItemOnHover() feature: this is read by ItemAdd() so we keep it in a hot/cached location
    /// <summary>
    /// NextItemData and NextWindowData are consumed by the next item or window submitted, so values
    /// written here apply only once.
    /// </summary>
    [FieldOffset(7976)] public ImGuiNextItemData NextItemData;                 // Storage for SetNextItem** functions
    [FieldOffset(8032)] public ImGuiLastItemData LastItemData;                 // Storage for last submitted item (setup by ItemAdd)
    [FieldOffset(8112)] public ImGuiNextWindowData NextWindowData;               // Storage for SetNextWindow** functions
    [FieldOffset(8272)] public Bool8 DebugShowGroupRects;
    [FieldOffset(8276)] public ImGuiCol DebugFlashStyleColorIdx;

    // Shared stacks
    [FieldOffset(8280)] public ImVector<ImGuiColorMod> ColorStack;             // Stack for PushStyleColor()/PopStyleColor() - inherited by Begin()
    /// <summary>
    /// The color, style var and font stacks must each be balanced within a frame; the sizes
    /// recorded in StackSizesInNewFrame are what error recovery restores them to.
    /// </summary>
    [FieldOffset(8296)] public ImVector<ImGuiStyleMod> StyleVarStack;          // Stack for PushStyleVar()/PopStyleVar() - inherited by Begin()
    [FieldOffset(8312)] public ImVector<ImFontStackData> FontStack;              // Stack for PushFont()/PopFont() - inherited by Begin()
    [FieldOffset(8328)] public ImVector<ImGuiFocusScopeData> FocusScopeStack;       // Stack for PushFocusScope()/PopFocusScope() - inherited by BeginChild(), pushed into by Begin()
    [FieldOffset(8344)] public ImVector<int> ItemFlagsStack;      // Stack for PushItemFlag()/PopItemFlag() - inherited by Begin()
    [FieldOffset(8360)] public ImVector<ImGuiGroupData> GroupStack;            // Stack for BeginGroup()/EndGroup() - not inherited by Begin()
    /// <summary>
    /// OpenPopupStack persists across frames, while BeginPopupStack is rebuilt every frame.
    /// </summary>
    [FieldOffset(8376)] public ImVector<ImGuiPopupData> OpenPopupStack;        // Which popups are open (persistent)
    [FieldOffset(8392)] public ImVector<ImGuiPopupData> BeginPopupStack;       // Which level of BeginPopup() we are in (reset every frame)
    [FieldOffset(8408)] public ImVector<ImGuiTreeNodeStackData> TreeNodeStack;          // Tree node stack (for TreePush/TreePop)

    // Viewport/Platform windows
    [FieldOffset(8424)] public ImVector<ImGuiViewportPPtr> Viewports;             // Active viewports (always 1+, and generally 1 unless multi-viewports are enabled). Each viewports hold their copy of ImDrawData.
    [FieldOffset(8440)] public ImGuiViewportPPtr CurrentViewport;         // We track changes of viewport (happening in Begin) so we can call Platform_OnChangedViewport()
    [FieldOffset(8448)] public ImGuiViewportPPtr MouseViewport;
    [FieldOffset(8456)] public ImGuiViewportPPtr MouseLastHoveredViewport;// Last known viewport that was hovered by mouse (even if we are not hovering any viewport any more) + honoring the _NoInputs flag.
    [FieldOffset(8464)] public ImGuiID PlatformLastFocusedViewportId;
    [FieldOffset(8472)] public ImGuiPlatformMonitor FallbackMonitor;    // Virtual monitor used as fallback if backend doesn't provide monitor information.
    [FieldOffset(8520)] public floatRect PlatformMonitorsFullWorkRect; // Bounding box of all platform monitors
    [FieldOffset(8536)] public int ViewportCreatedCount;      // Unique sequential creation counter (mostly for testing/debugging)
    [FieldOffset(8540)] public int PlatformWindowsCreatedCount;// Unique sequential creation counter (mostly for testing/debugging)
    /// <summary>
    /// Each focus change raises this counter by one, so a larger stamp on a viewport means it was
    /// focused more recently.
    /// </summary>
    [FieldOffset(8544)] public int ViewportFocusedStampCount;  // Every time the front-most window changes, we stamp its viewport with an incrementing counter

    // Keyboard/Gamepad Navigation
    [FieldOffset(8548)] public Bool8 NavCursorVisible;         // Nav focus cursor is visible (rendered).
    [FieldOffset(8549)] public Bool8 NavHighlightItemUnderNav; // Don't use mouse position to highlight an item when using Tab (and disable hover on mouse move).
    [FieldOffset(8550)] public Bool8 NavMousePosDirty;         // When set we will update mouse position if io.ConfigNavMoveSetMousePos is set (not enabled by default)
    [FieldOffset(8551)] public Bool8 NavIdIsAlive;             // Nav widget has been seen this frame ~~ NavRectRel is valid
    [FieldOffset(8552)] public ImGuiID NavId;                     // Focused item for navigation
    [FieldOffset(8560)] public ImGuiWindowPtr NavWindow;                  // Focused window for navigation. Could be called 'FocusedWindow'
    [FieldOffset(8568)] public ImGuiID NavFocusScopeId;           // Focused focus scope (e.g. selection code often wants to "clear other items" when landing on an item of the same scope)
    [FieldOffset(8572)] public ImGuiNavLayer NavLayer;                  // Focused layer (main scrolling layer, or menu/title bar layer)
    /// <summary>
    /// NavActivateId, NavActivateDownId and NavActivatePressedId are all zero while ActiveId is
    /// set, since each requires ActiveId == 0.
    /// </summary>
    [FieldOffset(8576)] public ImGuiID NavActivateId;             // ~~ (g.ActiveId == 0) && (IsKeyPressed(ImGuiKey_Space) || IsKeyDown(ImGuiKey_Enter) || IsKeyPressed(ImGuiKey_Enter)) ? NavId : 0, also set when calling ActivateItem()
    [FieldOffset(8580)] public ImGuiID NavActivateDownId;         // ~~ (g.ActiveId == 0) && (IsKeyDown(ImGuiKey_Space)    || IsKeyDown(ImGuiKey_Enter)) ? NavId : 0
    [FieldOffset(8584)] public ImGuiID NavActivatePressedId;      // ~~ (g.ActiveId == 0) && (IsKeyPressed(ImGuiKey_Space)  || IsKeyPressed(ImGuiKey_Enter) || IsKeyPressed(ImGuiKey_KeypadEnter)) ? NavId : 0 (no repeat)
    [FieldOffset(8588)] public ImGuiActivateFlags NavActivateFlags;
    /// <summary>
    /// The first entry equals NavFocusScopeId; an empty vector means there is no scope to route
    /// through.
    /// </summary>
    [FieldOffset(8592)] public ImVector<ImGuiFocusScopeData> NavFocusRoute;             // Reversed copy focus scope stack for NavId (excluding the NavFocusScopeId itself). First entry is == NavFocusScopeId.
    [FieldOffset(8608)] public ImGuiID NavHighlightActivatedId;
    [FieldOffset(8612)] public float NavHighlightActivatedTimer;
    /// <summary>
    /// Setting this takes effect on the next frame, not the current one.
    /// </summary>
    [FieldOffset(8616)] public ImGuiID NavNextActivateId;         // Set by ActivateItem(), queued until next frame.
    [FieldOffset(8620)] public ImGuiActivateFlags NavNextActivateFlags;
    [FieldOffset(8624)] public ImGuiInputSource NavInputSource;           // Keyboard or Gamepad mode? THIS IS ONLY USED OR MAINTAINED FOR INTERNAL PURPOSE
    /// <summary>
    /// Eight bytes at an 8-aligned offset; the gap after NavInputSource exists for that alignment.
    /// </summary>
    [FieldOffset(8632)] public ulong NavLastValidSelectionUserData; // Last valid data an app passed to SetNextItemSelectionUser().
    /// <summary>
    /// Signed byte, so it counts from at most 127.
    /// </summary>
    [FieldOffset(8640)] public sbyte NavCursorHideFrames;
    /// <summary>
    /// Meant to equal NavMoveRequest or NavInitRequest; setting only one of these leaves ItemAdd's
    /// early-out inconsistent.
    /// </summary>
    [FieldOffset(8641)] public Bool8 NavAnyRequest;           // ~~ NavMoveRequest || NavInitRequest // this is to perform early out in ItemAdd()
    [FieldOffset(8642)] public Bool8 NavInitRequest;            // Init request for appearing window to select first item
    [FieldOffset(8643)] public Bool8 NavInitRequestFromMove;
    [FieldOffset(8648)] public ImGuiNavItemData NavInitResult;                 // Init request result (first item of the window, or one for which SetItemDefaultFocus() was called)
    /// <summary>
    /// A request submitted this frame has its result processed at the next NewFrame.
    /// </summary>
    [FieldOffset(8704)] public Bool8 NavMoveSubmitted;               // Move request submitted, will process result on next NewFrame()
    [FieldOffset(8705)] public Bool8 NavMoveScoringItems;            // Move request submitted, still scoring incoming items
    [FieldOffset(8706)] public Bool8 NavMoveForwardToNextFrame;
    [FieldOffset(8708)] public ImGuiNavMoveFlags NavMoveFlags;
    [FieldOffset(8712)] public ImGuiScrollFlags NavMoveScrollFlags;
    [FieldOffset(8716)] public ImGuiKeyChord NavMoveKeyMods;
    [FieldOffset(8720)] public ImGuiDir NavMoveDir;                   // Direction of the move request (left/right/up/down)
    [FieldOffset(8724)] public ImGuiDir NavMoveDirForDebug;
    [FieldOffset(8728)] public ImGuiDir NavMoveClipDir;
    [FieldOffset(8732)] public floatRect NavScoringRect;       // Rectangle used for scoring, in screen space. Based of window->NavRectRel[], modified for directional navigation scoring.
    [FieldOffset(8748)] public floatRect NavScoringNoClipRect; // Some nav operations (such as PageUp/PageDown) enforce a region which clipper will attempt to always keep submitted
    [FieldOffset(8764)] public int NavScoringDebugCount;      // Metrics for debugging
    /// <summary>
    /// Sign gives the tab direction, with 0 meaning tabbing started with no nav ID.
    /// </summary>
    [FieldOffset(8768)] public int NavTabbingDir;             // Generally -1 or +1, 0 when tabbing without a nav id
    /// <summary>
    /// Only counts while positive, so zero or negative means no tabbing count is in progress.
    /// </summary>
    [FieldOffset(8772)] public int NavTabbingCounter;         // >0 when counting items for tabbing
    /// <summary>
    /// The four result records are 56 bytes each, as the offsets from 8776 to 9000 show.
    /// </summary>
    [FieldOffset(8776)] public ImGuiNavItemData NavMoveResultLocal;            // Best move request candidate within NavWindow
    [FieldOffset(8832)] public ImGuiNavItemData NavMoveResultLocalVisible;     // Best move request candidate within NavWindow that are mostly visible (when using ImGuiNavMoveFlags_AlsoScoreVisibleSet flag)
    [FieldOffset(8888)] public ImGuiNavItemData NavMoveResultOther;            // Best move request candidate within NavWindow's flattened hierarchy (when using ImGuiWindowFlags_NavFlattened flag)
    [FieldOffset(8944)] public ImGuiNavItemData NavTabbingResultFirst;          // First tabbing request candidate within NavWindow and flattened hierarchy

    // Navigation: record of last move request
    [FieldOffset(9000)] public ImGuiID NavJustMovedFromFocusScopeId; // Just navigated from this focus scope id (result of a successfully MoveRequest).
    [FieldOffset(9004)] public ImGuiID NavJustMovedToId;         // Just navigated to this id (result of a successfully MoveRequest).
    [FieldOffset(9008)] public ImGuiID NavJustMovedToFocusScopeId;// Just navigated to this focus scope id (result of a successfully MoveRequest).
    [FieldOffset(9012)] public ImGuiKeyChord NavJustMovedToKeyMods;
    [FieldOffset(9016)] public Bool8 NavJustMovedToIsTabbing;      // Copy of ImGuiNavMoveFlags_IsTabbing. Maybe we should store whole flags.
    [FieldOffset(9017)] public Bool8 NavJustMovedToHasSelectionData;// Copy of move result's ItemFlags & ImGuiItemFlags_HasSelectionUserData.

    // Navigation: Windowing (CTRL+TAB for list, or Menu button + keys or directional pads to move/resize)
    [FieldOffset(9018)] public Bool8 ConfigNavWindowingWithGamepad;// Enable windowing navigation with a gamepad.
    [FieldOffset(9020)] public ImGuiKeyChord ConfigNavWindowingKeyNext;
    [FieldOffset(9024)] public ImGuiKeyChord ConfigNavWindowingKeyPrev;
    /// <summary>
    /// Shown top-most only while set; clearing it ends the Ctrl+Tab display.
    /// </summary>
    [FieldOffset(9032)] public ImGuiWindowPtr NavWindowingTarget;         // Target window when doing CTRL+Tab (or Pad Menu + FocusPrev/Next), this window is temporarily displayed top-most!
    /// <summary>
    /// Kept after the target is cleared so the fade-out can finish; it goes null once DimBgRatio
    /// and the highlight alpha reach 0.
    /// </summary>
    [FieldOffset(9040)] public ImGuiWindowPtr NavWindowingTargetAnim;     // Record of last valid NavWindowingTarget until DimBgRatio and NavWindowingHighlightAlpha becomes 0.0f, so the fade-out can stay on it.
    [FieldOffset(9048)] public ImGuiWindowPtr NavWindowingListWindow;     // Internal window actually listing the CTRL+Tab contents
    [FieldOffset(9056)] public float NavWindowingTimer;
    [FieldOffset(9060)] public float NavWindowingHighlightAlpha;
    [FieldOffset(9064)] public ImGuiInputSource NavWindowingInputSource;  // Keyboard or Gamepad mode? THIS IS ONLY USED OR MAINTAINED FOR INTERNAL PURPOSE
    [FieldOffset(9068)] public Bool8 NavWindowingToggleLayer;       // Set when pressing Alt while performing a Ctrl+Tab
    [FieldOffset(9072)] public ImGuiKey NavWindowingToggleKey;
    [FieldOffset(9076)] public float2 NavWindowingAccumDeltaPos;
    [FieldOffset(9084)] public float2 NavWindowingAccumDeltaSize;

    // Render
    [FieldOffset(9092)] public float DimBgRatio;            // 0.0..1.0 animation when fading in a dimming background (for modal window and CTRL+TAB list)

    // Drag and Drop
    [FieldOffset(9096)] public Bool8 DragDropActive;
    [FieldOffset(9097)] public Bool8 DragDropWithinSource;      // Set when within a BeginDragDropXXX/EndDragDropXXX block for a drag source.
    [FieldOffset(9098)] public Bool8 DragDropWithinTarget;      // Set when within a BeginDragDropXXX/EndDragDropXXX block for a drag target.
    [FieldOffset(9100)] public ImGuiDragDropFlags DragDropSourceFlags;
    [FieldOffset(9104)] public int DragDropSourceFrameCount;
    [FieldOffset(9108)] public int DragDropMouseButton;
    /// <summary>
    /// The payload holds only a pointer and a size. Its data lives in DragDropPayloadBufLocal for
    /// small payloads and in DragDropPayloadBufHeap otherwise, so it becomes dangling if either
    /// buffer changes under it.
    /// </summary>
    [FieldOffset(9112)] public ImGuiPayload DragDropPayload;
    [FieldOffset(9176)] public floatRect DragDropTargetRect;       // Store rectangle of current target candidate (we favor small targets when overlapping)
    [FieldOffset(9192)] public floatRect DragDropTargetClipRect;   // Store ClipRect at the time of item's drawing
    [FieldOffset(9208)] public ImGuiID DragDropTargetId;
    [FieldOffset(9212)] public ImGuiDragDropFlags DragDropAcceptFlags;
    /// <summary>
    /// When targets overlap, the one with the smaller surface wins, so a new candidate is accepted
    /// only if its area is below this value.
    /// </summary>
    [FieldOffset(9216)] public float DragDropAcceptIdCurrRectSurface; // Target item surface (we resolve overlapping targets by prioritizing the smaller surface)
    [FieldOffset(9220)] public ImGuiID DragDropAcceptIdCurr;        // Target item id (set at the time of accepting the payload)
    [FieldOffset(9224)] public ImGuiID DragDropAcceptIdPrev;        // Target item id from previous frame (we need to store this to allow overlap of drag source/target)
    /// <summary>
    /// Compared with FrameCount to tell whether a target accepted the payload on the current frame.
    /// </summary>
    [FieldOffset(9228)] public int DragDropAcceptFrameCount; // Last time a target expressed a desire to accept the source
    [FieldOffset(9232)] public ImGuiID DragDropHoldJustPressedId;   // Set when holding a payload just made ButtonBehavior() return a press.
    [FieldOffset(9240)] public ImVector<byte> DragDropPayloadBufHeap;      // We don't expose the ImVector<> directly, ImGuiPayload only holds pointer+size
    /// <summary>
    /// The local buffer is 16 bytes; larger payloads go to the heap buffer.
    /// </summary>
    [FieldOffset(9256)] public fixed byte DragDropPayloadBufLocal[16];       // Local buffer for small payloads

    // Clipper
    [FieldOffset(9272)] public int ClipperTempDataStacked;
    [FieldOffset(9280)] public ImVector<ImGuiListClipperData> ClipperTempData;

    // Tables
    [FieldOffset(9296)] public ImGuiTablePtr CurrentTable;
    [FieldOffset(9304)] public ImGuiID DebugBreakInTable;            // Set to break in BeginTable() call.
    /// <summary>
    /// Use this count rather than TablesTempData.Size for the nesting depth, since old entries stay
    /// allocated.
    /// </summary>
    [FieldOffset(9308)] public int TablesTempDataStacked;       // Temporary table data size (because we leave previous instances undestructed, we generally don't use TablesTempData.Size)
    [FieldOffset(9312)] public ImVector<ImGuiTableTempData> TablesTempData;           // Temporary table data (buffers reused/shared across instances, support nesting)
    [FieldOffset(9328)] public ImPool<ImGuiTable> Tables;                  // Persistent table data
    /// <summary>
    /// Indexed in step with Tables, so both must keep the same number of entries.
    /// </summary>
    [FieldOffset(9368)] public ImVector<float> TablesLastTimeActive;       // Last used timestamp of each tables (SOA, for efficient GC)
    [FieldOffset(9384)] public ImVector<ImDrawChannel> DrawChannelsTempMergeBuffer;

    // Tab bars
    [FieldOffset(9400)] public ImGuiTabBarPtr CurrentTabBar;
    [FieldOffset(9408)] public ImPool<ImGuiTabBar> TabBars;
    [FieldOffset(9448)] public ImVector<ImGuiPtrOrIndex> CurrentTabBarStack;
    [FieldOffset(9464)] public ImVector<ImGuiShrinkWidthItem> ShrinkWidthBuffer;

    // Multi-Select state
    [FieldOffset(9480)] public ImGuiBoxSelectState BoxSelectState;
    [FieldOffset(9584)] public ImGuiMultiSelectTempDataPtr CurrentMultiSelect;
    /// <summary>
    /// Same rule as the tables: this count, not MultiSelectTempData.Size, gives the live depth.
    /// </summary>
    [FieldOffset(9592)] public int MultiSelectTempDataStacked;  // Temporary multi-select data size (because we leave previous instances undestructed, we generally don't use MultiSelectTempData.Size)
    [FieldOffset(9600)] public ImVector<ImGuiMultiSelectTempData> MultiSelectTempData;
    [FieldOffset(9616)] public ImPool<ImGuiMultiSelectState> MultiSelectStorage;

    // Hover Delay system
    [FieldOffset(9656)] public ImGuiID HoverItemDelayId;
    [FieldOffset(9660)] public ImGuiID HoverItemDelayIdPreviousFrame;
    [FieldOffset(9664)] public float HoverItemDelayTimer;                // Currently used by IsItemHovered()
    [FieldOffset(9668)] public float HoverItemDelayClearTimer;           // Currently used by IsItemHovered(): grace time before g.TooltipHoverTimer gets cleared.
    [FieldOffset(9672)] public ImGuiID HoverItemUnlockedStationaryId; // Mouse has once been stationary on this item. Only reset after departing the item.
    [FieldOffset(9676)] public ImGuiID HoverWindowUnlockedStationaryId;// Mouse has once been stationary on this window. Only reset after departing the window.

    // Mouse state
    [FieldOffset(9680)] public ImGuiMouseCursor MouseCursor;
    [FieldOffset(9684)] public float MouseStationaryTimer;       // Time the mouse has been stationary (with some loose heuristic to handle mouse movement to and over e.g. spinner/slider ui widgets)
    [FieldOffset(9688)] public float2 MouseLastValidPos;

    // Widget state
    [FieldOffset(9696)] public ImGuiInputTextState InputTextState;
    [FieldOffset(9816)] public ImGuiInputTextDeactivatedState InputTextDeactivatedState;
    /// <summary>
    /// A baked font held by value is swapped in while a password field is drawn; its flags are
    /// backed up next to it so both can be restored together.
    /// </summary>
    [FieldOffset(9840)] public ImFontBaked InputTextPasswordFontBackupBaked;
    [FieldOffset(9944)] public ImFontFlags InputTextPasswordFontBackupFlags;
    [FieldOffset(9948)] public ImGuiID TempInputId;                   // Temporary text input when CTRL+clicking on a slider, etc.
    [FieldOffset(9952)] public ImGuiDataTypeStorage DataTypeZeroValue;       // 0 for signed/unsigned values, 0.0f or 0.0 for float/double.
    [FieldOffset(9960)] public int BeginMenuDepth;
    [FieldOffset(9964)] public int BeginComboDepth;
    [FieldOffset(9968)] public ImGuiColorEditFlags ColorEditOptions;       // Store user options for color edit widgets
    [FieldOffset(9972)] public ImGuiID ColorEditCurrentID;         // Set temporarily while inside of the parent-most ColorEdit4/ColorPicker4 (because they call each others).
    [FieldOffset(9976)] public ImGuiID ColorEditSavedID;           // ID we are saving/restoring HSV for
    [FieldOffset(9980)] public float ColorEditSavedHue;            // Backup of last Hue associated to LastColor, so we can restore Hue in lossy RGB<>HSV round trips
    [FieldOffset(9984)] public float ColorEditSavedSat;            // Backup of last Saturation associated to LastColor, so we can restore Saturation in lossy RGB<>HSV round trips
    /// <summary>
    /// Alpha is kept at 0 so only the RGB channels take part in comparisons.
    /// </summary>
    [FieldOffset(9988)] public uint ColorEditSavedColor;         // RGB value with alpha set to 0.
    [FieldOffset(9992)] public float4 ColorPickerRef;               // Initial/reference color at the time of opening the color picker.
    [FieldOffset(10008)] public ImGuiComboPreviewData ComboPreviewData;
    [FieldOffset(10056)] public floatRect WindowResizeBorderExpectedRect;  // Expected border rect, switch to relative edit if moving
    [FieldOffset(10072)] public Bool8 WindowResizeRelativeMode;
    /// <summary>
    /// 0 scrolls to the clicked spot; +1 or -1 pages in the direction of the mouse.
    /// </summary>
    [FieldOffset(10074)] public short ScrollbarSeekMode;                 // 0: scroll to clicked location, +/-1: PageDown/PageUp in direction of mouse
    [FieldOffset(10076)] public float ScrollbarClickDeltaToGrabCenter;     // Distance between mouse and center of grab box, normalized in parent space.
    [FieldOffset(10080)] public float SliderGrabClickOffset;
    [FieldOffset(10084)] public float SliderCurrentAccum;          // Accumulated slider delta when using navigation controls.
    [FieldOffset(10088)] public Bool8 SliderCurrentAccumDirty;       // Has the accumulated slider delta changed since last time we tried to apply it?
    [FieldOffset(10089)] public Bool8 DragCurrentAccumDirty;
    [FieldOffset(10092)] public float DragCurrentAccum;            // Accumulator for dragging modification. Always high-precision, not rounded by end-user precision settings
    /// <summary>
    /// Example: with speed 0, a range from 0 to 100 and a ratio of 0.01, each drag step changes the
    /// value by 1.
    /// </summary>
    [FieldOffset(10096)] public float DragSpeedDefaultRatio;       // If speed == 0.0f, uses (max-min) * DragSpeedDefaultRatio
    [FieldOffset(10100)] public float DisabledAlphaBackup;         // Backup for style_.Alpha for BeginDisabled()
    /// <summary>
    /// DisabledStackSize and TooltipOverrideCount are 16-bit, so they overflow past 32767.
    /// </summary>
    [FieldOffset(10104)] public short DisabledStackSize;
    [FieldOffset(10106)] public short TooltipOverrideCount;
    [FieldOffset(10112)] public ImGuiWindowPtr TooltipPreviousWindow;       // Window of last tooltip submitted during the frame
    [FieldOffset(10120)] public ImVector<byte> ClipboardHandlerData;           // If no custom clipboard handler is defined
    [FieldOffset(10136)] public ImVector<uint> MenusIdSubmittedThisFrame;      // A list of menu IDs that were rendered at least once
    [FieldOffset(10152)] public ImGuiTypingSelectState TypingSelectState;          // State for GetTypingSelectRequest()
    [FieldOffset(10256)] public ImGuiPlatformImeData PlatformImeData;               // Data updated by current frame
    /// <summary>
    /// Comparing this with PlatformImeData finds changes; the IME handler is called only when the
    /// two differ.
    /// </summary>
    [FieldOffset(10276)] public ImGuiPlatformImeData PlatformImeDataPrev;           // Previous frame data. When changed we call the platform_io.Platform_SetImeDataFn() handler.

    // Extensions
    [FieldOffset(10296)] public ImVector<ImTextureDataPtr> UserTextures;           // Textures requested by user. We automatically manage life time of each of them.
    [FieldOffset(10312)] public ImGuiDockContext DockContext;
    [FieldOffset(10368)] public nint DockNodeWindowMenuHandler;
    [FieldOffset(10376)] public Bool8 SettingsLoaded;
    /// <summary>
    /// Settings are written when this timer counts down to zero.
    /// </summary>
    [FieldOffset(10380)] public float SettingsDirtyTimer;           // Save .ini Settings on disk when time reaches zero
    [FieldOffset(10384)] public ImGuiTextBuffer SettingsIniData;           // In memory .ini settings
    [FieldOffset(10400)] public ImVector<ImGuiSettingsHandler> SettingsHandlers;         // List of .ini settings handlers
    [FieldOffset(10416)] public ImChunkStream<ImGuiWindowSettings> SettingsWindows;           // ImGuiWindow .ini settings entries
    [FieldOffset(10432)] public ImChunkStream<ImGuiTableSettings> SettingsTables;            // ImGuiTable .ini settings entries
    [FieldOffset(10448)] public ImVector<ImGuiContextHook> Hooks;                   // Hooks for extensions (e.g. test engine)
    /// <summary>
    /// Hands out the next hook ID; raising it by hand risks reusing or skipping IDs.
    /// </summary>
    [FieldOffset(10464)] public ImGuiID HookIdNext;                   // Next available HookId

    // Localization
    [FieldOffset(10472)] public Ptr_byte__13 LocalizationTable;             // Localized strings override table (typically populated by application code).

    // Capture/Logging
    [FieldOffset(10576)] public Bool8 LogEnabled;                  // Currently capturing
    [FieldOffset(10580)] public ImGuiLogFlags LogFlags;                     // Capture flags/type
    [FieldOffset(10584)] public ImGuiWindowPtr LogWindow; // Window to output to the log
    /// <summary>
    /// A null file handle means logging is not going to stdout or a file.
    /// </summary>
    [FieldOffset(10592)] public ImFileHandle LogFile; // If != NULL log to stdout/file
    [FieldOffset(10600)] public ImGuiTextBuffer LogBuffer; // Accumulation buffer when log to clipboard.
    [FieldOffset(10616)] public Ptr<byte> LogNextPrefix; // Next prefix for log.
    [FieldOffset(10624)] public Ptr<byte> LogNextSuffix;
    [FieldOffset(10632)] public float LogLinePosY;
    [FieldOffset(10636)] public Bool8 LogLineFirstItem;
    [FieldOffset(10640)] public int LogDepthRef;
    [FieldOffset(10644)] public int LogDepthToExpand;
    [FieldOffset(10648)] public int LogDepthToExpandDefault;            // Default/stored value for LogDepthMaxExpand if not specified in the LogXXX function call.

    // Error Handling
    [FieldOffset(10656)] public nint ErrorCallback;             // = NULL.       May be exposed if there's a need.
    [FieldOffset(10664)] public nint ErrorCallbackUserData;     // = NULL.       "
    [FieldOffset(10672)] public float2 ErrorTooltipLockedPos;
    [FieldOffset(10680)] public Bool8 ErrorFirst;
    [FieldOffset(10684)] public int ErrorCountCurrentFrame; // Number of ErrorLog() calls in the current frame.
    [FieldOffset(10688)] public ImGuiErrorRecoveryState StackSizesInNewFrame;                   // Snapshot of various stack sizes used by error recover
    /// <summary>
    /// Points to a snapshot owned by the current Begin, so it is valid only while that window is
    /// being submitted.
    /// </summary>
    [FieldOffset(10712)] public ImGuiErrorRecoveryStatePtr StackSizesInBeginForCurrentWindow;      // Snapshot of various stack sizes used by error recover, from last Begin() for error handling

    // Debug Tools
    // (some of the highly frequently used data are interleaved in other structures above: DebugBreakXXX fields, DebugHookIdInfo, DebugLocateId)
    [FieldOffset(10720)] public int DebugDrawIdConflictsCount;    // Locked count
    [FieldOffset(10724)] public ImGuiDebugLogFlags DebugLogFlags;
    [FieldOffset(10728)] public ImGuiTextBuffer DebugLogBuf;
    [FieldOffset(10744)] public ImGuiTextIndex DebugLogIndex;
    [FieldOffset(10768)] public int DebugLogSkippedErrors;
    [FieldOffset(10772)] public ImGuiDebugLogFlags DebugLogAutoDisableFlags;
    [FieldOffset(10776)] public byte DebugLogAutoDisableFrames;
    [FieldOffset(10777)] public byte DebugLocateFrames;
    [FieldOffset(10778)] public Bool8 DebugBreakInLocateId;        // Debug break in ItemAdd() call for g.DebugLocateId.
    [FieldOffset(10780)] public ImGuiKeyChord DebugBreakKeyChord;
    [FieldOffset(10784)] public sbyte DebugBeginReturnValueCullDepth;
    [FieldOffset(10785)] public Bool8 DebugItemPickerActive;
    [FieldOffset(10786)] public byte DebugItemPickerMouseButton;
    [FieldOffset(10788)] public ImGuiID DebugItemPickerBreakId;
    [FieldOffset(10792)] public float DebugFlashStyleColorTime;
    [FieldOffset(10796)] public float4 DebugFlashStyleColorBackup;
    [FieldOffset(10812)] public ImGuiMetricsConfig DebugMetricsConfig;
    [FieldOffset(10848)] public ImGuiIDStackTool DebugIDStackTool;
    [FieldOffset(10904)] public ImGuiDebugAllocInfo DebugAllocInfo;
    [FieldOffset(10968)] public ImGuiDockNodePtr DebugHoveredDockNode;
    /// <summary>
    /// Ring buffer of 60 frame times. FramerateSecPerFrameIdx is the next slot, Count is how many
    /// slots are filled, and Accum is their running sum, so FPS is Count / Accum. Example: 60
    /// samples summing to 1.0 seconds give 60 FPS.
    /// </summary>
    [FieldOffset(10976)] public fixed float FramerateSecPerFrame[60];  // Calculate estimate of framerate for user over the last 60 frames.
    [FieldOffset(11216)] public int FramerateSecPerFrameIdx;
    [FieldOffset(11220)] public int FramerateSecPerFrameCount;
    [FieldOffset(11224)] public float FramerateSecPerFrameAccum;
    /// <summary>
    /// These three are int rather than bool so they can hold a "no override" value distinct from
    /// true and false.
    /// </summary>
    [FieldOffset(11228)] public int WantCaptureMouseNextFrame;    // Explicit capture override via SetNextFrameWantCaptureMouse()/SetNextFrameWantCaptureKeyboard().
    [FieldOffset(11232)] public int WantCaptureKeyboardNextFrame; // "
    [FieldOffset(11236)] public int WantTextInputNextFrame;

    // Misc
    [FieldOffset(11240)] public ImVector<byte> TempBuffer;              // Temporary text buffer
    /// <summary>
    /// Scratch space for formatting a key chord name; it ends at 11320, the declared struct size.
    /// </summary>
    [FieldOffset(11256)] public fixed byte TempKeychordName[64];
}
