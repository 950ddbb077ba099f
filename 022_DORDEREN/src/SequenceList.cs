using DORDEREN;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using static DORDEREN.ConsoleWidgets;
using static DORDEREN.ConsoleStyle;
using static Ellatix.ImGuiApi.ImGui;
using static Ellatix.ImGuiApi.ImGuiCol;
using static Ellatix.ImGuiApi.ImGuiChildFlags;
using static Ellatix.ImGuiApi.ImGuiTableColumnFlags;
using static Ellatix.ImGuiApi.ImGuiTableFlags;
using static Ellatix.ImGuiApi.ImGuiCond;
using static Ellatix.ImGuiApi.ImGuiWindowFlags;
using static Ellatix.ImGuiApi.ImGuiPopupFlags;
using static Ellatix.ImGuiApi.ImGuiButtonFlags;
using static Ellatix.ImGuiApi.ImGuiDragDropFlags;
using static Ellatix.ImGuiApi.ImGuiMouseButton;

namespace DORDEREN
{
    /// <summary>staging sequence list. ordered staging groups of <see cref="Part"/></summary>
    public partial class SequenceList
    {
        // layout values of the list being drawn (carried once rather than through every per-cell call)
        readonly struct SeqLayout(ImDrawListPtr draw, float frameH, float cellSize, float cellSpacing,
            float gap, float smallLineH, float fontSize, float colLeftX, float colW, float uiScale)
        {
            public readonly ImDrawListPtr Draw = draw;
            public readonly float FrameH = frameH;
            public readonly float CellSize = cellSize;
            public readonly float CellSpacing = cellSpacing;
            public readonly float Gap = gap;
            public readonly float SmallLineH = smallLineH;
            public readonly float FontSize = fontSize;
            public readonly float ColLeftX = colLeftX;
            public readonly float ColW = colW;
            public readonly float ColCenterX = colLeftX + colW * 0.5f;
            public readonly float UiScale = uiScale;
        }

        PartTree _partTree;

        // sequences, kept sorted by number
        private List<Sequence> _sequences = new List<Sequence>();

        // ui scale used for the list's fonts
        private float _seqUiScale = 1f;

        // parts of the sequence being built, grouped with their symmetry partners
        private List<(Part leader, List<Part> group)> _sequenceGroups = new();
        private HashSet<Part> _groupedParts = new();
        private HashSet<int> _expandedGroups = new();

        // drag state
        private Part _draggedPart;
        private Sequence _draggedSequence;
        private List<Part> _draggedGroup;
        private Sequence _draggedFromSequence;

        // chip overflow popup state
        private Part _chipOverflowPart;
        private int _chipOverflowSequence;
        private bool _chipOverflowHeld;
        private const string CHIP_OVERFLOW_POPUP_ID = "###seqchipoverflow";

        // per-module (chip) drag
        private ISequenced _draggedModule;
        private Part _draggedModulePart;
        private bool _dropPreviewVisible;

        /// <summary>stack height measured at the end of the last build, so bottom-anchored popups stay above the buttons</summary>
        public float LastDrawnStackHeight => _lastDrawnStackHeight;
        private float _lastDrawnStackHeight;

        // static + getter+setter to trigger scroll to bottom
        static bool _scrollToBottomRequested = true;

        public static void RequestScrollToBottom()
        {
            // The flag is static, so it is shared by every SequenceList, and the first consumer
            // clears it for all. It starts true so the first build scrolls to the bottom.
            _scrollToBottomRequested = true;
        }

        public bool ConsumeScrollToBottomRequest()
        {
            bool wasRequested = _scrollToBottomRequested;
            _scrollToBottomRequested = false;
            return wasRequested;
        }

        /// <summary>
        /// The span views the list's backing array, so it can be stale after Add, Remove or a move
        /// and shouldn't be kept.
        /// </summary>
        public ReadOnlySpan<Sequence> Sequences => _sequences.AsSpan();
        public int Count => _sequences.Count;
        public int ActiveSequence { get; private set; } = 0;

        // set while sequences are being changed so ResetCaches waits
        bool _updatingSequence;
        bool _sequencesDirty;

        // bulk-change windows coalesce repeated ResetCaches into one when the outermost window closes
        int _bulkChangeDepth;
        bool _bulkResetPending;

        const float DELTA_V_THRESHOLD = 1f;
        const float GROUP_FRAME_FILL_ALPHA = 0.05f;   // tint on a grouped part's staged frame
        const float GROUP_FRAME_BORDER_ALPHA = 0.4f;  // group outline
        const float DROP_HIGHLIGHT_ALPHA = 0.9f;      // saturated move-target/insert indicators
        const float STATE_WASH_ALPHA = 0.22f;         // active / fired / queued row washes

        const float GHOST_CELL_FILL_ALPHA = 0.4f;   // preview cell's fill
        const float GHOST_CELL_BORDER_ALPHA = 0.6f; // its border
        /// <summary>
        /// Matches the alpha byte 90 used for dimmed icons in DrawCellIcon.
        /// </summary>
        const float DIMMED_ICON_ALPHA = 90f / 255f; // library / drag-preview glyph tint
        const float DROP_LINE_THICKNESS = 6f;       // move-target outline
        const float INSERT_LINE_THICKNESS = 2f;     // thin insert-between guide
        const float CHIP_CELL_FRACTION = 0.42f;     // module chip relative to its cell
        const float CHIP_GROWTH_TOWARD_CELL = 0.3f; // small slip off the cell's own size

        /// <summary>alpha for the drag visuals (ghost cell + cursor glyph)</summary>
        const float DragPreviewAlpha = 0.6f;

        /// <summary>constructor</summary>
        /// <param name="partTree"></param>
        public SequenceList(PartTree partTree)
        {
            _partTree = partTree;
        }

        public void BeginBulkChange()
        {
            _bulkChangeDepth++;
        }

        public void EndBulkChange()
        {
            _bulkChangeDepth--;
            // Nested windows only count down. The reset runs when depth reaches 0, and only if a
            // ResetCaches call was deferred in the meantime.
            if (_bulkChangeDepth == 0 && _bulkResetPending)
            {
                _bulkResetPending = false;
                ResetCaches();
            }
        }

