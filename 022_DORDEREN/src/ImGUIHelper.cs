using Ellatix.Concurrency;
using Ellatix.Core;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Localization;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class ImGuiHelper
{
    /// <summary>
    ///     Minimum window width for menus.
    /// </summary>
    public const int MINIMUM_WINDOW_WIDTH = 640;

    /// <summary>
    ///     Minimum window height for menus.
    /// </summary>
    public const int MINIMUM_WINDOW_HEIGHT = 480;
    
    // Radius (in screen pixels) of filled dots drawn at world points.
    private const float MARKER_DOT_RADIUS = 3f;

    /// <summary>
    ///     Used for correct y-position for <see cref="DrawCheckbox"/>.
    /// </summary>
    private static int _widgetId;

    /// <summary>
    /// Getter for the interface scale
    /// </summary>
    public static float InterfaceScale => GameSettings.GetInterfaceScale();
    /// <summary>
    /// Larger resizable window size based on interface scale
    /// </summary>
    public static float2 LargeResizableScaled => new float2(1600f,800f) * InterfaceScale;
    
    /// <summary>
    /// Returns a draw list for the full-screen background window.
    /// Use this for rectangles and filled shapes that should render below all secondary ImGui windows
    /// including the ViewportWindow.
    /// </summary>
    public static ImDrawListPtr GetMainOverlayDrawList() =>
        ImGui.GetBackgroundDrawList(ImGui.GetMainViewport());

    /// <summary>
    /// Returns the overlay draw list for the given viewport: the background draw list for the
    /// main viewport, otherwise the draw list of the current window.
    /// </summary>
    public static ImDrawListPtr GetOverlayDrawList(IViewport viewport) =>
        viewport.ShaderSlot == 0 ? GetMainOverlayDrawList() : ImGui.GetWindowDrawList();

    /// <summary>
    ///     Set the size of the current window, respecting UI 
    /// </summary>
    /// <remarks>Important when called in once/first loop so it's only done once</remarks>
    /// <param name="setting">First, once, always, etc.</param>
    public static bool SetWindowSizeSafe(ImGuiCond setting, bool center = false)
    {
        // Raises the current size to the scaled large size first, then caps it at the application
        // window. The window cap therefore wins on small screens. Example: scale 1.5 asks for at
        // least 2400x1200, which a 1920x1080 window trims to 1920x1080.
        var window = Program.GetWindow();
        var width = ImGui.GetWindowWidth();
        var height = ImGui.GetWindowHeight();
        width = Math.Max(width, LargeResizableScaled.X);
        width = Math.Min(width, window.Width);
        height = Math.Max(height, LargeResizableScaled.Y);
        height = Math.Min(height, window.Height);
        const bool result = false;
        var windowSize = new float2(width, height);
        ImGui.SetWindowSize(windowSize, setting);
        if (center)
            SetCurrentWindowToCenter(windowSize, setting);
        return result;
    }

    /// <summary>
    ///     Set the position of the current window to center of application
    /// </summary>
    /// <param name="condition">First, once, always, etc.</param>
    public static void SetCurrentWindowToCenter(ImGuiCond condition = ImGuiCond.Always) =>
        SetCurrentWindowToCenter(ImGui.GetWindowSize(), condition);

    /// <summary>
    ///     Set the position of the current window to center of application
    /// </summary>
    /// <param name="condition">First, once, always, etc.</param>
    public static void SetCurrentWindowToCenter(float2 windowSize, ImGuiCond condition = ImGuiCond.Always)
    {
        // Offset is half the application window minus half the ImGui window, added to the main
        // viewport position so it lands in the same coordinate space. Example: window 1920x1080
        // and size 1600x800 give offset (160, 140).
        var window = Program.GetWindow();
        var viewport = float2.Unpack(window.Size) * 0.5f;
        var offset = viewport - windowSize / 2;
        var viewPosition = ImGui.GetMainViewport();
        var newPosition = viewPosition.Pos + offset;
        ImGui.SetWindowPos(newPosition, condition);
    }

    public static void SetCursorForCenter(float widthOfElement)
    {
        // Uses the whole application width, while the cursor X is relative to the current window.
        // The element is centred only when the current window starts at the left edge of the
        // application. Example: width 1920 and element 200 give x = 860.
        var window = Program.GetWindow();
        var viewport = float2.Unpack(window.Size) * 0.5f;
        var x = viewport.X;
        x -= widthOfElement / 2;
        ImGui.SetCursorPosX(x);
    }

    private static int GetSafeWidth(float input)
    {
        var window = Program.GetWindow();
        // The 75% cap is applied before the minimum, so the 640 floor wins even on narrow windows.
        // Example: an 800-wide window caps at 600, which returns 640. Larger values are truncated
        // to int.
        input = MathF.Min(input, window.Width * 0.75f);
        if (input < MINIMUM_WINDOW_WIDTH)
            return MINIMUM_WINDOW_WIDTH;
        return (int)input;
    }

    private static int GetSafeHeight(float input)
    {
        var window = Program.GetWindow();
        // Same ordering as the width: cap at 75% of the window height, then floor at 480. The
        // floor wins, so a 600-high window returns 480.
        input = MathF.Min(input, window.Height * 0.75f);
        if (input < MINIMUM_WINDOW_HEIGHT)
            return MINIMUM_WINDOW_HEIGHT;
        return (int)input;
    }
    
    public static bool IsMouseWithinWindow()
    {
        var windowPos = ImGui.GetMainViewport().Pos + ImGui.GetWindowPos();
        var windowSize = ImGui.GetWindowSize();
        var windowMax = windowPos + windowSize;
        return ImGui.IsMouseHoveringRect(windowPos, windowMax);
    }

    public static float GetWindowContentRegionWidth()
    {
        var min = ImGuiDorderenEx.GetWindowContentRegionMin();
        var max = ImGuiDorderenEx.GetWindowContentRegionMax();
        return max.X - min.X;
    }

    /// <summary>
    /// Resets the counter that DrawCheckbox and BeginColumns turn into widget IDs. Call it once per
    /// frame before any of them, so the same call order yields the same IDs every frame. Without
    /// the reset the numbers keep growing, and ImGui treats each checkbox and column set as a new
    /// widget every frame.
    /// </summary>
    public static void StartFrame()
    {
        _widgetId = 0;
    }
    
    
    
    /// <summary>
    /// Expects a two-column layout. The action name goes in column 0 and the binding button fills
    /// column 1, then the cursor moves to the next row. An empty object[] falls through to the
    /// default branch and throws, as does any other binding type.
    /// </summary>
    public static bool DrawAssignment(GameSettings settings,KeyValuePair<InputAction, KeyBindingValue> assignment, bool isChanged = false, string toolTip = "", int count = 1)
    {
        var applyChange = false;
        ImGui.Text(EnumCollections.InputActions.GetName(assignment.Key));
        ImGui.NextColumn();
        PushStyles(isChanged, out var pushed);
        
        var width = ImGui.GetColumnWidth(1);
        var height = ImGui.GetTextLineHeightWithSpacing();
        Span<char> text = stackalloc char[256];
        SpanBuilder builder = new(text);
        switch (assignment.Value.NativeValue)
        {
            case GlfwKey binding:
                builder.Append(EnumCollections.GlfwKeys.GetName(binding));
                break;
            case object[] { Length: > 0 } binding:
                // Each modifier is followed by " + " and the key is appended bare, so a
                // modifier-then-key array reads as a chord.
                foreach (var part in binding)
                    switch (part)
                    {
                        case GlfwKey key:
                            builder.Append(EnumCollections.GlfwKeys.GetName(key));
                            break;
                        case GlfwModifier modifier:
                            builder.Append(EnumCollections.GlfwModifiers.GetName(modifier));
                            builder.Append(" + ");
                            break;
                        default:
                            builder.Append(part.ToString());
                            break;
                    }

                break;
            default:
                throw new NotImplementedException("Assignment type not implemented");
        }

        // Text after "###" is the ID and is not shown. The button keeps the same ID when the
        // displayed binding changes, so count must differ between rows.
        builder.Append("###");
        builder.Append(count);
        if (DrawButton(builder, new float2(width, height)))
        {
            KeyAssignmentPopup.Create(settings ,assignment.Key);
        }

        if (!string.IsNullOrEmpty(toolTip) && ImGuiDorderenEx.IsItemHovered())
        {
            DrawTooltip(toolTip);
        }

        // Pops exactly what PushStyles pushed, and does so before moving on so the highlight does
        // not leak into the next row.
        if (pushed > 0)
            ImGui.PopStyleColor(pushed);
        ImGui.NextColumn();
        return applyChange;
    }
    
    public static bool DrawButton(ImString label, byte4? button = null, byte4? hovered = null,
        byte4? active = null)
    {
        // Each colour is pushed only when supplied and popped under the same flag. The style stack
        // stays balanced for any mix of null and set colours.
        var pushedButton = button.HasValue;
        var pushedHovered = hovered.HasValue;
        var pushedActive = active.HasValue;

        if (pushedButton)
            ImGui.PushStyleColor(ImGuiCol.Button, button!.Value);
        if (pushedHovered)
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, hovered!.Value);
        if (pushedActive)
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, active!.Value);

        var result = ImGui.Button(label);

        if (pushedButton)
            ImGui.PopStyleColor();
        if (pushedHovered)
            ImGui.PopStyleColor();
        if (pushedActive)
            ImGui.PopStyleColor();

        return result;
    }

    public static bool DrawButton(ImString label, float2 size, byte4? button = null, byte4? hovered = null,
        byte4? active = null)
    {
        // Same balancing as the unsized overload. The size is passed to ImGui.Button, where a zero
        // component lets ImGui fit that axis to the label.
        var pushedButton = button.HasValue;
        var pushedHovered = hovered.HasValue;
        var pushedActive = active.HasValue;

        if (pushedButton)
            ImGui.PushStyleColor(ImGuiCol.Button, button!.Value);
        if (pushedHovered)
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, hovered!.Value);
        if (pushedActive)
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, active!.Value);

        var result = ImGui.Button(label, size);

        if (pushedButton)
            ImGui.PopStyleColor();
        if (pushedHovered)
            ImGui.PopStyleColor();
        if (pushedActive)
            ImGui.PopStyleColor();

        return result;
    }
    
    public static void DrawTextInWindow(float4 color, ImString text, bool shadowed = false)
    {
        // The black copy goes 1 px up-left, and the cursor is then restored. The coloured text
        // lands on the starting position and the layout advances only once.
        var startingPosition = ImGui.GetCursorPos();
        if (shadowed)
        {
            var backPosition = startingPosition - new float2(1f);
            ImGui.SetCursorPos(backPosition);
            ImGui.TextColored(Color.Black.AsFloat4, text);
            ImGui.SetCursorPos(startingPosition);
        }
        ImGui.TextColored(color, text);
    }
    
    #region DrawText

    /// <summary>
    /// Renders text at a screen position on the given draw list.
    /// </summary>
    public static void DrawTextOnScreen(ImDrawListPtr drawList, float2 screenPosition,
        ImString text, byte4 color)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // The black copy 1 px down-right is drawn first, so the coloured text drawn after it sits
        // on top as a drop shadow.
        var outline = screenPosition + new float2(1f, 1f);
        drawList.AddText(outline, Color.Black.AsByte4, text);
        drawList.AddText(screenPosition, color, text);
    }

    public static void DrawTextOnScreenRight(ImDrawListPtr drawList, float2 screenPosition,
        ImString text, byte4 color)
    {
        if (string.IsNullOrEmpty(text))
            return;
        var rightScreenPosition = screenPosition;
        // screenPosition is treated as the right edge. The text is moved left by its measured
        // width.
        rightScreenPosition.X = screenPosition.X - ImGui.CalcTextSize(text).X;
        DrawTextOnScreen(drawList, rightScreenPosition, text, color);
    }

    /// <summary>
    /// Draws a small filled circle at the given screen position.
    /// </summary>
    public static void DrawMarkerDot(ImDrawListPtr drawList, float2 screenPosition, byte4 color)
    {
        drawList.AddCircleFilled(screenPosition, MARKER_DOT_RADIUS, color);
    }

    /// <summary>
    /// Draws the text in the viewport at the specified world position.
    /// </summary>
    /// <param name="drawList">ImGui drawlist pointer to use for drawing text.</param>
    /// <param name="screenPosition">Screen position to draw the text.</param>
    /// <param name="text">ImGui formatted text.</param>
    /// <param name="color">Color of the text.</param>
    /// <param name="alignment">TextAlignment type, e.g., left, right, center.</param>
    public static void DrawText(ImDrawListPtr drawList, float2 screenPosition,
        ImString text, byte4 color, TextAlignment alignment)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // Left and any other alignment leave the position unchanged. Center shifts only X here,
        // unlike the font-size overload.
        switch (alignment)
        {
            case TextAlignment.Center:
                screenPosition.X -= ImGui.CalcTextSize(text).X / 2f;
                break;
            case TextAlignment.Right:
                screenPosition.X -= ImGui.CalcTextSize(text).X;
                break;
        }

        drawList.AddText(screenPosition + new float2(1f, 1f), Color.Black.AsByte4, text);
        drawList.AddText(screenPosition, color, text);
    }
    
    /// <summary>
    /// Draws the text in the viewport at the specified world position.
    /// Allows specification of the text font size.
    /// </summary>
    /// <param name="drawList">ImGui drawlist pointer to use for drawing text.</param>
    /// <param name="screenPosition">Screen position to draw the text.</param>
    /// <param name="text">ImGui formatted text.</param>
    /// <param name="color">Color of the text.</param>
    /// <param name="alignment">TextAlignment type, e.g., left, right, center.</param>
    /// <param name="fontSize">Font size of the text.</param>
    public static void DrawText(ImDrawListPtr drawList, float2 screenPosition,
        ImString text, byte4 color, TextAlignment alignment,float fontSize)
    {
        // Returns before pushing the font, so an empty string never leaves an unmatched PopFont.
        if (string.IsNullOrEmpty(text))
            return;
        // The font is pushed before CalcTextSize, so the measurement uses the requested size.
        ImGui.PushFont(ImGui.GetFont(),fontSize);

        switch (alignment)
        {
            case TextAlignment.Center:
                // Centres on both axes. Example: text measuring 80x16 moves by (-40, -8).
                screenPosition -= ImGui.CalcTextSize(text) / 2f;
                break;
            case TextAlignment.Right:
                screenPosition.X -= ImGui.CalcTextSize(text).X;
                break;
        }

        drawList.AddText(screenPosition + new float2(1f, 1f), Color.Black.AsByte4, text);
        drawList.AddText(screenPosition, color, text);
        ImGui.PopFont();
    }
    #endregion DrawText

    private static StringEnumCollection<IndexedColor> _indexedColors = new(false);

    /// <summary>
    ///     We need to adjust the indexed popup component when popped.
    ///     This field is for that purpose.
    /// </summary>
    private static float4 _indexedPopupOriginal;

    /// <summary>
    ///     Draws a row in an <see cref="ImGui.Columns(int,ImString,bool)" />.
    /// </summary>
    /// <param name="variable">Variable name</param>
    /// <param name="color">Value</param>
    /// <param name="indexed">Preset color index</param>
    /// <param name="isChanged">Indicate if color was not fetched from the settings</param>
    /// <param name="toolTip">Tool tip</param>
    /// <returns>True if the color was changed</returns>
    public static bool DrawIndexedColor3(ImString variable, ref float3 color, ref IndexedColor indexed, bool isChanged = false, string toolTip = "")
    {
        // Alpha is fixed at 1 for the three-channel form. color is written back only when the
        // widget reports a change, otherwise it keeps its input value.
        var internalColor = new float4(color.X, color.Y, color.Z, 1);
        var result = DrawIndexedColorInternal(variable, ref internalColor, ref indexed, isChanged, toolTip);
        if (result)
        {
            color.X = internalColor.X;
            color.Y = internalColor.Y;
            color.Z = internalColor.Z;
        }

        return result;
    }

    /// <summary>
    ///     Draw a single ImGui indexed color widget, i.e., Variable, \<Color\>, [---(Off) | Color1| ... |
    ///     ColorN(On)\]
    /// </summary>
    /// <remarks>
    ///     <paramref name="toolTip"/> is forwarded to
    ///     <see cref="ImGui.ColorEdit4"/>.
    /// </remarks>
    /// <param name="variable">Name of setting</param>
    /// <param name="color">Setting color tuple</param>
    /// <param name="indexed">along with maybe an Indexed color pick</param>
    /// <param name="isChanged">If the color differs from it's persisted value.</param>
    /// <param name="toolTip">set the tool tip that appears when hovering</param>
    /// <returns></returns>
    public static bool DrawIndexedColor4(
        ImString variable, ref float4 color, ref IndexedColor indexed, bool isChanged = false, string toolTip = "")
    {
        return DrawIndexedColorInternal(variable, ref color, ref indexed, isChanged, toolTip, true);
    }

    public static void DrawTextWidget(ImString variable, ImString text, int columnWidth = 18)
    {
        DrawTextWidget(variable, text, Color.Gray.AsByte4, byte4.Grayscale(0x99), columnWidth);
    }

    public static void DrawTextWidget(ImString variable, string text, int columnWidth = 18)
    {
        DrawTextWidget(variable, text, Color.Gray.AsByte4, byte4.Grayscale(0x99), columnWidth);
    }

    public static void DrawTextWidget(string variable, ImString text, byte4 colorCol1, byte4 colorCol2,
        int columnWidth = 18)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, colorCol1);
        // columnWidth counts characters padded with spaces, so the columns line up only in a
        // fixed-width font. Longer names are not truncated and push the value right. Example:
        // "Mass" becomes "Mass" plus 14 spaces.
        ImGui.Text(variable.PadRight(columnWidth));
        ImGui.PopStyleColor();
        ImGui.SameLine();
        ImGui.PushStyleColor(ImGuiCol.Text, colorCol2);
        ImGui.Text(text);
        ImGui.PopStyleColor();
    }

    public static void Draw2ColumnTextWidget(ImString variable, ImString text)
    {
        Draw2ColumnTextWidget(variable, text, Color.Gray.AsByte4, byte4.Grayscale(0x99));
    }

    /// <summary>
    /// Consumes two columns: the name in one, the value in the next. The cursor ends at the start
    /// of the following row.
    /// </summary>
    public static void Draw2ColumnTextWidget(ImString variable, ImString text, byte4 colorCol1, byte4 colorCol2)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, colorCol1);
        ImGui.Text(variable);
        ImGui.PopStyleColor();
        ImGui.NextColumn();
        ImGui.PushStyleColor(ImGuiCol.Text, colorCol2);
        ImGui.Text(text);
        ImGui.PopStyleColor();
        ImGui.NextColumn();
    }

    public static bool DrawCombo<T>(ImString variable, ref T currentMode, StringEnumCollection<T> collection,
        bool isChanged = false, bool leaveSpace = true) where T : struct, Enum
    {
        // Offers every value in the collection.
        return DrawCombo(variable, ref currentMode, collection, collection.Values, isChanged, leaveSpace);
    }

    public static bool DrawCheckbox(ref bool value, bool isChanged)
    {
        var changeMade = false;
        // Item width -1 makes the checkbox frame fill the rest of the column. It is popped before
        // advancing to the next column.
        ImGui.PushItemWidth(-1);
        byte pushed = 0;
        if (isChanged)
        {
            // The changed highlight pushes five colours. The same counter drives the single pop
            // below.
            ImGui.PushStyleColor(ImGuiCol.Text, _changeColorFull);
            pushed++;
            ImGui.PushStyleColor(ImGuiCol.CheckMark, _changeColorFull);
            pushed++;
            ImGui.PushStyleColor(ImGuiCol.FrameBg, _changeColorIdle);
            ImGui.PushStyleColor(ImGuiCol.FrameBgActive, _changeColorActive);
            ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, _changeColorActive);
            pushed += 3;
        }
    
        Span<char> widgetSpan = stackalloc char[128];
        SpanBuilder widgetBuilder = new(widgetSpan);
        widgetBuilder.Append("##");
        // The ID is only the call-order counter after "##", so the checkbox has no visible label.
        // Adding, removing or conditionally skipping a checkbox earlier in the frame shifts the
        // IDs of every later one.
        widgetBuilder.Append(_widgetId++);
        if (ImGui.Checkbox(widgetBuilder, ref value))
        {
            changeMade = true;
        }

        if (pushed > 0)
            ImGui.PopStyleColor(pushed);
        ImGui.PopItemWidth();
        // Expects a column layout and always advances one column, whether or not the value
        // changed.
        ImGui.NextColumn();
        return changeMade;
    }

    /// <summary>
    /// pushed is 0 or 6. Callers must pass it to PopStyleColor after drawing their widget.
    /// </summary>
    private static void PushStyles(bool changed, out byte pushed)
    {
        if (!changed)
        {
            pushed = 0;
        }
        else
        {
            ImGui.PushStyleColor(ImGuiCol.Text, _changeColorFull);
            ImGui.PushStyleColor(ImGuiCol.FrameBg, _changeColorIdle);
            ImGui.PushStyleColor(ImGuiCol.FrameBgActive, _changeColorActive);
            ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, _changeColorActive);
            ImGui.PushStyleColor(ImGuiCol.SliderGrab, _changeColorIdle);
            ImGui.PushStyleColor(ImGuiCol.SliderGrabActive, _changeColorActive);
            pushed = 6;
        }
    }

    /// <summary>
    /// Used to create a region of settings in a window.
    /// </summary>
    /// <param name="regionName"></param>
    public static bool BeginRegion(ImString regionName, ImGuiTreeNodeFlags collapseFlags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns, float regionWidth = float.NaN)
    {
        // When the header is collapsed this returns false before any child is opened. Call
        // EndRegion only after a true result, or the child and column stacks go out of balance.
        if (!ImGui.CollapsingHeader(regionName, collapseFlags))
            return false;
        
        BeginRegion(regionName, border: true, regionWidth);
        return true;
    }
    
    public static void BeginRegion(ImString regionName, bool border, float regionWidth = float.NaN)
    {
        // NaN means use the full available width. Any other value is applied to the child.
        if (float.IsNaN(regionWidth))
            regionWidth = ImGui.GetContentRegionAvail().X;
        // AutoResizeY lets the child's height follow its content, so only the width is forced.
        var childFlags = ImGuiChildFlags.AutoResizeY;
        if (border) childFlags |= ImGuiChildFlags.Borders;
        ImGui.BeginChild(regionName, child_flags: childFlags);
        ImGui.SetWindowSize(new float2(regionWidth, -1), ImGuiCond.Always);
        // Measured after the child is resized, so the label column takes 33% of the child's own
        // content. Example: 900 available gives 297.
        var width = ImGui.GetContentRegionAvail().X * 0.33f;
    
        // otherwise the column width treats labels inconsistently
        ImGui.Columns(2, borders: false);
        ImGui.SetColumnWidth(0, width);
    }

    public static void BeginRegion(ImString regionName, float width)
    {
        const ImGuiChildFlags childFlags = ImGuiChildFlags.AutoResizeY;
        ImGui.BeginChild(regionName, child_flags: childFlags, size: new float2(width, -1));
        ImGui.SetWindowSize(new float2(width, -1), ImGuiCond.Always);
        ImGui.Columns(2, borders: false);
        // Measured after Columns, from the content region, which excludes window padding.
        var columnWidth = GetWindowContentRegionWidth() * 0.33f; 
        ImGui.SetColumnWidth(0, columnWidth);
    }
    
    /// <summary>
    /// Used to create a tab region of settings in a window.
    /// </summary>
    /// <param name="tabName"></param>
    /// <param name="createRegion"></param>
    /// <returns></returns>
    public static bool BeginRegionTab(ImString tabName, bool createRegion = true)
    {
        // Returns false without opening anything. Call EndRegionTab only after true, and pass
        // alsoEndRegion equal to createRegion.
        if (ImGui.BeginTabItem(tabName))
        {
            if (createRegion)
                BeginRegion(tabName, true);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Used to end a tab region, matches BeginRegionTab when used
    /// </summary>
    /// <param name="alsoEndRegion"></param>
    public static void EndRegionTab(bool alsoEndRegion = true)
    {
        if (alsoEndRegion)
            EndRegion();
        ImGui.EndTabItem();
    }

    public static void EndRegion()
    {
        // Returning to one column must happen before EndChild, inside the child that opened the
        // columns.
        ImGui.Columns(1); //important to pair column count changes and be thread safe
        ImGui.EndChild();
    }

    public static void BeginColumns(int columnCount = 2, bool borders = false)
    {
        // columnCount must be at least 1. Example: 600 available and 3 columns give 200 each.
        var columnWidth = ImGui.GetContentRegionAvail().X / columnCount; //Width of the columns
        // The counter gives each column set a distinct ID even when several share a window. The ID
        // is only needed while the columns are created, so it is popped at once.
        ImGui.PushID(_widgetId++);
        ImGui.Columns(columnCount, borders: borders);
        ImGui.PopID();
        for (var i = 0; i < columnCount; i++)
        {
            ImGui.SetColumnWidth(i, columnWidth); //ensure the width
        }
    }

    public static void BeginColumns(int count, params ReadOnlySpan<float> columnWidths)
    {
        var contentWidth = ImGui.GetContentRegionAvail().X;

        ImGui.PushID(_widgetId++);
        ImGui.Columns(count, borders: true);
        ImGui.PopID();

        var remaining = count - columnWidths.Length;
        var sum = 0f;
        for (var i = 0; i < columnWidths.Length; ++i)
        {
            // Widths are fractions of the content width, each capped at 1. Columns without a
            // fraction share what is left equally. Example: content 1000, count 3 and fractions
            // (0.5) give 500, 250, 250.
            var width = contentWidth * MathF.Min(columnWidths[i], 1); //Width of the columns
            ImGui.SetColumnWidth(i, width);
            sum += width;
        }

        if (remaining <= 0) return;
        var split = (contentWidth - sum) / remaining;
        for (var i = columnWidths.Length; i < count; i++)
            ImGui.SetColumnWidth(i, split);
    }

    public static void EndColumns()
    {
        ImGui.Internal.EndColumns();
    }

    #region Draw Lines

    public static void DrawLine(ImDrawListPtr drawList, float2 startPosition, float2 endPosition, byte4 color,
        float thickness = 1)
    {
        drawList.AddLine(startPosition, endPosition, color, thickness);
    }

    public static void DrawArrowBackground(ImDrawListPtr inDrawList, float2 startPosition, float2 endPosition, byte4 color,
        float length = 10f, float thickness = 1)
    {
        DrawArrow(inDrawList, startPosition, endPosition, color, length, thickness);
    }

    public static void DrawArrowForeground(float2 startPosition, float2 endPosition, byte4 color,
        float length = 10f, float thickness = 1)
    {
        DrawArrow(ImGui.GetForegroundDrawList(default), startPosition, endPosition, color, length, thickness);
    }

    public static void DrawArrow(ImDrawListPtr drawList, float2 startPosition, float2 endPosition, byte4 color,
        float length = 10f, float thickness = 1)
    {
        drawList.AddLine(startPosition, endPosition, color, thickness);
        // A zero-length arrow normalises to a zero direction, so both head strokes collapse onto
        // the end point.
        var dir = float2.NormalizeOrZero(endPosition - startPosition);
        float length1 = length;
        float num = length * 0.5f;
        // The head runs length back along the shaft and half of length to each side of it.
        // Example: a rightward arrow with length 10 has head points at the end plus (-10, +5) and
        // (-10, -5).
        var diff = new float2(-dir.Y, dir.X);
        var point1 = endPosition - dir * length1 + diff * num;
        var point2 = endPosition - dir * length1 - diff * num;
        drawList.AddLine(endPosition, point1, color, thickness);
        drawList.AddLine(endPosition, point2, color, thickness);
    }

    public static void DrawDiamond(ImDrawListPtr drawList, float2 center, float radius,
        byte4 color, float thickness)
    {
        // radius is the distance from the centre to each tip, giving a square turned 45 degrees.
        drawList.AddLine(center + new float2(0, -radius), center + new float2(radius, 0), color, thickness);
        drawList.AddLine(center + new float2(radius, 0), center + new float2(0, radius), color, thickness);
        drawList.AddLine(center + new float2(0, radius), center + new float2(-radius, 0), color, thickness);
        drawList.AddLine(center + new float2(-radius, 0), center + new float2(0, -radius), color, thickness);
    }

    /// <summary>
    ///     Draw an ImGui circle
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="center">Screen position of center</param>
    /// <param name="radius">Radius of the circle</param>
    /// <param name="color">ImGui byte-color</param>
    /// <param name="thickness">Line thickness</param>
    /// <param name="numSegments">Number of segments for the circle</param>
    public static void DrawCircle(ImDrawListPtr drawList, float2 center, float radius,
        byte4 color, float thickness = 1, int numSegments = 0)
    {
        // Only X is tested. A NaN in X skips the whole circle, while a NaN Y alone is passed on.
        if (float.IsNaN(center.X))
        {
            return;
        }

        // numSegments 0 lets ImGui choose the segment count from the radius.
        drawList.AddCircle(center, radius, color, numSegments, thickness);
    }

    /// <summary>
    ///     Draw lines between points on the screen.
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="points">List of <see cref="float2" /> for points</param>
    /// <param name="color">ImGui byte-color</param>
    /// <param name="thickness">Line thickness</param>
    /// <param name="closed">Connect last and first points</param>
    public static void DrawPolyline(ImDrawListPtr drawList, ReadOnlySpan<float2> points,
        byte4 color, float thickness = 1, bool closed = false)
    {
        // Fewer than two points draw nothing.
        if (points.Length < 2)
        {
            return;
        }

        // Closed adds one segment, and the modulo wraps it back to the first point. Example: 4
        // closed points give 0-1, 1-2, 2-3, 3-0.
        var maxCount = !closed ? points.Length - 1 : points.Length;

        for (var i = 0; i < maxCount; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            // A NaN X skips both segments touching that point, leaving a gap instead of ending the
            // line.
            if (float.IsNaN(a.X) || float.IsNaN(b.X))
            {
                continue;
            }

            drawList.AddLine(a, b, color, thickness);
        }
    }

    #endregion Draw Lines

    #region Draw Rectangle

    /// <summary>
    ///     Draw a solid filled rectangle.
    /// </summary>
    public static void DrawRectFilled(ImDrawListPtr drawList, float2 topLeft, float2 bottomRight,
        byte4 color)
    {
        drawList.AddRectFilled(topLeft, bottomRight, color);
    }

    /// <summary>
    ///     Draw a solid filled rectangle.
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="rect">Screen coordinates of (x,y) top left corner and (z,w) bottom right corner</param>
    /// <param name="color">ImGui byte-color</param>
    public static void DrawRectFilled(ImDrawListPtr drawList, float4 rect, byte4 color)
    {
        var topLeft = new float2(rect.X, rect.Y);
        var bottomRight = new float2(rect.Z, rect.W);
        drawList.AddRectFilled(topLeft, bottomRight, color);
    }

    /// <summary>
    ///     Draw a thickness 1 rectangle.
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="topLeft">Screen coordinates of top left corner</param>
    /// <param name="bottomRight">Screen coordinates of bottom right corner</param>
    /// <param name="color">ImGui byte-color</param>
    public static void DrawRect(ImDrawListPtr drawList, float2 topLeft, float2 bottomRight, byte4 color)
    {
        drawList.AddRect(topLeft, bottomRight, color);
    }

    /// <summary>
    ///     Draw a thickness 1 rectangle.
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="rect">Screen coordinates of (x,y) top left corner and (z,w) bottom right corner</param>
    /// <param name="color">ImGui byte-color</param>
    /// <param name="pivot">Screen coordinates of a pivot point</param>
    /// <param name="showPivot">Visualize lines from corners to pivot</param>
    public static void DrawRect(ImDrawListPtr drawList, float4 rect, float2 pivot, byte4 color,
        bool showPivot = true)
    {
        var topLeft = new float2(rect.X, rect.Y);
        var bottomRight = new float2(rect.Z, rect.W);
        drawList.AddRect(topLeft, bottomRight, color);
        if (showPivot)
        {
            // The pivot lines use half the alpha, truncated. Example: 255 becomes 127.
            color = new byte4(color.X, color.Y, color.Z, (byte)(color.W * 0.5f));
            var topRight = new float2(rect.Z, rect.Y);
            var bottomLeft = new float2(rect.X, rect.W);
            DrawLine(drawList, topLeft, pivot, color);
            DrawLine(drawList, bottomRight, pivot, color);
            DrawLine(drawList, topRight, pivot, color);
            DrawLine(drawList, bottomLeft, pivot, color);
        }
    }

    /// <summary>
    ///     Draw a thickness 1 rectangle, with an intersection diagonal.
    /// </summary>
    /// <param name="drawList">ImDrawList to use</param>
    /// <param name="rect">Screen coordinates of (x,y) top left corner and (z,w) bottom right corner</param>
    /// <param name="color">ImGui byte-color</param>
    /// <param name="showPivot">Visualize lines diagonally</param>
    public static void DrawRect(ImDrawListPtr drawList, float4 rect, byte4 color, bool showPivot = true)
    {
        var topLeft = new float2(rect.X, rect.Y);
        var topRight = new float2(rect.Z, rect.Y);
        var bottomLeft = new float2(rect.X, rect.W);
        var bottomRight = new float2(rect.Z, rect.W);
        drawList.AddRect(topLeft, bottomRight, color);
        if (showPivot)
        {
            // The diagonals use half the alpha, as the pivot lines above do.
            color = new byte4(color.X, color.Y, color.Z, (byte)(color.W * 0.5f));
            DrawLine(drawList, topLeft, bottomRight, color);
            DrawLine(drawList, topRight, bottomLeft, color);
        }
    }

    #endregion Draw Rectangle

    #region Draw Tooltip

    public static void DrawTooltip(ImString tooltip, Func<bool>? isHovered = null)
    {
        // A null predicate means always draw. Otherwise it is checked before BeginTooltip, so
        // nothing opens when it returns false.
        if (isHovered != null && !isHovered.Invoke())
        {
            return;
        }

        ImGui.BeginTooltip();
        // Push and pop are guarded by the same null test, so the font stack stays balanced.
        if (_tooltipFont != null)
        {
            ImGuiDorderenEx.PushFont(_tooltipFont.Value);
        }

        // Measured after the tooltip font is pushed, so wrapping follows that font. Example: a 16
        // px font wraps at 320.
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 20f);
        ImGui.Text(tooltip);
        ImGui.PopTextWrapPos();
        if (_tooltipFont != null)
        {
            ImGui.PopFont();
        }

        ImGui.EndTooltip();
    }

    public static void DrawTooltip(ImString tooltip, ImColor8 color)
    {
        ImGui.BeginTooltip();
        if (_tooltipFont != null)
        {
            ImGuiDorderenEx.PushFont(_tooltipFont.Value);
        }

        var style = ImGuiColorScope.Text(color);
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 20f);
        ImGui.Text(tooltip);
        ImGui.PopTextWrapPos();
        if (_tooltipFont != null)
        {
            ImGui.PopFont();
        }

        // The text colour is released before EndTooltip, while still inside the tooltip that
        // pushed it.
        style.Dispose();
        ImGui.EndTooltip();
    }

    public static void DrawTooltip(LString tooltip, ImColor8 color)
    {
        ImGui.BeginTooltip();
        if (_tooltipFont != null)
        {
            ImGuiDorderenEx.PushFont(_tooltipFont.Value);
        }

        var style = ImGuiColorScope.Text(color);
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 20f);
        ImGui.Text(tooltip);
        ImGui.PopTextWrapPos();
        if (_tooltipFont != null)
        {
            ImGui.PopFont();
        }

        style.Dispose();
        ImGui.EndTooltip();
    }

    private static ImFontPtr? _tooltipFont;

    /// <summary>
    ///     Called by <see cref="ImGuiManager"/> to cache the font needed for ImGui tooltips
    /// </summary>
    /// <param name="ptr">FontPtr to IM</param>
    public static void SetTooltipFont(ImFontPtr? ptr)
    {
        // Null falls back to the current font for tooltips.
        _tooltipFont = ptr;
    }

    #endregion Draw Tooltip

    #region Draw Outline

    /// <summary>
    /// Draw a mouse-survey element with a thin, black outline.
    /// </summary>
    /// <param name="drawList">Drawlist pointer</param>
    /// <param name="lineStart">Start point of line</param>
    /// <param name="lineEnd">End point of line</param>
    /// <param name="lineColor"></param>
    /// <param name="lineThickness"></param>
    /// <param name="outlineThickness"></param>
    public static void DrawOutlinedLine(ImDrawListPtr drawList, float2 lineStart, float2 lineEnd,
        byte4 lineColor, float lineThickness, float outlineThickness = 1f)
    {
        // The black line is drawn first and is wider by twice the outline, so the coloured line
        // drawn over it leaves an edge. Example: thickness 2 with outline 1 gives a 4-wide black
        // line.
        drawList.AddLine(
            lineStart + new float2(-outlineThickness, -outlineThickness),
            lineEnd + new float2(-outlineThickness, -outlineThickness),
            Color.Black.AsByte4,
            lineThickness + outlineThickness * 2
        );
        drawList.AddLine(
            lineStart,
            lineEnd,
            lineColor,
            lineThickness
        );
    }

    /// <summary>
    /// Draw a mouse-survey element with a thin, black outline.
    /// </summary>
    /// <param name="drawList">Drawlist pointer</param>
    /// <param name="impactPoint">Central point of cross</param>
    /// <param name="color">Color of the cross</param>
    /// <param name="radius">Visible cross radius</param>
    /// <param name="lineThickness">Width of the central line</param>
    /// <param name="outlineThickness">Width of the black outline</param>
    public static void DrawOutlinedCross(ImDrawListPtr drawList, float2 impactPoint,
        byte4 color, float radius, float lineThickness, float outlineThickness = 1f)
    {
        var outlineColor = Color.Black.AsByte4;
        drawList.AddLine(
            impactPoint + new float2(-radius, -radius),
            impactPoint + new float2(radius, radius),
            outlineColor,
            outlineThickness
        );
        drawList.AddLine(
            impactPoint + new float2(radius, -radius),
            impactPoint + new float2(-radius, radius),
            outlineColor,
            outlineThickness
        );

        // The coloured strokes come after the black ones so they are drawn on top.
        drawList.AddLine(
            impactPoint + new float2(-radius, -radius),
            impactPoint + new float2(radius, radius),
            color,
            lineThickness
        );
        drawList.AddLine(
            impactPoint + new float2(radius, -radius),
            impactPoint + new float2(-radius, radius),
            color,
            lineThickness
        );
    }

    /// <summary>
    /// Draw a mouse-survey element with a thin, black outline.
    /// </summary>
    /// <param name="drawList">Drawlist pointer</param>
    /// <param name="impactPoint">Central point of cross</param>
    /// <param name="color">Color of the cross</param>
    /// <param name="radius">Visible cross radius</param>
    /// <param name="lineThickness">Width of the central line</param>
    /// <param name="outlineThickness">Width of the black outline</param>
    public static void DrawOutlinedPlus(ImDrawListPtr drawList, float2 impactPoint,
        byte4 color, float radius, float lineThickness, float outlineThickness = 1f)
    {
        var outlineColor = Color.Black.AsByte4;
        drawList.AddLine(
            impactPoint + new float2(-radius, 0),
            impactPoint + new float2(radius, 0),
            outlineColor,
            outlineThickness
        );
        drawList.AddLine(
            impactPoint + new float2(0, -radius),
            impactPoint + new float2(0, radius),
            outlineColor,
            outlineThickness
        );

        drawList.AddLine(
            impactPoint + new float2(-radius, 0),
            impactPoint + new float2(radius, 0),
            color,
            lineThickness
        );
        drawList.AddLine(
            impactPoint + new float2(0, -radius),
            impactPoint + new float2(0, radius),
            color,
            lineThickness
        );
    }

    #endregion Draw Outline

    /// <summary>
    /// Pushes a color style, useful for borders of tables or certain components
    /// </summary>
    /// <param name="imguiCol">Target imgui col</param>
    /// <param name="color">Target color for border or otherwise</param>
    /// <param name="count">Local count, increments since not constant</param>
    public static void PushStyle(ImGuiCol imguiCol, Color.Preset color, ref int count)
    {
        ImGui.PushStyleColor(imguiCol, color.AsFloat4);
        count++;
    }

    public static void PopStyleColors(int contentStyles)
    {
        // Zero or negative counts do nothing, so a counter that was never incremented can be
        // passed straight in.
        if (!(contentStyles > 0)) return;
        ImGui.PopStyleColor(contentStyles);
    }
    
    #region DrawIndexedColor()

    public static readonly Color.Preset Changed = byte3.HexColor(0xFFC421);
    private static float4 _changeColorFull = Changed.AsFloat4;
    /// <summary>
    /// Scaling a float4 also scales alpha, so an opaque 1 becomes 0.65 here and 0.55 for idle. The
    /// states are dimmer and partly see-through.
    /// </summary>
    private static float4 _changeColorActive = Changed.AsFloat4 * 0.65f;
    private static float4 _changeColorIdle = Changed.AsFloat4 * 0.55f;
    private static readonly Color.Preset DarkGray = float3.Grayscale(0.1f);

#endregion DrawIndexedColor()
}
