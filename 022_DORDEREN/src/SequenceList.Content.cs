/*
 * Draws the staging list as a single column with draw list calls and invisible buttons, and turns
 * mouse drags into queued edits. DrawSequenceContent walks the sequences from last to first,
 * drawing each header and its part rows through DrawSequenceHeader, DrawPartRow and DrawChip;
 * these start drags by setting the shared drag fields. In the same frame it checks where the
 * pointer is, and on release DropOnSequence or DropOnNewSequence queues the move and EndDrag
 * clears the fields. Nothing changes the list while drawing: adds, removals, environment changes
 * and moves all go through Enqueue calls. The drag fields, the held chip overflow popup and the
 * last stack height carry over between frames.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using static DORDEREN.ConsoleWidgets;
using static DORDEREN.ConsoleStyle;
using static Ellatix.ImGuiApi.ImGui;
using static Ellatix.ImGuiApi.ImGuiMouseButton;

namespace DORDEREN
{
    public partial class SequenceList
    {
        /// <summary>
        /// The staging stack, last sequence at the top so the next to fire sits at the bottom. A
        /// row heads each sequence with its number, its delta-v and (in the editor) its performance
        /// environment, washed for fired, active and next; below it a cell per part, symmetry
        /// groups folded into one cell with a count (right-click unfolds), the part's module chips
        /// to its left and, in flight, an engine's fuel bar to its right. Cells and chips drag onto
        /// another sequence, or above the stack for a new one. In the editor "+" adds a sequence
        /// and "x" removes an empty one.
        /// </summary>
        public void DrawSequenceContent(in StagingDrawContext ctx)
        {
            // Kept for DrawSequenceHeader, which pushes its font at this scale.
            _seqUiScale = ctx.UiScale;
            _dropPreviewVisible = false;
            // The previous frame's overflow flag is read and then cleared; DrawPartRow sets it
            // again only while its popup is still shown, so the popup closes on the first frame
            // that nothing keeps it open.
            bool overflowHeld = _chipOverflowHeld;
            _chipOverflowHeld = false;

            float frameH = GetFrameHeight();
            // Cells scale with both frame height and UI scale: a 20 px frame at scale 1.5 gives 20
            // * 1.6 * 1.5 = 48 px cells.
            float cell = frameH * 1.6f * ctx.UiScale;
            float spacing = GetStyle().ItemSpacing.Y;
            float2 origin = GetCursorScreenPos();
            float colW = GetContentRegionAvail().X;
            var L = new SeqLayout(GetWindowDrawList(), frameH, cell, spacing, spacing * 2f, GetTextLineHeight(),
                GetFontSize(), origin.X, colW, ctx.UiScale);
            // Two scratch buffers exist because some calls need an ID and a label at once; the
            // callees reuse them row after row.
            Span<char> buf = stackalloc char[128];
            Span<char> buf2 = stackalloc char[128];

            // A drag is in progress when any of the three drag fields is set; DrawPartRow and
            // DrawChip set them, and EndDrag clears them all.
            bool dragging = _draggedPart != null || _draggedGroup != null || _draggedModule != null;
            float2 mouse = GetMousePos();
            float cursorY = origin.Y;
            Sequence dropTarget = null;

            // Above the stack: a drop here starts a new last sequence, and the editor adds one here.
            if (!ctx.IsFlight)
            {
                var addId = new Core.SpanBuilder(buf);
                addId.Append("##seqadd".AsSpan());
                float radius = frameH * 0.4f;
                // The new number is one past the highest, so gaps remain: with sequences 1, 2 and
                // 5, the added one is 6.
                if (DrawPill(in L, new float2(L.ColCenterX, cursorY + radius), radius, in addId, "+", true, FrameU32, PositiveU32, TextLabelU32, PositiveU32, out bool addHovered, buf2))
                    EnqueueAddSequence(HighestNumber() + 1);
                if (addHovered && !dragging) Tooltip("Add a sequence");
                // The cursor moves past the pill's full diameter plus a gap, so in the editor the
                // first row starts below the pill.
                cursorY += radius * 2f + L.Gap;
            }

            // The new-sequence zone is everything above cursorY within the column's width, with no
            // upper bound; in flight cursorY is still the stack's top, so only the space above the
            // stack counts.
            bool overNewZone = dragging && mouse.Y < cursorY && mouse.X >= origin.X && mouse.X <= origin.X + colW;
            // The insert line sits halfway through the gap above the first row.
            if (overNewZone)
                L.Draw.AddLine(new float2(origin.X, cursorY - L.Gap * 0.5f), new float2(origin.X + colW, cursorY - L.Gap * 0.5f),
                    PendingTint(DROP_HIGHLIGHT_ALPHA), INSERT_LINE_THICKNESS);

            // Read once and used only for the flight wash of the next row.
            int next = GetNextSequenceNumber();
            // Performance entries are matched by list index, not by number; a sequence without one
            // passes 0 delta-v, which the header shows only if it exceeds DELTA_V_THRESHOLD.
            ReadOnlySpan<SequencePerformance> performance = _partTree.PerformanceSequences.PerformanceSequences;
            // Walking from the end puts the last sequence at the top.
            for (int s = _sequences.Count - 1; s >= 0; s--)
            {
                Sequence sequence = _sequences[s];
                float rowTop = cursorY;
                // The sequence number scopes the fixed IDs inside the row, such as ##seqenv, so
                // each row's buttons stay distinct; PopID below must pair with this on every path.
                PushID(sequence.Number);
                DrawSequenceHeader(in L, in ctx, sequence, s < performance.Length ? performance[s].DeltaV : 0f, ref cursorY, buf);

                // _sequenceGroups pairs each leader with its group list, or with null for a part
                // drawn alone, and is rebuilt for each sequence.
                BuildSequenceGroups(sequence);
                bool fired = sequence.Activated;
                foreach ((Part leader, List<Part> group) in _sequenceGroups)
                {
                    // Unfolded members are drawn with a null group, so each one drags on its own
                    // and shows no badge.
                    if (group != null && IsGroupExpanded(leader.SequenceGroup))
                    {
                        // An unfolded group shows every member, framed together.
                        float groupTop = cursorY;
                        foreach (Part member in group)
                            DrawPartRow(in L, in ctx, sequence, member, null, fired, overflowHeld, ref cursorY, buf, buf2);
                        // The frame is added after the members because its bottom is where their
                        // rows end; being added later, it lies over their cells at the fill alpha
                        // and reaches one spacing past each side of the cell.
                        var frameMin = new float2(L.ColCenterX - cell * 0.5f - spacing, groupTop);
                        var frameMax = new float2(L.ColCenterX + cell * 0.5f + spacing, cursorY);
                        L.Draw.AddRectFilled(frameMin, frameMax, PendingTint(GROUP_FRAME_FILL_ALPHA), FrameRoundingPx);
                        L.Draw.AddRect(frameMin, frameMax, PendingTint(GROUP_FRAME_BORDER_ALPHA), FrameRoundingPx, default, WindowBorderThicknessPx);
                    }
                    else
                    {
                        DrawPartRow(in L, in ctx, sequence, leader, group, fired, overflowHeld, ref cursorY, buf, buf2);
                    }
                }

                // The row's hit band runs from its top to the end of the gap below it, so there is
                // no dead space between rows, and the new-sequence zone takes precedence over it.
                bool overRow = dragging && !overNewZone && mouse.Y >= rowTop && mouse.Y < cursorY + L.Gap;
                if (overRow)
                {
                    dropTarget = sequence;
                    // A part or group drop previews an empty cell, which makes the row and its
                    // outline taller; a module drop gets no ghost cell.
                    if (_draggedModule == null)
                        DrawGhostCell(in L, ref cursorY);
                    L.Draw.AddRect(new float2(origin.X, rowTop), new float2(origin.X + colW, cursorY), PendingTint(DROP_HIGHLIGHT_ALPHA),
                        FrameRoundingPx, default, DROP_LINE_THICKNESS * 0.5f);
                }

                // Fired, active and next rows get a light wash.
                uint wash = sequence.Activated && sequence.Number == ActiveSequence ? PositiveTint(STATE_WASH_ALPHA)
                    : sequence.Activated ? Tinted(TextMutedU32, STATE_WASH_ALPHA)
                    : ctx.IsFlight && sequence.Number == next ? PendingTint(STATE_WASH_ALPHA)
                    : 0u;
                if (wash != 0u)
                    L.Draw.AddRectFilled(new float2(origin.X, rowTop), new float2(origin.X + colW, cursorY), wash, FrameRoundingPx);

                PopID();
                // This gap after each row also closes that row's hit band.
                cursorY += L.Gap;
            }

            if (dragging)
            {
                DrawCursorDragVisual(buf);
                // The drop lands when the button is let go.
                if (!IsMouseDown(Left))
                {
                    if (overNewZone)
                        DropOnNewSequence();
                    else if (dropTarget != null)
                        DropOnSequence(dropTarget);
                    EndDrag();
                }
            }

            // Rows were placed by moving the cursor, so it goes back to origin and the Dummy
            // claims the whole drawn height for layout and scrolling.
            _lastDrawnStackHeight = cursorY - origin.Y;
            SetCursorScreenPos(origin);
            Dummy(new float2(colW, _lastDrawnStackHeight));
        }

        /// <summary>
        /// The strip under the stack: the vehicle's total delta-v over all sequences.
        /// </summary>
        public void DrawTotalDeltaVFooter(float2 min, float2 size, float uiScale)
        {
            var draw = GetWindowDrawList();
            var max = min + size;
            draw.AddRectFilled(min, max, ApplyAlpha(InsetU32));
            // A hairline along the top edge divides the footer from the stack.
            draw.AddLine(min, new float2(max.X, min.Y), ApplyAlpha(HairlineU32), WindowBorderThicknessPx);

            PushSignatureFont(uiScale);
            // Text is centred vertically: a 30 px strip with a 14 px font places it 8 px down.
            float textY = min.Y + (size.Y - GetFontSize()) * 0.5f;
            Span<char> buffer = stackalloc char[64];
            var label = new Core.SpanBuilder(buffer);
            label.Append("TOTAL \u0394V".AsSpan());
            draw.AddText(new float2(min.X + FrameRoundingPx, textY), ApplyAlpha(TextLabelU32), label);

            // The value reuses the label's buffer, which works only because the label has already
            // been drawn.
            var value = new Core.SpanBuilder(buffer);
            value.Append(_partTree.PerformanceSequences.TotalDeltaV, "F0".AsSpan());
            value.Append(" m/s".AsSpan());
            // Measuring the value lets it sit right-aligned, one rounding radius in from the edge.
            float width = CalcTextSize(value, false, -1f).X;
            draw.AddText(new float2(max.X - FrameRoundingPx - width, textY), ApplyAlpha(TextPrimaryU32), value);
            // Pairs with PushSignatureFont above.
            ConsoleStyle.PopFont();
        }

        /// <summary>
        /// A module's chip: its icon, else its two-letter code, outlined in the positive colour
        /// while active. Dragging it moves the module to another sequence. Returns whether the
        /// chip is hovered, and highlights the module with its symmetry counterparts while it is.
        /// </summary>
        bool DrawChip(ImDrawListPtr draw, ISequenced module, ModuleBase moduleBase, Part part, float2 pos, float chip, bool dimmed,
            Span<char> buf, Span<char> buf2)
        {
            // The module's instance id keeps each chip's ID unique within the row's ID scope.
            var id = new Core.SpanBuilder(buf);
            id.Append("##chip".AsSpan());
            id.Append(moduleBase.InstanceId);
            SetCursorScreenPos(pos);
            InvisibleButton(id, new float2(chip, chip));
            // AllowWhenBlockedByPopup keeps the chip hoverable while the overflow popup is open.
            bool hovered = IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByPopup);
            // A drag starts only when nothing else is being dragged, so one drag can never replace
            // another midway.
            if (IsItemActive() && IsMouseDragging(Left) && _draggedPart == null && _draggedGroup == null && _draggedModule == null)
            {
                _draggedModule = module;
                _draggedModulePart = part;
            }

            var max = pos + new float2(chip, chip);
            // Dimmed chips, whose sequence has fired or whose cell is being dragged, are drawn at
            // DIMMED_ICON_ALPHA.
            float alpha = dimmed ? DIMMED_ICON_ALPHA : 1f;
            draw.AddRectFilled(pos, max, Tinted(InsetU32, alpha), FrameRoundingPx);
            // Border colour priority: active beats hovered, and hovered beats the plain frame.
            draw.AddRect(pos, max, Tinted(module.IsActive ? PositiveU32 : hovered ? PendingU32 : FrameU32, alpha), FrameRoundingPx, default, WindowBorderThicknessPx);

            // The icon is inset by 12% of the chip on every side, so a 20 px chip leaves a 15.2 px
            // image.
            float pad = chip * 0.12f;
            if (GetModuleIcon(module)?.ImguiTextureRef is ImTextureRef icon)
            {
                // The alpha becomes the tint's byte: 0.5 gives 127 after truncation.
                draw.AddImage(icon, pos + new float2(pad, pad), max - new float2(pad, pad), float2.Zero, new float2(1f, 1f), new byte4(255, 255, 255, (byte)(alpha * 255f)));
            }
            else
            {
                // Without an icon, the module code is centred in the chip using its measured size.
                var code = new Core.SpanBuilder(buf2);
                code.Append(GetModuleCode(module));
                float2 textSize = CalcTextSize(code, false, -1f);
                draw.AddText(pos + (new float2(chip, chip) - textSize) * 0.5f, Tinted(TextPrimaryU32, alpha), code);
            }

            if (hovered)
                HighlightModuleWithSymmetry(part, module, moduleBase);
            return hovered;
        }

        /// <summary>A sequence's header line: number, environment and delta-v, and the editor's remove pill.</summary>
        void DrawSequenceHeader(in SeqLayout L, in StagingDrawContext ctx, Sequence sequence, float deltaV, ref float cursorY, Span<char> buf)
        {
            PushSignatureFont(_seqUiScale);
            float lineH = GetFontSize();
            var label = new Core.SpanBuilder(buf);
            label.Append("SEQ ".AsSpan());
            label.Append(sequence.Number);
            L.Draw.AddText(new float2(L.ColLeftX, cursorY), ApplyAlpha(TextLabelU32), label);
            // labelEnd tracks where the next element may start; the environment toggle and the
            // remove pill both follow it.
            float labelEnd = L.ColLeftX + CalcTextSize(label, false, -1f).X;

            // Delta-v is shown without decimals and right-aligned to the column; values not above
            // DELTA_V_THRESHOLD are left out.
            if (deltaV > DELTA_V_THRESHOLD)
            {
                // The label is already drawn, so buf can be overwritten.
                var dv = new Core.SpanBuilder(buf);
                dv.Append(deltaV, "F0".AsSpan());
                dv.Append(" m/s".AsSpan());
                float width = CalcTextSize(dv, false, -1f).X;
                L.Draw.AddText(new float2(L.ColLeftX + L.ColW - width, cursorY), ApplyAlpha(TextPrimaryU32), dv);
            }

            if (!ctx.IsFlight)
            {
                // The performance environment toggles between vacuum and atmosphere.
                var environment = new Core.SpanBuilder(buf);
                environment.Append(sequence.Environment == PerformanceEnvironment.Vacuum ? "  VAC" : "  ATM");
                SetCursorScreenPos(new float2(labelEnd, cursorY));
                var envSize = CalcTextSize(environment, false, -1f);
                // The invisible button matches the text's measured size, so the text itself acts
                // as the toggle.
                if (InvisibleButton("##seqenv"u8, envSize))
                    EnqueueSetEnvironment(sequence, sequence.Environment == PerformanceEnvironment.Vacuum ? PerformanceEnvironment.Atmospheric : PerformanceEnvironment.Vacuum);
                L.Draw.AddText(new float2(labelEnd, cursorY), ApplyAlpha(IsItemHovered() ? PendingU32 : TextMutedU32), environment);
                labelEnd += envSize.X;

                // Only an empty sequence can be removed, and never the last one left.
                if (sequence.Parts.IsEmpty && Count > 1)
                {
                    float radius = lineH * 0.5f;
                    var removeId = new Core.SpanBuilder(buf);
                    removeId.Append("##seqremove".AsSpan());
                    // The pill gets buf[32..] as scratch, so it does not overwrite the ID held at
                    // the start of buf.
                    if (DrawPill(in L, new float2(labelEnd + radius * 2f, cursorY + radius), radius, in removeId, "x", true, FrameU32, DangerU32, TextLabelU32, DangerU32, out _, buf[32..]))
                        EnqueueRemoveSequence(sequence);
                }
            }

            ConsoleStyle.PopFont();
            // The header takes one font line plus the cell spacing.
            cursorY += lineH + L.CellSpacing;
        }

        /// <summary>
        /// One part's row: the cell (a folded group's count in its corner), its chips to the left
        /// (the rest in a popup while hovered when they don't all fit) and, in flight, its fuel bar
        /// to the right. Dragging the cell moves the part, or the whole folded group.
        /// </summary>
        void DrawPartRow(in SeqLayout L, in StagingDrawContext ctx, Sequence sequence, Part part, List<Part> group, bool fired,
            bool overflowHeld, ref float cursorY, Span<char> buf, Span<char> buf2)
        {
            float cell = L.CellSize;
            var cellMin = new float2(L.ColCenterX - cell * 0.5f, cursorY);
            var cellMax = cellMin + new float2(cell, cell);
            // A cell is dimmed once its sequence has fired, or while it is the one being dragged.
            bool dimmed = fired || IsDraggedPartCell(part);

            var id = new Core.SpanBuilder(buf);
            id.Append("##cell".AsSpan());
            id.Append(part.InstanceId);
            SetCursorScreenPos(cellMin);
            InvisibleButton(id, new float2(cell, cell));
            bool hovered = IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByPopup);
            bool dragging = _draggedPart != null || _draggedGroup != null || _draggedModule != null;
            // The sequence the drag started from is recorded so DropOnSequence can ignore drops
            // back onto it.
            if (IsItemActive() && IsMouseDragging(Left) && !dragging)
            {
                if (group != null)
                    _draggedGroup = group;
                else
                    _draggedPart = part;
                _draggedFromSequence = sequence;
            }
            // Right-click folds or unfolds only a folded group's cell; single parts ignore it.
            if (hovered && group != null && IsMouseClicked(Right))
                ToggleGroupExpanded(part.SequenceGroup);

            L.Draw.AddRectFilled(cellMin, cellMax, ApplyAlpha(InsetU32), FrameRoundingPx);
            L.Draw.AddRect(cellMin, cellMax, ApplyAlpha(hovered ? PendingU32 : FrameU32), FrameRoundingPx, default, WindowBorderThicknessPx);
            DrawCellIcon(in L, part, cellMin, cell, dimmed, buf2);
            if (group != null)
                DrawGroupBadge(in L, cellMax, group.Count, buf2);

            // A negative fraction means no fuel bar, and without a vehicle no bar is drawn.
            if (ctx.Vehicle is { } vehicle && GetEngineFuelVolumeFraction(part, vehicle) is var fraction && fraction >= 0f)
                DrawFuelBar(in L, cellMin, cellMax, cell, fraction);

            // Chips run leftward from the cell; those past the column's left edge go to the popup.
            float chip = cell * CHIP_CELL_FRACTION + (cell - cell * CHIP_CELL_FRACTION) * CHIP_GROWTH_TOWARD_CELL;
            float rightX = cellMin.X - L.CellSpacing;
            float rowCentreY = cellMin.Y + cell * 0.5f;
            // Fit allows a gap after every chip but the last, hence the spacing added back: 100 px
            // free, 20 px chips and 4 px gaps give (100 + 4) / 24 = 4. Negative room gives 0.
            int fit = Math.Max(0, (int)((rightX - L.ColLeftX + L.CellSpacing) / (chip + L.CellSpacing)));
            // Chips are counted in a first pass so the row knows whether to lay them out or use
            // the popup.
            int inSequence = 0;
            foreach (ISequenced module in part.GetSubtreeSequencedModules())
            {
                if (IsChipVisible(module, sequence) && module is ModuleBase)
                    inSequence++;
            }

            ModuleBase hoveredModule = null;
            // When all fit, they are drawn from the cell leftward, in module order.
            if (inSequence <= fit)
            {
                float x = rightX - chip;
                foreach (ISequenced module in part.GetSubtreeSequencedModules())
                {
                    if (!IsChipVisible(module, sequence) || module is not ModuleBase moduleBase)
                        continue;
                    if (DrawChip(L.Draw, module, moduleBase, part, new float2(x, rowCentreY - chip * 0.5f), chip, dimmed, buf, buf2))
                        hoveredModule = moduleBase;
                    x -= chip + L.CellSpacing;
                }
            }
            else if (hovered || (overflowHeld && ReferenceEquals(_chipOverflowPart, part) && _chipOverflowSequence == sequence.Number))
            {
                // The popup stays while the cell is hovered, or while the previous frame held it
                // for this same part and sequence; these fields let the next frame recognise that
                // case.
                _chipOverflowPart = part;
                _chipOverflowSequence = sequence.Number;
                _chipOverflowHeld = true;
                DrawChipOverflowPopup(in L, sequence, part, rightX, rowCentreY, chip, L.CellSpacing, inSequence, dimmed, buf, buf2);
            }

            // A chip tooltip takes precedence over the cell's, and neither shows during a drag.
            if (hoveredModule != null && !dragging)
                DrawChipTooltip(hoveredModule, buf2);
            else if (hovered && !dragging)
            {
                // Hovering the cell flags the part for highlighting alongside its tooltip.
                part.HighlightedForSequence = true;
                DrawCellTooltip(in ctx, part, group, buf2);
            }

            cursorY += cell + L.CellSpacing;
        }

        int HighestNumber()
        {
            // The count starts at 0, so an empty list gives 0 and the first new sequence is 1;
            // negative numbers never win.
            int highest = 0;
            foreach (Sequence sequence in _sequences)
                highest = Math.Max(highest, sequence.Number);
            return highest;
        }

        /// <summary>The dragged part, group or module joins <paramref name="target"/>, last.</summary>
        void DropOnSequence(Sequence target)
        {
            // A module can be dropped on any sequence, its own included, while parts and groups
            // dropped on their origin sequence do nothing; modules are checked first, then groups,
            // then parts.
            if (_draggedModule != null)
                EnqueuePlaceModule(_draggedModule, _draggedModulePart, target);
            else if (_draggedGroup != null && !ReferenceEquals(target, _draggedFromSequence))
                EnqueuePlaceGroup(_draggedGroup, target, InputEvents.SequencePlaceMode.Last);
            else if (_draggedPart != null && !ReferenceEquals(target, _draggedFromSequence))
                EnqueuePlacePart(_draggedPart, target, InputEvents.SequencePlaceMode.Last);
        }

        /// <summary>The dragged part, group or module starts a new sequence after the last.</summary>
        void DropOnNewSequence()
        {
            // There is no origin check here, because the target is always a fresh sequence
            // numbered one past the highest.
            int number = HighestNumber() + 1;
            if (_draggedModule != null)
                EnqueuePlaceModuleNewSequence(_draggedModule, _draggedModulePart, number);
            else if (_draggedGroup != null)
                EnqueuePlaceGroupNewSequence(_draggedGroup, number);
            else if (_draggedPart != null)
                EnqueuePlacePartNewSequence(_draggedPart, number);
        }

        void EndDrag()
        {
            // All drag fields are cleared together, so the next frame sees no drag.
            _draggedPart = null;
            _draggedGroup = null;
            _draggedModule = null;
            _draggedModulePart = null;
            _draggedFromSequence = null;
        }
    }
}