        /// <summary>
        /// activate next sequence
        /// the first unactivated sequence with parts is activated; empty ones on the way are marked activated
        /// </summary>
        public void ActivateNextSequence(Vehicle vehicle)
        {
            _scrollToBottomRequested = true;

            int previous = ActiveSequence;
            int activatedIndex = 0;

            for (int i = 0; i < Count; i++)
            {
                Sequence sequence = _sequences[i];
                if (!sequence.Activated)
                {
                    ReadOnlySpan<Part> sequencedParts = sequence.Parts;
                    if (sequencedParts.IsEmpty)
                    {
                        // Empty sequences that were never fired are marked fired on the way, so
                        // later calls skip them and they are removed as spent.
                        sequence.Activated = true;
                        continue;
                    }

                    ActiveSequence = sequence.Number;
                    activatedIndex = i;
                    break;
                }
            }

            // If the scan found nothing to fire, ActiveSequence keeps its old value and nothing
            // below runs. activatedIndex is only read on this path.
            if (ActiveSequence != previous)
            {
                // notify change
                TimedAlert.Create($"Sequence {ActiveSequence} activated", Color.Yellow, 3d);
                // While this is set, ResetCaches calls made during activation return without
                // rebuilding.
                _updatingSequence = true;
                _sequences[activatedIndex].Activated = true;
                // reverse order, re-reading the parts each step
                ReadOnlySpan<Part> parts = _sequences[activatedIndex].Parts;
                for (int p = parts.Length - 1; p >= 0; p--)
                {
                    // The span is fetched again before each use, so any change the activation
                    // makes to this sequence's parts is seen by the next step.
                    parts = _sequences[activatedIndex].Parts;
                    parts[p].ActivateSubtreeInStage(vehicle, _sequences[activatedIndex].Number);
                }
                _updatingSequence = false;
                ResetCaches();
                // Removes the empty sequences marked fired by the scan above, and any that this
                // activation emptied.
                RemoveSpentSequences();
            }
        }

        /// <summary>first unactivated, non-spent sequence number</summary>
        public int GetNextSequenceNumber()
        {
            for (int i = 0; i < Count; i++)
            {
                Sequence sequence = _sequences[i];
                if (!sequence.Activated && !sequence.Parts.IsEmpty)
                {
                    return sequence.Number;
                }
            }
            // Returns -1 when every sequence is fired or empty.
            return -1;
        }

        /// <summary>engine propellant remaining, from volume: solid segment grains and any tank of the part's stage holding the combustor's mix; -1 when there is no engine or no volume</summary>
        public static float GetEngineFuelVolumeFraction(Part part, Vehicle vehicle)
        {
            ReadOnlySpan<MoleState> states = vehicle.Parts.Moles.States;
            // Holds instance ids, so a grain segment or tank reached through several engines or
            // cores is counted once.
            HashSet<ulong> seen = new HashSet<ulong>();
            float remaining = 0f;
            float total = 0f;
            bool hasFuel = false;

            // every engine module may have multiple cores
            foreach (EngineController engine in part.Modules.Get<EngineController>())
            {
                hasFuel = true;
                ResourceGroup staged = null;
                // Tanks come from the ResourceGroup stage whose number matches the part's Stage.
                // An engine with no such stage adds nothing, but hasFuel stays set.
                foreach (ResourceGroup group in vehicle.Parts.ResourceGroupList.Stages) if (group.Number == part.Stage) { staged = group; break; }
                if (staged == null) continue;
                foreach (RocketCore core in engine.Cores)
                {
                    if (core is SolidMotor motor)
                    {
                        foreach (SolidGrainSegment segment in motor.Stack.Segments)
                        {
                            // Segments without grain or propellant, and segments already counted,
                            // are skipped.
                            if (segment.Grain == null || segment.Propellant == null || !seen.Add(segment.InstanceId)) continue;
                            // Only burnable mass counts, and it is clamped at 0. With 100 initial,
                            // 10 unburnable and 55 left, the segment adds the volumes of 45
                            // (remaining) and 90 (total).
                            remaining += segment.Propellant.ComputeVolume(MathF.Max(states[segment.Grain.StatesIdx].Mass - segment.UnburnableGrainMass, 0f));
                            total += segment.Propellant.ComputeVolume(MathF.Max(segment.InitialGrainMass - segment.UnburnableGrainMass, 0f));
                        }
                        continue;
                    }
                    if (core is not Combustor combustor || combustor.ResourceManager is not { } fuels) continue;
                    ReactantMix mix = fuels.Mix;
                    ReadOnlySpan<Part> stageParts = staged.Parts;
                    for (int i = 0; i < stageParts.Length; i++)
                    {
                        // Every tank in any subtree of the stage's parts counts if it holds the
                        // combustor's mix, whether or not it feeds this engine.
                        ReadOnlySpan<Tank> tanks = stageParts[i].SubtreeModules.Get<Tank>();
                        for (int j = 0; j < tanks.Length; j++)
                        {
                            Tank tank = tanks[j];
                            if (!tank.HoldsMixSubstances(mix) || !seen.Add(tank.InstanceId)) continue;
                            remaining += tank.ComputeSubstanceVolume(states);
                            total += tank.StorageVolume;
                        }
                    }
                }
            }

            // -1 means there is no engine or no volume, so callers can tell this case apart from
            // an empty 0.
            return hasFuel && total > 0f ? remaining / total : -1f;
        }

        /// <summary>group collapse state, keyed on the group id</summary>
        public bool IsGroupExpanded(int groupId) => _expandedGroups.Contains(groupId);

        public void ToggleGroupExpanded(int groupId)
        {
            // Add fails when the id is already present, so the same call both expands and
            // collapses.
            if (!_expandedGroups.Add(groupId)) _expandedGroups.Remove(groupId);
        }

        /// <summary>
        /// collapse caches when ready (defers until bulk change completes)
        /// </summary>
        public void ResetCaches()
        {
            // deferred while a bulk change is open
            if (_bulkChangeDepth > 0)
            {
                // Only the outermost EndBulkChange runs the pending reset, so many changes inside
                // one window rebuild once.
                _bulkResetPending = true;
                return;
            }

            // also ignored while process tree re-runs
            if (_sequencesDirty || _updatingSequence) return;

            // mark as dirty
            _sequencesDirty = true;

            // ProcessTree can call Add, which calls ResetCaches again. _sequencesDirty is already
            // set at this point, so that nested call returns at once and only this outer pass
            // resets and sorts.
            ProcessTree();
            foreach (var sequence in _sequences)
            {
                sequence.ResetCache();
            }

            // Add appends new sequences at the end, so the list is re-sorted by number after every
            // rebuild.
            _sequences.Sort((a, b) => a.Number.CompareTo(b.Number));

            // clear flag
            _sequencesDirty = false;

            // performance sequences follow sequence updates
            _partTree.PerformanceSequences.SetDirty();
        }

