/*
 * Collects per-step contact and solver values from the physics side and shows them in an ImGui
 * window. NoteContact sums the area, depth share and child count for each part within a step.
 * NoteVehicleImpulse keeps each body's latest step and its highest-impact step, together with the
 * approach speed at that step, and NoteArming records each body's arming state. Draw copies the
 * published row and check lists under _sync and pads them with zeroed rows for the controlled
 * vehicle's parts. It then shows each vehicle's measured-against-expected impulse, the dent
 * counters and a seven-column table of part pressure against rated tolerance.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>Debug readout of the contact load each part takes in a crash: the pressure now, the peak
/// reached and the part's rated tolerance, plus a per-vehicle check of measured against expected impulse.
/// Open: Debug → Part Contact Load.</summary>
public static partial class PartContactLoadDebug
{
    #region row

    /// <summary>
    /// One table line per part. The AtPeak fields are taken at the moment of the peak, not now.
    /// ChildrenAtPeak of 0 means no contact was recorded, and the table then shows "-" for area and
    /// depth share.
    /// </summary>
    public readonly record struct Row(string VehicleId, Part Part, double Pascals,
        double PeakPascals, double AreaAtPeak, double DepthShareAtPeak, int ChildrenAtPeak,
        bool InContact, double TolerancePascals, double StructuralDensity)
    {
        /// <summary>True when the recorded peak reached this part's rated tolerance.</summary>
        public bool WouldFail => TolerancePascals > 0.0 && PeakPascals >= TolerancePascals;
    }

    #endregion
    #region published

    /// <summary>
    /// Passed by ref to ImGui.Begin, so the window's close button clears it. Draw returns at once
    /// while it is false.
    /// </summary>
    public static bool ShowDebugWindow;

    /// <summary>
    /// Guards _published and _publishedChecks. Draw holds it only long enough to copy them.
    /// </summary>
    private static readonly object _sync = new();
    /// <summary>
    /// Draw reads this only under _sync.
    /// </summary>
    private static List<Row> _published = new();
    private static List<Row> _building = new();
    /// <summary>
    /// Marked volatile so that a write from the Reset Peaks button is seen by other threads without
    /// taking a lock.
    /// </summary>
    private static volatile bool _resetPeaksRequested;

    private static List<VehicleCheck> _publishedChecks = new();
    private static List<VehicleCheck> _buildingChecks = new();

    #endregion
    #region contact notes — Same-step totals keyed by part; one callback arrives per contacting child.

    /// <summary>
    /// Area and depth share are summed over children, not averaged. For example, children touching
    /// 0.02 and 0.03 m² give 0.05 m² and a count of 2.
    /// </summary>
    private readonly record struct ContactNote(double AreaSquareMetres, double DepthShare,
        int ContactingChildren);

    private readonly record struct PeakSample(double Pascals, double AreaSquareMetres,
        double DepthShare, int ContactingChildren);

    /// <summary>
    /// Keyed by Part reference, so each part object has its own entry.
    /// </summary>
    private static readonly Dictionary<Part, ContactNote> _notesThisFrame = new();
    private static readonly Dictionary<Part, PeakSample> _peaks = new();

    /// <summary>
    /// Keyed by body handle and read when a new worst step is stored.
    /// </summary>
    private static readonly Dictionary<int, double> _approachSpeeds = new();

    /// <summary>
    /// Holds 0 when no approach speed was recorded for the body at that time.
    /// </summary>
    private static readonly Dictionary<int, double> _speedAtWorstStep = new();

    /// <summary>The most recent and worst-ever per-step solver values per body.</summary>
    private static readonly Dictionary<int, StepImpulse> _stepImpulses = new();

    /// <summary>
    /// Compared on Impact only. The other fields come along with the winning step.
    /// </summary>
    private static readonly Dictionary<int, StepImpulse> _worstSteps = new();

    /// <summary>Arming state and speed per body.</summary>
    private static readonly Dictionary<int, (bool, double)> _arming = new();

    /// <summary>
    /// One summary line per vehicle in the window.
    /// </summary>
    public readonly record struct VehicleCheck(string VehicleId, double MassKg, double ApproachSpeed,
        double MeasuredImpulse, double PredictedImpulse, bool InContact,
        StepImpulse Step, StepImpulse WorstStep, bool Armed, double Speed);

    /// <summary>Solver values of one body for a single simulation step.</summary>
    public readonly record struct StepImpulse(double Reported, double Weight,
        double MomentumBound, double Impact, double SpeedChange)
    {
        /// <summary>
        /// For example, reported 500, weight 100 and bound 350 give 350 &lt; 400, so the bound is
        /// binding and the UI adds "(binding)".
        /// </summary>
        public bool BoundByMomentum => MomentumBound < Reported - Weight;
    }

    #endregion
    #region writes

    /// <summary>Called once per contacting child collider. Adds up, so a part touched by several
    /// children reports their total.</summary>
    public static void NoteContact(Part part, double areaSquareMetres, double depthShare)
    {
        // When the part has no entry, had stays all zeros, so the first child starts the totals
        // from zero.
        _notesThisFrame.TryGetValue(part, out ContactNote had);
        // Each call adds exactly one to the child count, whatever area it brings.
        _notesThisFrame[part] = new ContactNote(had.AreaSquareMetres + areaSquareMetres,
            had.DepthShare + depthShare, had.ContactingChildren + 1);
    }

    /// <summary>Stores this step's values and keeps the step with the largest impact.</summary>
    public static void NoteVehicleImpulse(int bodyHandle, double reported, double weight,
        double momentumBound, double impact, double speedChange)
    {
        StepImpulse step = new(reported, weight, momentumBound, impact, speedChange);
        // The latest step is overwritten on every call, with no comparison.
        _stepImpulses[bodyHandle] = step;

        // The first call adds a zeroed entry, so only a step with positive impact can become
        // worst. The ref stays valid because _worstSteps is not changed before the assignment
        // below.
        ref StepImpulse worst = ref CollectionsMarshal.GetValueRefOrAddDefault(_worstSteps, bodyHandle, out _);
        // Equal impacts keep the earlier step.
        if (impact <= worst.Impact)
        {
            return;
        }

        worst = step;
        // GetValueOrDefault yields 0 when no approach speed has been noted for this body.
        _speedAtWorstStep[bodyHandle] = _approachSpeeds.GetValueOrDefault(bodyHandle);
    }

    public static void NoteArming(int bodyHandle, bool armed, double speed)
    {
        // Replaces any earlier state, so only the latest call counts.
        _arming[bodyHandle] = (armed, speed);
    }

    public static void ResetPeaks()
    {
        // Clears nothing itself; it only raises the flag.
        _resetPeaksRequested = true;
    }

    /// <summary>Subtree inert mass per collider volume.</summary>
    private static double StructuralDensity(Part part)
    {
        // The 1e-6 m³ floor prevents division by zero. A zero-volume part of 2 kg reads as
        // 2,000,000 kg/m3.
        return part.ComputeSubtreeInertMass() / Math.Max(part.ColliderVolumeCubicMetres, 1e-6);
    }

    /// <summary>Parts already listed in this frame's rows.</summary>
    private static readonly HashSet<Part> _listed = new();

    /// <summary>Adds an empty row for every part of the controlled vehicle that has none, so the
    /// vehicle shows up even without contact data.</summary>
    private static void AddControlledVehicleRoster()
    {
        Vehicle? vehicle = Program.ControlledVehicle;
        if (vehicle is null || vehicle.IsDisposed)
        {
            return;
        }

        // The set is reused across frames, so it must start empty.
        _listed.Clear();
        foreach (Row row in _drawRows)
        {
            _listed.Add(row.Part);
        }

        string id = vehicle.Id;
        bool added = false;
        foreach (Part part in vehicle.Parts.Parts)
        {
            // Add returns false for a part that already has a row or appears twice in the list, so
            // no part gets a second row.
            if (part.IsAttachedInternal || !_listed.Add(part))
            {
                continue;
            }

            // Pressures are zero and InContact is false, but tolerance and density are real, so
            // the rating column is still filled.
            _drawRows.Add(new Row(id, part, 0.0, 0.0, 0.0, 0.0, 0,
                false, part.CrashTolerancePascals, StructuralDensity(part)));
            added = true;
        }

        // Without additions the published order is kept as it is.
        if (added)
        {
            // Sorts by descending peak, with ties broken by ordinal part id. All roster rows have
            // a peak of 0, so they sit at the bottom in id order.
            _drawRows.Sort(static (a, b) => b.PeakPascals == a.PeakPascals
                ? string.CompareOrdinal(a.Part.Id, b.Part.Id)
                : b.PeakPascals.CompareTo(a.PeakPascals));
        }
    }

    /// <summary>
    /// Counts roster rows too, so it gives the full part count only after
    /// AddControlledVehicleRoster has run.
    /// </summary>
    private static int CountRowsFor(string vehicleId)
    {
        int count = 0;
        foreach (Row row in _drawRows)
        {
            if (row.VehicleId == vehicleId)
            {
                ++count;
            }
        }
        return count;
    }

    private static bool HasCheckFor(string vehicleId)
    {
        foreach (VehicleCheck check in _drawChecks)
        {
            if (check.VehicleId == vehicleId)
            {
                return true;
            }
        }
        return false;
    }

    #endregion
    #region draw

    /// <summary>Alert colours.</summary>
    private static readonly float4 GOOD = new(0.40f, 0.90f, 0.40f, 1.0f);
    /// <summary>
    /// Used for an impulse ratio out of range, a peak at or above tolerance, and a step with impact
    /// while not moving.
    /// </summary>
    private static readonly float4 SUSPECT = new(1.00f, 0.45f, 0.45f, 1.0f);

    /// <summary>Copies of the published lists, taken under the lock for drawing.</summary>
    private static readonly List<Row> _drawRows = new();
    /// <summary>
    /// Reused each frame: cleared, then refilled from the published lists, so drawing runs without
    /// the lock.
    /// </summary>
    private static readonly List<VehicleCheck> _drawChecks = new();

    private static void DrawCheck(in VehicleCheck check)
    {
        // A vehicle that is not armed is shown in the good colour, with its current speed.
        if (!check.Armed)
        {
            float4 condition = GOOD;
            ImString notArmed = $"{check.VehicleId}: {check.MassKg:F0} kg, not armed - has never exceeded {2.0:F1} m/s (now {check.Speed:F2})";
            ImGui.TextColored(in condition, notArmed);
            return;
        }
        // A zero or negative value on either side would make the ratio meaningless, so no ratio is
        // drawn.
        if (check.PredictedImpulse <= 0.0 || check.MeasuredImpulse <= 0.0)
        {
            ImString noContact = $"{check.VehicleId}: {check.MassKg:F0} kg, nothing measured yet";
            ImGui.Text(noContact);
            return;
        }

        // For example, 1200 measured against 800 expected gives 1.50, which is good. 3000 against
        // 1000 gives 3.00, which is suspect. Both bounds are exclusive.
        double ratio = check.MeasuredImpulse / check.PredictedImpulse;

        ImString line = $"{check.VehicleId}: {check.MassKg:F0} kg, hit at {check.ApproachSpeed:F2} m/s {(check.InContact ? "(in contact)" : "")} ->";
        ImGui.Text(line);
        ImGui.SameLine();
        float4 color = ratio is > 0.5 and < 2.5 ? GOOD : SUSPECT;

        ImString verdict = $"{check.MeasuredImpulse:F0} N s measured vs {check.PredictedImpulse:F0} expected  ({ratio:F2}x)";
        ImGui.TextColored(color, verdict);

        // The worst step is shown too, because the current step may be the small one.
        StepImpulse step = check.Step;
        // Step lines appear only once the solver has reported something. The worst line also needs
        // a positive impact.
        if (step.Reported > 0.0)
        {
            // An approach speed above 1.0 m/s counts as moving, which makes an impact on this step
            // acceptable.
            DrawStep("    this step:"u8, in step, check.ApproachSpeed > 1.0);

            StepImpulse worst = check.WorstStep;
            if (worst.Impact > 0.0)
            {
                // Passed as moving, so the worst step is always drawn in the good colour.
                DrawStep("    worst step:"u8, in worst, true);
            }
        }
    }

    private static void DrawStep(ReadOnlySpan<byte> label, in StepImpulse step, bool moving)
    {
        ImGui.Text(label);
        ImGui.SameLine();
        // Only an impact on a step that is not moving is flagged.
        bool ok = step.Impact <= 0.0 || moving;
        float4 color = ok ? GOOD : SUSPECT;
        ImString info = $"solver {step.Reported:F0} N s · weight {step.Weight:F0} · momentum {step.MomentumBound:F0}{(step.BoundByMomentum ? " (binding)" : "")} · impact {step.Impact:F0} · dv {step.SpeedChange:F3} m/s";
        ImGui.TextColored(color, info);
    }

    public static void Draw()
    {
        if (!ShowDebugWindow)
        {
            return;
        }
        lock (_sync)
        {
            _drawRows.Clear();
            _drawRows.AddRange(_published);
            _drawChecks.Clear();
            _drawChecks.AddRange(_publishedChecks);
        }
        // Runs after the copy, so roster rows are added to this frame's draw list only.
        AddControlledVehicleRoster();

        // The size is applied only when the window appears, so the user can resize it freely
        // afterwards.
        float2 size = ConsoleStyle.ConstrainNextWindowToScreen(new float2(780.0f, 460.0f), true);
        ImGui.SetNextWindowSize(ref size, ImGuiCond.Appearing);
        ImString windowName = "Part Contact Load"u8;
        // Begin returns false when the window is collapsed, but End must still be called.
        if (!ImGui.Begin(in windowName, ref ShowDebugWindow, ImGuiWindowFlags.None))
        {
            ImGui.End();
            return;
        }

        ImString resetPeaks = "Reset Peaks"u8;
        if (ImGui.Button(in resetPeaks))
        {
            ResetPeaks();
        }
        ImGui.SameLine();
        ImString header = $"peak kPa x {10.0:F0} ms x area = impulse that part took";
        ImGui.Text(header);

        foreach (VehicleCheck check in _drawChecks)
        {
            DrawCheck(in check);
        }

        Vehicle? controlled = Program.ControlledVehicle;
        // Shown only when the controlled vehicle has no check line yet.
        if (controlled is not null && !controlled.IsDisposed && !HasCheckFor(controlled.Id))
        {
            ImString waiting = $"{controlled.Id}: {CountRowsFor(controlled.Id)} parts, no contact data yet - ratings only";
            ImGui.Text(in waiting);
        }

        ImString impressionLine = $"dents: {FxDeformation.Shared.TotalReported} hits reported, {FxDeformation.Shared.TotalAdded} added, {FxDeformation.Shared.TotalMerged} merged, {FxDeformation.Shared.TotalDropped} dropped (budget spent)";
        ImGui.Text(in impressionLine);

        bool impressions = FxDeformation.Shared.Enabled;
        ImString checkImpressions = "impact dents enabled"u8;
        // Checkbox returns true only on the frame the box is toggled, and the new value is then
        // written back.
        if (ImGui.Checkbox(in checkImpressions, ref impressions))
        {
            FxDeformation.Shared.Enabled = impressions;
        }

        ImGui.Separator();

        ImString tableName = "partcontactload"u8;
        // Must match the seven TableSetupColumn calls below.
        int columns = 7;
        ImGuiTableFlags tableFlags = ImGuiTableFlags.Borders | ImGuiTableFlags.ScrollY
                                    | ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingStretchProp;
        if (ImGui.BeginTable(in tableName, columns, tableFlags))
        {
            // Freezes the header row so it stays visible while the table scrolls.
            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableSetupColumn("Vehicle"u8, ImGuiTableColumnFlags.None, 0.70f, (ImGuiID)0);
            ImGui.TableSetupColumn("Part"u8, ImGuiTableColumnFlags.None, 1.00f, (ImGuiID)1);
            ImGui.TableSetupColumn("Peak kPa"u8, ImGuiTableColumnFlags.None, 0.50f, (ImGuiID)2);
            ImGui.TableSetupColumn("Rated kPa"u8, ImGuiTableColumnFlags.None, 0.75f, (ImGuiID)3);
            ImGui.TableSetupColumn("Now kPa"u8, ImGuiTableColumnFlags.None, 0.50f, (ImGuiID)4);
            ImGui.TableSetupColumn("Area m2 @peak"u8, ImGuiTableColumnFlags.None, 0.60f, (ImGuiID)5);
            ImGui.TableSetupColumn("Depth share @peak"u8, ImGuiTableColumnFlags.None, 0.70f, (ImGuiID)6);
            ImGui.TableHeadersRow();

            foreach (Row row in _drawRows)
            {
                ImGui.TableNextRow();

                ImGui.TableNextColumn();
                ImGui.Text(row.VehicleId);

                ImGui.TableNextColumn();
                // An asterisk marks a part in contact now.
                ImGui.Text(row.InContact ? $"{row.Part.Id} *" : row.Part.Id);

                ImGui.TableNextColumn();
                if (row.WouldFail)
                {
                    float4 suspect = SUSPECT;
                    ImString peakStat = $"{row.PeakPascals / 1000.0:F1}";
                    ImGui.TextColored(in suspect, in peakStat);
                }
                else
                {
                    ImString peakStat = $"{row.PeakPascals / 1000.0:F1}";
                    ImGui.Text(in peakStat);
                }

                ImGui.TableNextColumn();
                // Rated pressure in whole kPa, followed by the part's structural density.
                ImString limitStat = $"{row.TolerancePascals / 1000.0:F0}  ({row.StructuralDensity:F0} kg/m3)";
                ImGui.Text(in limitStat);

                ImGui.TableNextColumn();
                ImString pressureStat = $"{row.Pascals / 1000.0:F1}";
                ImGui.Text(in pressureStat);

                ImGui.TableNextColumn();
                ImString areaStat = row.ChildrenAtPeak > 0 ? $"{row.AreaAtPeak:F3}" : "-";
                ImGui.Text(areaStat);

                ImGui.TableNextColumn();
                // P0 shows the fraction as a whole percentage, so 0.35 appears as 35 percent,
                // followed by the child count.
                ImString weightStat = row.ChildrenAtPeak > 0
                    ? $"{row.DepthShareAtPeak:P0} ({row.ChildrenAtPeak})"
                    : "-";
                ImGui.Text(weightStat);
            }

            // Called only when BeginTable returned true.
            ImGui.EndTable();
        }

        // Always paired with the Begin above, whether the window is shown or collapsed.
        ImGui.End();
    }

    #endregion
}