        // reused set for ProcessTree
        readonly HashSet<int> _processTreeNumbers = new HashSet<int>();

        /// <summary>
        /// crawl module tree, adding a sequence for each unseen module sequence number
        /// </summary>
        void ProcessTree()
        {
            _processTreeNumbers.Clear();
            foreach (Sequence sequence in _sequences)
            {
                _processTreeNumbers.Add(sequence.Number);
            }

            ReadOnlySpan<Part> rootParts = _partTree.Parts;
            for (int i = 0; i < rootParts.Length; i++)
            {
                Part part = rootParts[i];
                foreach (ISequenced module in part.GetSubtreeSequencedModules())
                {
                    // Only numbers above 0 make a sequence. The set starts with the existing
                    // numbers, so each new number is added once and Add never takes its shifting
                    // path from here.
                    if (module.Sequence > 0 && _processTreeNumbers.Add(module.Sequence))
                    {
                        Add(new Sequence(_partTree, module.Sequence));
                    }
                }
            }
        }

        /// <summary>
        /// add a sequence; an existing number shifts it and all later sequences up by one
        /// </summary>
        public bool Add(Sequence item)
        {
            _updatingSequence = true;
            bool shifted = Contains(item.Number);
            // no dupes
            if (!shifted)
            {
                _sequences.Add(item);
            }
            // existing sequence
            else
            {
                // rewire number
                ReadOnlySpan<Part> parts = _partTree.Parts;
                for (int i = 0; i < parts.Length; i++)
                {
                    Part part = parts[i];
                    part.ShiftSubtreeModulesSequence(item.Number, 1);
                }

                for (int a = 0; a < Count; a++)
                {
                    Sequence sequence = _sequences[a];
                    if (sequence.Number >= item.Number)
                    {
                        sequence.Number++;
                    }
                }

                // finally add
                _sequences.Add(item);
            }

            // reset
            _updatingSequence = false;

            // rebuild caches
            ResetCaches();

            // if active sequence is affected, incr active sequence
            if (shifted && ActiveSequence >= item.Number)
            {
                // This only runs when existing sequences were shifted up, so ActiveSequence moves
                // with them when it is at or above item.Number.
                SetActiveSequence(ActiveSequence + 1);
            }

            // Always true; a duplicate number is never refused.
            return true;
        }

        /// <summary>contains sequence: standard contains for sequences</summary>
        /// <param name="sequence"></param>
        /// <returns></returns>
        public bool Contains(Sequence sequence)
        {
            return _sequences.Contains(sequence);
        }

        /// <summary>contains sequnce #: overload for Add</summary>
        /// <param name="sequenceNumber"></param>
        /// <returns></returns>
        public bool Contains(int sequenceNumber)
        {
            foreach (Sequence sequence in _sequences)
            {
                if (sequence.Number == sequenceNumber)
                {
                    return true;
                }
            }

            return false;
        }

        public bool Remove(Sequence item)
        {
            // prevent all sequences from being removed
            if (Count == 1)
            {
                return false;
            }
            else if (!_sequences.Contains(item))
            {
                return false;
            }

            _updatingSequence = true;

            // select number
            int sequenceNumber = item.Number;

            // remove number from parts
            ReadOnlySpan<Part> parts = _partTree.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part part = parts[i];
                part.ShiftSubtreeModulesSequence(sequenceNumber, -1);
            }

            // decr subsequent sequences
            for (int i = 0; i < Count; i++)
            {
                Sequence sequence = _sequences[i];
                if (sequence.Number >= sequenceNumber)
                {
                    sequence.Number--;
                }
            }

            // remove sequence
            _sequences.Remove(item);

            _updatingSequence = false;

            ResetCaches();

            // decr active sequenc
            if (ActiveSequence >= sequenceNumber)
            {
                SetActiveSequence(ActiveSequence - 1);
            }

            return true;
        }

        /// <summary>
        /// removes activated sequences that have no parts left
        /// only called after activations
        /// </summary>
        public void RemoveSpentSequences()
        {
            var any = false;
            // reverse order bc you are removing from _sequences lolol
            for (int i = _sequences.Count - 1; i >= 0; i--)
            {
                Sequence sequence = _sequences[i];
                if (sequence.Activated && sequence.Parts.IsEmpty)
                {
                    if (!any)
                    {
                        // The bulk window opens on the first removal only, so several removals
                        // rebuild the caches once, when EndBulkChange closes it.
                        BeginBulkChange();
                    }
                    any = true;
                    // Remove refuses the last remaining sequence, so a single spent sequence stays
                    // in the list.
                    Remove(sequence);
                }
            }

            if (any)
            {
                EndBulkChange();
            }
        }

        /// <summary>
        /// move bw sequences
        /// </summary>
        /// <param name="dragged"></param>
        /// <param name="insertBefore"></param>
        public void MoveSequence(Sequence dragged, Sequence insertBefore)
        {
            int draggedIndex = _sequences.IndexOf(dragged);
            // A null insertBefore means the end of the list.
            int targetIndex = insertBefore != null ? _sequences.IndexOf(insertBefore) : _sequences.Count;

            // boundary cases go nowhere
            if (draggedIndex < 0 || targetIndex < 0) return;
            // the last sequence can't move below itself
            if (insertBefore == null && draggedIndex == _sequences.Count - 1) return;
            // no change
            if (draggedIndex == targetIndex) return;

            // flag activity
            _updatingSequence = true;

            // lowest number: the renumbered range starts here
            int floor = int.MaxValue;
            foreach (var sequence in _sequences)
            {
                if (sequence.Number < floor) floor = sequence.Number;
            }

            // re-order, removal then insert (after target once past it)
            _sequences.RemoveAt(draggedIndex);
            // After RemoveAt, entries past draggedIndex slide down one, so a later target index
            // drops by one. With four sequences, dragging index 1 before index 3 removes it and
            // inserts it at 2, which is just before the sequence that was at 3.
            int adjustedIndex = draggedIndex < targetIndex ? targetIndex - 1 : targetIndex;
            _sequences.Insert(adjustedIndex, dragged);

            // temporary staging base
            int staging = 10000;

            // pass 1: renumber to unique staging numbers (no collisions among final numbers)
            for (int i = 0; i < _sequences.Count; i++)
            {
                // _sequences[i].Number still holds the number from before the move here; it is
                // only overwritten in pass 2.
                int oldNumber = _sequences[i].Number;
                ReadOnlySpan<Part> parts1 = _partTree.Parts;
                for (int p = 0; p < parts1.Length; p++)
                {
                    Part part = parts1[p];
                    part.SetSubtreeModulesSequence(oldNumber, staging + i);
                }
            }

            // pass 2: assign the final range (floor + index) from the staging range
            for (int i = 0; i < _sequences.Count; i++)
            {
                // Final numbers are contiguous from the lowest old number, so gaps close. Numbers
                // 2, 4, 5 reordered as 5, 2, 4 become 2, 3, 4, with the old 5 now numbered 2.
                int stageNumber = floor + i;
                ReadOnlySpan<Part> parts2 = _partTree.Parts;
                for (int p = 0; p < parts2.Length; p++)
                {
                    Part part = parts2[p];
                    part.SetSubtreeModulesSequence(staging + i, stageNumber);
                }
                _sequences[i].Number = stageNumber;
            }

            // update
            _updatingSequence = false;

            // flag dirty
            ResetCaches();

            // run the full reconcile now
            _partTree.RecomputeAllDerivedData();
        }

        /// <summary>
        /// part dropped on a part cell
        /// </summary>
        /// <param name="dropped"></param>
        /// <param name="fromSequence"></param>
        /// <param name="target"></param>
        /// <param name="sequence"></param>
        public static void DropPartOnTarget(Part dropped, int fromSequence, Part target, Sequence sequence)
        {
            // drop on itself
            if (dropped == target)
            {
                // A part dropped on itself only changes sequence, and only across sequences; its
                // group and order are untouched.
                if (fromSequence != sequence.Number)
                {
                    dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                }
            }
            else
            {
                // cross-sequence move carries the whole bundle along
                dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);

                // matching template: join the target's group
                if (dropped.Template == target.Template)
                {
                    dropped.SetSequenceGroup(MaterializeGroup(target));
                    dropped.SetSequenceOrder(0);
                }
                // other template: leave any group and place it after the target
                else
                {
                    dropped.UngroupFromSequence();

                    PlaceAfterTarget(dropped, target, sequence);
                }
            }
        }

        // group drag onto a part cell: join the target's group on a template match, else place together after the target
        public static void DropGroupOnTarget(List<Part> dropped, int fromSequence, Part target, Sequence sequence)
        {
            if (dropped.Contains(target))
            {
                MergeGroupIntoOwnRow(dropped, fromSequence, sequence);
            }
            else if (dropped.Count > 0 && dropped[0].Template == target.Template)
            {
                int id = MaterializeGroup(target);
                foreach (Part part in dropped)
                {
                    part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                    part.SetSequenceGroup(id);
                    part.SetSequenceOrder(0);
                }
            }
            else
            {
                foreach (Part part in dropped) part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                PlaceGroupAfterTarget(dropped, target, sequence);
            }
        }

        /// <summary>part dropped on a notch (ghost cell): insert after the target, ungrouping it</summary>
        public static void DropPartAfter(Part dropped, int fromSequence, Part target, Sequence sequence)
        {
            if (dropped == target)
            {
                if (fromSequence != sequence.Number)
                {
                    dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                }
            }
            else
            {
                dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                dropped.UngroupFromSequence();
                PlaceAfterTarget(dropped, target, sequence);
            }
        }

        // group onto a notch: its own row only moves sequence, else place together after the target
        public static void DropGroupAfter(List<Part> dropped, int fromSequence, Part target, Sequence sequence)
        {
            if (dropped.Contains(target))
            {
                MergeGroupIntoOwnRow(dropped, fromSequence, sequence);
            }
            else
            {
                foreach (Part part in dropped) part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
                PlaceGroupAfterTarget(dropped, target, sequence);
            }
        }

        /// <summary>group dropped onto its own row: only a sequence change moves its members</summary>
        static void MergeGroupIntoOwnRow(List<Part> dropped, int fromSequence, Sequence sequence)
        {
            if (fromSequence == sequence.Number) return;
            foreach (Part part in dropped) part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
        }

        /// <summary>part cell dropped under the header: first in order: ungrouping when grouped</summary>
        public static void MovePartFirst(Part dropped, int fromSequence, Sequence sequence)
        {
            dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);
            dropped.UngroupFromSequence();
            PlaceFirst(dropped, sequence);
        }

        // part cell dropped under the last cell: last in order: ungrouping when grouped
        public static void MovePartLast(Part dropped, int fromSequence, Sequence sequence)
        {
            dropped.SetSubtreeModulesSequence(fromSequence, sequence.Number);
            dropped.UngroupFromSequence();
            PlaceLast(dropped, sequence);
        }

        // group dropped on the header: first in order: its members keep their internal order: other parts slide below
        public static void MoveGroupFirst(List<Part> dropped, int fromSequence, Sequence sequence)
        {
            foreach (Part part in dropped) part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
            PlaceGroupFirst(dropped, sequence);
        }

        // group dropped under the last cell: mirror of MoveGroupFirst
        public static void MoveGroupLast(List<Part> dropped, int fromSequence, Sequence sequence)
        {
            foreach (Part part in dropped) part.SetSubtreeModulesSequence(fromSequence, sequence.Number);
            PlaceGroupLast(dropped, sequence);
        }

        // single module moved to a sequence: matching modules of the part's grouped symmetry siblings follow
        public void MoveModule(ISequenced module, Part part, int number)
        {
            module.MoveToSequence(number);
            // Ungrouped parts, and modules that aren't ModuleBase, move alone.
            if (part.SequenceGroup > 0 && module is ModuleBase moduleBase)
            {
                ReadOnlySpan<Part> parts = _partTree.Parts;
                for (int i = 0; i < parts.Length; i++)
                {
                    Part other = parts[i];
                    // Only parts in the same group with the same template follow. Within those
                    // parts, only modules of the same type and TemplateId move.
                    if (other == part || other.SequenceGroup != part.SequenceGroup || other.Template != part.Template) continue;
                    foreach (ISequenced counterpart in other.GetSubtreeSequencedModules())
                    {
                        if (IsSymmetryCounterpart(counterpart, moduleBase)) counterpart.MoveToSequence(number);
                    }
                }
            }
            ResetCaches();
        }

        // dropped part takes SequenceOrder 1: everyone else follows in current order
        static void PlaceFirst(Part dropped, Sequence sequence)
        {
            // Orders are packed from 1 with no gaps: A, B, C with C placed first becomes C 1, A 2,
            // B 3.
            int next = 1;
            dropped.SetSequenceOrder(next++);
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (p == dropped) continue;
                p.SetSequenceOrder(next++);
            }
            sequence.ResetCache();
        }

        // the dragged group takes 1..N in its internal order: the rest follow in their current order
        static void PlaceGroupFirst(List<Part> dropped, Sequence sequence)
        {
            int next = 1;
            foreach (Part part in dropped) part.SetSequenceOrder(next++);
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (dropped.Contains(p)) continue;
                p.SetSequenceOrder(next++);
            }
            sequence.ResetCache();
        }

        // everyone else keeps their current order: the dropped part goes last
        static void PlaceLast(Part dropped, Sequence sequence)
        {
            int next = 1;
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (p == dropped) continue;
                p.SetSequenceOrder(next++);
            }
            // next is already one past the last order, so the dropped part ends last: A, B, C with
            // A placed last becomes B 1, C 2, A 3.
            dropped.SetSequenceOrder(next);
            sequence.ResetCache();
        }

        // the rest keep their current order: the dragged group follows in its internal order
        static void PlaceGroupLast(List<Part> dropped, Sequence sequence)
        {
            int next = 1;
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (dropped.Contains(p)) continue;
                p.SetSequenceOrder(next++);
            }
            foreach (Part part in dropped) part.SetSequenceOrder(next++);
            sequence.ResetCache();
        }

        // renumber the sequence in current order, slotting the dropped part right after the target
        static void PlaceAfterTarget(Part dropped, Part target, Sequence sequence)
        {
            int next = 1;
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                // The dropped part is skipped in the walk, so its old slot disappears: A, B, C
                // with C dropped after A becomes A 1, C 2, B 3. If the target isn't in this
                // sequence, the dropped part gets no new order.
                if (p == dropped) continue;

                p.SetSequenceOrder(next++);
                if (p == target) dropped.SetSequenceOrder(next++);
            }
            sequence.ResetCache();
        }

        static void PlaceGroupAfterTarget(List<Part> dropped, Part target, Sequence sequence)
        {
            int next = 1;
            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                // Members are skipped in the walk and written as a block right after the target,
                // in list order. If the target isn't in the sequence, they get no new order.
                if (dropped.Contains(p)) continue;

                p.SetSequenceOrder(next++);
                if (p == target)
                {
                    foreach (Part member in dropped) member.SetSequenceOrder(next++);
                }
            }
            sequence.ResetCache();
        }

        // part already in a group: keep it: else mint one
        static int MaterializeGroup(Part leader)
        {
            // Group ids above 0 mean grouped. A part at 0 or below gets a fresh id and becomes the
            // group's first member.
            if (leader.SequenceGroup <= 0) leader.SetSequenceGroup(Part.GetNextSequenceGroupId());
            return leader.SequenceGroup;
        }

        /// <summary>
        /// change active sequence
        /// </summary>
        /// <param name="sequenceNumber"></param>
        public void SetActiveSequence(int sequenceNumber)
        {
            ActiveSequence = sequenceNumber;

            // update state
            for (int i = 0; i < Count; i++)
            {
                // Every sequence at or below the number counts as fired and every later one as
                // unfired, whatever its earlier state.
                _sequences[i].Activated = _sequences[i].Number <= sequenceNumber;
            }

            // clear caches
            ResetCaches();
        }

        /// <summary>per-sequence performance environments that differ from the default, for saving</summary>
        public List<SequenceEnvironmentData> SerializeEnvironments()
        {
            List<SequenceEnvironmentData> environments = new List<SequenceEnvironmentData>();
            foreach (Sequence sequence in _sequences)
            {
                // Only non-default environments are written. ApplyEnvironments only touches listed
                // numbers, so unlisted sequences keep whatever environment they already had.
                if (sequence.Environment != PerformanceEnvironment.Vacuum) environments.Add(new SequenceEnvironmentData { Number = sequence.Number, Environment = sequence.Environment });
            }
            return environments;
        }

        /// <summary>apply environments parsed from a save to the sequences with matching numbers</summary>
        public void ApplyEnvironments(List<SequenceEnvironmentData> environments)
        {
            if (environments == null) return;
            foreach (SequenceEnvironmentData environment in environments)
            {
                foreach (Sequence sequence in _sequences)
                {
                    // An entry whose number has no sequence is ignored. With duplicate numbers,
                    // the last entry wins.
                    if (sequence.Number == environment.Number) sequence.Environment = environment.Environment;
                }
            }
        }

        // sequence changes are queued as input events and applied later
        void EnqueueAddSequence(int number) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.Add, PartTree = _partTree, SequenceList = this, Number = number });
        void EnqueueRemoveSequence(Sequence sequence) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.Remove, PartTree = _partTree, SequenceList = this, Sequence = sequence });
        void EnqueueReorderSequence(Sequence dragged, Sequence insertBefore) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.Reorder, PartTree = _partTree, SequenceList = this, Sequence = dragged, InsertBefore = insertBefore });
        void EnqueueSetEnvironment(Sequence sequence, PerformanceEnvironment environment) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.SetEnvironment, PartTree = _partTree, SequenceList = this, Sequence = sequence, Environment = environment });
        // group lists are copied, the originals are mutable drag state
        void EnqueuePlacePart(Part part, Sequence sequence, InputEvents.SequencePlaceMode mode, Part target = null) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlacePart, PartTree = _partTree, SequenceList = this, Sequence = sequence, Part = part, Target = target, Mode = mode, FromSequence = _draggedFromSequence });
        void EnqueuePlaceGroup(List<Part> group, Sequence sequence, InputEvents.SequencePlaceMode mode, Part target = null) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlaceGroup, PartTree = _partTree, SequenceList = this, Sequence = sequence, Group = new List<Part>(group), Target = target, Mode = mode, FromSequence = _draggedFromSequence });
        void EnqueuePlaceModule(ISequenced module, Part part, Sequence sequence) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlaceModule, PartTree = _partTree, SequenceList = this, Sequence = sequence, Part = part, Module = module });
        void EnqueuePlacePartNewSequence(Part part, int number) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlacePartNewSequence, PartTree = _partTree, SequenceList = this, Part = part, Number = number, FromSequence = _draggedFromSequence });
        void EnqueuePlaceGroupNewSequence(List<Part> group, int number) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlaceGroupNewSequence, PartTree = _partTree, SequenceList = this, Group = new List<Part>(group), Number = number, FromSequence = _draggedFromSequence });
        void EnqueuePlaceModuleNewSequence(ISequenced module, Part part, int number) => InputEvents.SequenceChangeBuffer.Add(new InputEvents.SequenceChangeData { Operation = InputEvents.SequenceOp.PlaceModuleNewSequence, PartTree = _partTree, SequenceList = this, Part = part, Module = module, Number = number });

        void BuildSequenceGroups(Sequence sequence)
        {
            _sequenceGroups.Clear();
            _groupedParts.Clear();

            ReadOnlySpan<Part> parts = sequence.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part part = parts[i];
                // The first part met becomes its group's leader. Partners found later are skipped
                // here through _groupedParts.
                if (_groupedParts.Contains(part)) continue;

                List<Part> group = null;
                // grouped part: collect its partners
                if (part.SequenceGroup > 0)
                {
                    ReadOnlySpan<Part> sequenceParts = sequence.Parts;
                    for (int j = 0; j < sequenceParts.Length; j++)
                    {
                        Part candidate = sequenceParts[j];
                        if (candidate == part || _groupedParts.Contains(candidate)) continue;
                        // true symmetry hasve same template
                        if (candidate.SequenceGroup == part.SequenceGroup &&
                            candidate.Template == part.Template)
                        {
                            group ??= new List<Part> { part };
                            group.Add(candidate);
                            _groupedParts.Add(candidate);
                        }
                    }
                }

                // A grouped part with no same-template partner in this sequence gets a null group
                // and draws as a single cell.
                if (group != null)
                {
                    _groupedParts.Add(part);
                    _sequenceGroups.Add((part, group));
                }
                else
                {
                    _sequenceGroups.Add((part, null));
                }
            }
        }

        // chips that don't fit beside the cell, shown right-to-left in a popup: held while hovered
        void DrawChipOverflowPopup(in SeqLayout L, Sequence sequence, Part part, float rightX,
            float rowCentreY, float chip, float spacing, int inSequence, bool dimmed,
            Span<char> buf, Span<char> buf2)
        {
            float pad = spacing;
            // The width fits inSequence chips, their gaps and a pad on both sides: 3 chips of 20
            // with spacing 4 give 3*20 + 2*4 + 8 = 76. Max stops 0 chips from giving negative
            // spacing. The count must match the chips drawn below, or the row runs past the left
            // edge.
            float width = inSequence * chip + Math.Max(inSequence - 1, 0) * spacing + pad * 2f;
            float height = chip + pad * 2f;
            // The right edge sits at rightX + pad, so the first chip, which ends at rightX, keeps
            // one pad of margin. The popup is centred on the row.
            SetNextWindowPos(new float2(rightX + pad - width, rowCentreY - height * 0.5f), ImGuiCond.None, default);
            SetNextWindowSize(new float2(width, height), ImGuiCond.None);
            // WindowMinSize is read when the popup begins, so it is lowered to 1 only around
            // BeginPopup. This lets a one-chip popup stay this small.
            PushStyleVar(ImGuiStyleVar.WindowMinSize, new float2(1f, 1f));
            // The popup is opened only when it is closed, so it isn't reopened on every frame it
            // is shown.
            if (!IsPopupOpen(CHIP_OVERFLOW_POPUP_ID)) OpenPopup(CHIP_OVERFLOW_POPUP_ID);
            bool open = BeginPopup(CHIP_OVERFLOW_POPUP_ID, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoSavedSettings);
            PopStyleVar();
            if (!open) return;
            ImDrawListPtr draw = ImGui.GetWindowDrawList();
            float y = rowCentreY - chip * 0.5f;
            // right-to-left so the row reads as the cell's chips continuing outward
            float x = rightX - chip;
            PushSignatureFont(_seqUiScale);
            ModuleBase hovered = null;
            foreach (ISequenced module in part.GetSubtreeSequencedModules())
            {
                if (!IsChipVisible(module, sequence)) continue;
                ModuleBase moduleBase = module as ModuleBase;
                if (moduleBase == null) continue;
                if (DrawChip(draw, module, moduleBase, part, new float2(x, y), chip, dimmed, buf, buf2)) hovered = moduleBase;
                x -= chip + spacing;
            }
            ConsoleStyle.PopFont();
            // Hovering the popup itself sets the hold flag, so the popup stays held while the
            // cursor moves from the cell onto it.
            if (IsWindowHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem)) _chipOverflowHeld = true;
            EndPopup();
            if (hovered != null) DrawChipTooltip(hovered, buf2);
        }

        bool IsDraggedPartCell(Part leader)
        {
            // module drag: only the module's own part cell dims
            if (_draggedModule != null && _draggedModulePart != null)
            {
                // the part's primary module: no dim
                if (_draggedModule == _draggedModulePart.PrimarySequenceModule) return false;
                // Other module drags dim the module's own part and its symmetry siblings.
                return leader == _draggedModulePart || IsSymmetrySibling(leader, _draggedModulePart);
            }
            // A group drag dims every member.
            if (_draggedGroup != null && _draggedGroup.Contains(leader)) return true;
            // single-part drag: dim leader + symmetry siblings
            Part part = _draggedPart ?? (_draggedGroup != null && _draggedGroup.Count > 0 ? _draggedGroup[0] : null);
            return part != null && (leader == part || IsSymmetrySibling(leader, part));
        }

        void HighlightModuleWithSymmetry(Part part, ISequenced module, ModuleBase moduleBase)
        {
            part.HighlightedForSequence = true;
            HighlightConnectorOf(module);
            // Ungrouped parts have no symmetry siblings to highlight.
            if (part.SequenceGroup <= 0) return;
            ReadOnlySpan<Part> parts = _partTree.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                Part other = parts[i];
                if (other == part || !IsSymmetrySibling(other, part)) continue;
                other.HighlightedForSequence = true;
                foreach (ISequenced candidate in other.GetSubtreeSequencedModules())
                {
                    if (IsSymmetryCounterpart(candidate, moduleBase)) HighlightConnectorOf(candidate);
                }
            }
        }

        /// <summary>a decoupler highlights the connector it separates in the editor</summary>
        static void HighlightConnectorOf(ISequenced module)
        {
            if (module is Decoupler decoupler && Program.Editor is { } editor) editor.HighlightConnector(decoupler.Connector);
        }

        // same module type and template id
        static bool IsSymmetryCounterpart(ISequenced candidate, ModuleBase of)
        {
            // Counterparts match on runtime type and TemplateId, not on instance.
            return candidate is ModuleBase moduleBase
                && moduleBase.GetType() == of.GetType()
                && moduleBase.TemplateId == of.TemplateId;
        }

        // parts in the same sequence group with the same template
        static bool IsSymmetrySibling(Part part, Part of) => of.SequenceGroup > 0
            && part.SequenceGroup == of.SequenceGroup
            && part.Template == of.Template;

        // module in this sequence and not disabled
        static bool IsChipVisible(ISequenced module, Sequence sequence)
        {
            // Modules that don't implement IEnable are always shown.
            return module.Sequence == sequence.Number && (!(module is IEnable enable) || enable.IsEnabled);
        }

        static TextureReference GetModuleIcon(ISequenced module)
        {
            if (module is EngineController controller) return HasSolidCore(controller) ? StagingIcons.SolidEngine : StagingIcons.LiquidEngine;
            if (module is Decoupler) return StagingIcons.DecoupleH;
            return null;
        }

        static bool HasSolidCore(EngineController engine)
        {
            foreach (RocketCore core in engine.Cores) if (core is SolidMotor) return true;
            return false;
        }

        /// <summary>two-letter module code: engine or decoupler</summary>
        static ReadOnlySpan<char> GetModuleCode(ISequenced module)
        {
            return (module switch
            {
                EngineController => "EN",
                Decoupler => "DE",
                _ => "--",
            }).AsSpan();
        }

        void DrawChipTooltip(ModuleBase module, Span<char> buf)
        {
            var builder = new Core.SpanBuilder(buf);
            builder.Append(module.GetType().Name.AsSpan());
            if (module.TemplateId.Length > 0)
            {
                builder.Append(" '".AsSpan());
                builder.Append(module.TemplateId.AsSpan());
                builder.Append('\'');
            }
            if (!BeginTooltipCard(builder, 0f)) return;
            PushValueFont();
            TextColored(TextMuted, "Drag to fire in another sequence"u8);
            ConsoleStyle.PopFont();
            EndTooltipCard();
        }

        void DrawGroupBadge(in SeqLayout L, float2 cellMax, int count, Span<char> buf2)
        {
            PushSignatureFont(_seqUiScale);
            var builder = new Core.SpanBuilder(buf2);
            builder.Append("×".AsSpan());
            builder.Append(count);
            float2 textSize = CalcTextSize(builder, false, -1f);
            float pad = L.FontSize * 0.1f;
            float2 br = cellMax - new float2(1f, 1f);
            // The badge text sits in the bottom-right corner, 1 px in from the edge, with a pad of
            // 10% of the font size on each side.
            float2 textTopLeft = br - textSize - new float2(pad * 2f, pad * 2f);
            L.Draw.AddText(new float2(textTopLeft.X + pad, textTopLeft.Y + pad), ApplyAlpha(PendingU32), builder);
            ConsoleStyle.PopFont();
        }

        // part cell glyph: the template's icon, else the first two letters of its name
        static void DrawCellIcon(in SeqLayout L, Part part, float2 cellMin, float cell, bool dimmed, Span<char> buf)
        {
            // The icon is inset by 13% on each side, so a 40 px cell leaves a 29.6 px image.
            float iconPad = cell * 0.13f;
            var icon = GetPartIcon(part);
            if (icon?.ImguiTextureRef is ImTextureRef iconTextureRef)
            {
                byte4 tint = Color.White.AsByte4;
                if (dimmed) tint.A = (byte)90;
                L.Draw.AddImage(iconTextureRef, cellMin + new float2(iconPad, iconPad), cellMin + new float2(cell - iconPad, cell - iconPad), float2.Zero, new float2(1f, 1f), tint);
            }
            else
            {
                // no icon: the first two name letters stand in
                PushSignatureFont(L.UiScale);
                string name = part.DisplayName;
                // Names shorter than two characters are drawn whole, which keeps AsSpan in range.
                int pendingLength = name.Length < 2 ? name.Length : 2;
                var builder = new Core.SpanBuilder(buf);
                builder.Append(name.AsSpan(0, pendingLength));
                float2 textSize = CalcTextSize(builder, false, -1f);
                float2 center = cellMin + new float2(cell * 0.5f, cell * 0.5f);
                L.Draw.AddText(center - textSize * 0.5f, ApplyAlpha(dimmed ? TextMutedU32 : TextPrimaryU32), builder);
                ConsoleStyle.PopFont();
            }
        }

        static void DrawFuelBar(in SeqLayout L, float2 cellMin, float2 cellMax, float cell, float fraction)
        {
            float barLength = cell * 0.9f;
            // The thickness follows the font size but never drops below 2 px. With font 14 and
            // cell 40, the bar is 3.5 thick and 36 long.
            float barThickness = Math.Max(2f, L.FontSize * 0.25f);
            float barLeft = cellMax.X + L.CellSpacing;
            float barY = cellMin.Y + cell * 0.5f;
            var barMin = new float2(barLeft, barY - barThickness * 0.5f);
            var barMax = new float2(barLeft + barLength, barY + barThickness * 0.5f);
            L.Draw.AddRectFilled(barMin, barMax, ApplyAlpha(InsetU32));
            // fraction is clamped, so the -1 no-fuel value draws an empty bar.
            var fillMax = new float2(barLeft + barLength * Math.Clamp(fraction, 0f, 1f), barMax.Y);
            L.Draw.AddRectFilled(barMin, fillMax, ApplyAlpha(PositiveU32));
            L.Draw.AddRect(barMin, barMax, ApplyAlpha(FrameU32), 0f, default, WindowBorderThicknessPx);
        }

        void DrawCellTooltip(in StagingDrawContext ctx, Part leader, List<Part> group, Span<char> buf)
        {
            var builder = new Core.SpanBuilder(buf);
            builder.Append(leader.DisplayName.AsSpan());
            if (group != null && group.Count > 1)
            {
                builder.Append(" × ".AsSpan());
                builder.Append(group.Count);
            }
            if (!BeginTooltipCard(builder, 0f)) return;
            PushValueFont();
            if (group != null && group.Count > 1) TextColored(TextMuted, "Right-click to expand"u8);
            if (ctx.IsFlight)
            {
                DrawModuleTooltipLine<ThrusterController>(leader, buf);
                DrawModuleTooltipLine<EngineController>(leader, buf);
                DrawModuleTooltipLine<Decoupler>(leader, buf);
            }
            ConsoleStyle.PopFont();
            EndTooltipCard();
        }

        // one tooltip line per module of type T: active or inactive
        static void DrawModuleTooltipLine<T>(Part part, Span<char> buf) where T : Module<T>, IDisposable
        {
            ReadOnlySpan<T> modules = part.Modules.Get<T>();
            for (int i = 0; i < modules.Length; i++)
            {
                T module = modules[i];
                // Modules that don't implement IActivate are listed as inactive.
                bool active = (module as IActivate)?.IsActive ?? false;
                var builder = new Core.SpanBuilder(buf);
                builder.Append(typeof(T).Name.AsSpan());
                builder.Append((active ? ": active" : ": inactive").AsSpan());
                TextColored(TextLabel, builder);
            }
        }

        // nav pill: hover/click only when enabled
        bool DrawPill(in SeqLayout L, float2 center, float radius, in Core.SpanBuilder id, string glyph, bool enabled, uint idleBorder, uint hoverBorder, uint idleGlyph, uint hoverGlyph, out bool hovered, Span<char> buf)
        {
            float2 tl = center - new float2(radius, radius);
            SetCursorScreenPos(tl);
            bool clicked = InvisibleButton(id, new float2(radius * 2f, radius * 2f));
            // Hover is reported even when the pill is disabled or a popup blocks it, so the caller
            // can still show a tooltip.
            hovered = IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByPopup);
            bool engaged = hovered && enabled;
            L.Draw.AddCircleFilled(center, radius, ApplyAlpha(InsetU32));
            if (engaged) L.Draw.AddCircleFilled(center, radius, ApplyAlpha(ButtonHoverLightenU32));
            L.Draw.AddCircle(center, radius, ApplyAlpha(engaged ? hoverBorder : idleBorder), 0, WindowBorderThicknessPx);
            var glyphChars = new Core.SpanBuilder(buf);
            glyphChars.Append(glyph.AsSpan());
            float2 textSize = CalcTextSize(glyphChars, false, -1f);
            L.Draw.AddText(center - textSize * 0.5f, ApplyAlpha(engaged ? hoverGlyph : idleGlyph), glyphChars);
            // A click on a disabled pill is swallowed.
            return clicked && enabled;
        }

        // token colour with its alpha replaced
        static uint Tinted(uint token, float alpha) => ApplyAlpha((token & 0xFFFFFFu) | ((uint)(Math.Clamp(alpha, 0f, 1f) * 255f) << 24));
        static uint PendingTint(float alpha) => Tinted(PendingU32, alpha);
        static uint PositiveTint(float alpha) => Tinted(PositiveU32, alpha);

        // preview cell of the dragged part or group at the drop slot
        void DrawGhostCell(in SeqLayout L, ref float cursorY)
        {
            Part part = _draggedPart ?? (_draggedGroup != null && _draggedGroup.Count > 0 ? _draggedGroup[0] : null);
            if (part == null) return;

            // While this is set, DrawCursorDragVisual skips its cursor glyph, so the preview cell
            // replaces it.
            _dropPreviewVisible = true;
            // cursorY advances by the spacing plus one cell, so the rows below shift down to make
            // room.
            cursorY += L.CellSpacing;
            float cell = L.CellSize;
            var min = new float2(L.ColCenterX - cell * 0.5f, cursorY);
            var max = new float2(min.X + cell, min.Y + cell);

            // faded fill and pending-tinted border mark the preview as not yet placed
            L.Draw.AddRectFilled(min, max, Tinted(InsetU32, GHOST_CELL_FILL_ALPHA), ConsoleStyle.FrameRoundingPx);
            L.Draw.AddRect(min, max, PendingTint(GHOST_CELL_BORDER_ALPHA), ConsoleStyle.FrameRoundingPx, default, WindowBorderThicknessPx);
            // preview glyph sized like a placed cell's
            float iconPad = cell * 0.13f;
            var icon = GetPartIcon(part);
            if (icon?.ImguiTextureRef is ImTextureRef iconTextureRef)
            {
                // An alpha of 153 is DragPreviewAlpha × 255 (0.6 × 255).
                L.Draw.AddImage(iconTextureRef, min + new float2(iconPad, iconPad), max - new float2(iconPad, iconPad), float2.Zero, new float2(1f, 1f), new byte4(255, 255, 255, 153));
            }

            cursorY += cell;
        }

        // glyph beside the cursor while dragging: icon, else module code or part name, plus × N for groups
        void DrawCursorDragVisual(Span<char> buf)
        {
            if (_dropPreviewVisible) return;
            // the chip's own part when dragging a module: the library drag's part otherwise
            Part part = _draggedPart ?? _draggedModulePart ?? (_draggedGroup != null && _draggedGroup.Count > 0 ? _draggedGroup[0] : null);
            if (part == null) return;
            // The foreground draw list makes the glyph draw over every window.
            var viewport = GetForegroundDrawList(default);
            float2 mouse = GetMousePos();
            byte4 tint = Color.White.AsByte4;
            // An alpha of 153 is DragPreviewAlpha × 255, the same as the ghost cell's glyph.
            tint.A = (byte)153;
            float iconSize = GetFrameHeight() * 1.4f;
            var builder = new Core.SpanBuilder(buf);
            // a module drag uses the module's icon or code: a part drag the part's icon or name
            ISequenced moduleCode = _draggedModule;
            ImTextureRef? icon = moduleCode == null ? GetPartIcon(part)?.ImguiTextureRef : GetModuleIcon(moduleCode)?.ImguiTextureRef;
            if (icon is ImTextureRef iconTextureRef)
            {
                float2 iconMin = mouse - new float2(iconSize * 0.5f, iconSize * 0.5f);
                viewport.AddImage(iconTextureRef, iconMin, iconMin + new float2(iconSize, iconSize), float2.Zero, new float2(1f, 1f), tint);
            }
            else if (moduleCode != null)
            {
                builder.Append(GetModuleCode(moduleCode));
            }
            else
            {
                builder.Append(part.DisplayName.AsSpan());
            }
            // The × N suffix appears only for groups of more than one part, even when an icon is
            // drawn instead of text.
            if (_draggedGroup is { Count: > 1 })
            {
                builder.Append(" × ".AsSpan());
                builder.Append(_draggedGroup.Count);
            }
            viewport.AddText(
                new float2(mouse.X + iconSize * 0.5f + GetFontSize() * 0.25f, mouse.Y - GetTextLineHeight() * 0.5f),
                tint, builder);
        }

        static TextureReference GetPartIcon(Part part)
        {
            // Tags are checked in this order, so a part tagged both Radial and Engines gets the
            // radial icon.
            return
                part.Template.HasEditorTag(EditorTag.Radial) ? StagingIcons.DecoupleV
                : (part.Template.HasEditorTag(EditorTag.Interstage) || part.Template.HasEditorTag(EditorTag.Coupling) || part.Template.HasEditorTag(EditorTag.Cargo)) ? StagingIcons.DecoupleH
                : part.Template.HasEditorTag(EditorTag.Engines) ? StagingIcons.LiquidEngine
                : part.Template.HasEditorTag(EditorTag.Booster) ? StagingIcons.SolidEngine
                : null;
        }
    }
}
