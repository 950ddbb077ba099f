using System.Buffers;
using System.Xml.Serialization;
using Ellatix.Collections;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.ShaderC;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance.Buffers;
using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// Parachute module. A part may carry several canopy modules of one pack; settings
/// apply to all canopies on the part. This module handles arming, deploy, cut and the canopy.
/// Its inert mass is zero when the canopy is unfitted or lost.
/// </summary>
public partial class Parachute : Module<Parachute>, IEnable, IDisposable, IInertMass
{
    public ChuteState State = ChuteState.Stowed;

    public float Fill = 0f;

    public float ReefElapsedS = 0f;

    /// <summary>
    /// Sticky deploy latch. Set once this chute has been released from its bag.
    /// </summary>
    public bool DeployLatched = false;

    public ChuteTuning Tuning = ChuteTuning.Default;

    public float3 AttachLocationPartAsmb;
    public float3 CanopyDirBody;
    public float QLocalScale = 1f;

    /// <summary>
    /// Index of this canopy within its chute pack. 0 is the primary: it carries the
    /// shared module state, fit toggle and UI. The rest clone the authored geometry.
    /// </summary>
    public int CanopyIndex;

    /// <summary>
    /// How many canopies this pack fits at most. The cap of its fit toggle.
    /// </summary>
    public int MaxCanopyCount = 1;

    /// <summary>
    /// How many of the max-count canopies are fitted by default. The rest start
    /// unfitted and can be added in game.
    /// </summary>
    public int AuthoredCanopyCount = 1;

    /// <summary>
    /// Whether this canopy is physical. Unfitted canopies contribute no mass or drag.
    /// </summary>
    public bool Fitted = true;

    /// <summary>
    /// Ring radius, m, that the fitted canopies of this group are spread around the attach center.
    /// </summary>
    public float CanopyRadiusM;

    /// <summary>
    /// Zero offset canopy attach point. The ring puts it out at AttachCenterPartAsmb plus
    /// CanopyRingOffset. AttachLocationPartAsmb is rewritten on all group canopies
    /// through RefreshCanopyLayout when the count changes.
    /// </summary>
    public float3 AttachCenterPartAsmb;

    /// <summary>
    /// Id of the authored pack entry this module was built from.
    /// </summary>
    public string GroupTemplateId;

    /// <summary>
    /// True for a drogue canopy.
    /// </summary>
    public bool IsDrogue;

    /// <summary>
    /// True when deploying this canopy cuts away the vehicle's drogues.
    /// </summary>
    public bool CutsDrogues;

    /// <summary>
    /// Material of the canopy; set on every canopy of the part at once.
    /// </summary>
    public PbrMaterialReference CanopyMaterial;

    /// <summary>
    /// Disreef progress, 0..1.
    /// </summary>
    public float DisreefProgress => float.Clamp(_disreefElapsedS / DISREEF_DURATION_S, 0f, 1f);

    /// <summary>
    /// 0=bag contained, 1=full for lines and canopy.
    /// </summary>
    public float DeployExtension => State switch
    {
        >= ChuteState.Reefed => 1f,
        ChuteState.LineStretch => float.Clamp(_lineStretchElapsedS / LINE_STRETCH_DURATION_S, 0f, 1f),
        _ => 0f,
    };

    /// <summary>Attach point in the vehicle body frame, cached per frame.</summary>
    public float3 GetAttachBody(Vehicle vehicle)
    {
        // Cached once per frame. The MaxValue start value makes the first call compute.
        if (_attachBodyFrame == Program.FrameNumber)
        {
            return _attachBodyCache;
        }

        float4x4 matrixAsmb2Vehicle;
        double4x4 matrixAsmb2VehicleD = Parent.MatrixAsmb2VehicleAsmb;
        // The double assembly matrix is packed to float so the transform runs in float, matching
        // the stored attach point.
        matrixAsmb2Vehicle = float4x4.Pack(ref matrixAsmb2VehicleD);

        // The attach point is moved into vehicle assembly space, then into the body frame.
        _attachBodyCache = vehicle.PosAsmbToBody(Float3Ex.Transform(AttachLocationPartAsmb, matrixAsmb2Vehicle));
        _attachBodyFrame = Program.FrameNumber;
        return _attachBodyCache;
    }

    public override bool DrawsUi => true;

    /// <summary>
    /// True while the canopy is out of the bag and still on its lines.
    /// </summary>
    public bool HasCanopy => State is ChuteState.LineStretch or ChuteState.Reefed or ChuteState.Disreefing or ChuteState.Full;

    /// <summary>
    /// True while the canopy is still on its riser, the state before any cut or rip.
    /// Derived from State.
    /// </summary>
    public bool CanopyAttached => State is not (ChuteState.Ripped or ChuteState.Cut or ChuteState.SeveredLines);

    /// <summary>
    /// Riser length in m, authored value clamped so an edited save can not run away.
    /// </summary>
    public float RiserLength => float.Clamp(Tuning.RiserLengthM, 1f, 100f);

    public float LineLength => ChuteClothTopology.TotalLineLength(Tuning.DiameterM, RiserLength);

    public float CanopyRadius
    {
        get
        {
            float reefFactor = ChuteClothSystem.ComputeReefFactor(State, Tuning.ReefRatio, DisreefProgress);
            // While reefed (factor below 1) the radius follows the reef factor alone. Once fully
            // open, Fill scales it with a floor of 0.15. For example, 10 m diameter with Fill 0.05
            // gives 0.5*10*1*0.15 = 0.75 m.
            return 0.5f * Tuning.DiameterM * reefFactor * (reefFactor < 1f ? 1f : float.Max(0.15f, Fill));
        }
    }

    /// <summary>
    /// This is zero once the canopy is cut, ripped or has severed lines, so a lost canopy drops out
    /// of the part's mass.
    /// </summary>
    public float CanopyMassKg => CanopyAttached ? ParachutePhysics.CanopyMassKg(Tuning.DiameterM) : 0f;

    /// <summary>
    /// Canopy mass; zero when unfitted or lost.
    /// </summary>
    public OffsetMassProperties ComputeInertMassPropertiesAsmb(in ScaleFactors scale) => new()
    {
        Offset = float3.Zero,
        Props = MassProperties.Zero with { Mass = Fitted ? CanopyMassKg : 0f },
    };

    /// <summary>
    /// A part can carry more than one canopy. The first module on the part is the primary.
    /// It holds the shared sim state and the UI.
    /// </summary>
    public bool IsPrimaryOnPart => Parent.Modules.Get<Parachute>() is [{ } first, ..] ? ReferenceEquals(first, this) : true;

    public bool PartCanTuneDiameter
    {
        get
        {
            Span<Parachute> cs = Parent.Modules.Get<Parachute>();
            for (int i = 0; i < cs.Length; i++)
            {
                ChuteState s = cs[i].State;
                // Relies on enum order. Any canopy on the part past Armed locks tuning for all of
                // them.
                if (s > ChuteState.Armed)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Apply the diameter to every canopy on the part, clamped to each one's authored bounds.
    /// </summary>
    public void SetDiameter(float diameterM)
    {
        bool changed = false;
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            Parachute c = cs[i];
            // Each canopy clamps to its own authored bounds, so canopies on one part can end up
            // with different diameters.
            float d = c.Tuning.ClampDiameter(diameterM);
            // Only a real change after clamping triggers the mass refresh.
            changed |= d != c.Tuning.DiameterM;
            c.Tuning.DiameterM = d;
        }

        if (changed)
        {
            RefreshInertMass();
        }
    }

    /// <summary>
    /// Fit or remove canopies of this group, only while none on the part has deployed.
    /// </summary>
    public void SetCanopyCount(int count)
    {
        Span<Parachute> all = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < all.Length; i++)
        {
            ChuteState state = all[i].State;
            // This is the same gate as PartCanTuneDiameter. The count is silently left unchanged
            // once any canopy on the part is out of stow.
            if (state > ChuteState.Armed)
            {
                return;
            }
        }

        int max = 0;
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            if (cs[i].GroupTemplateId == GroupTemplateId)
            {
                // Counts every module of this group, fitted or not. This module is one of them, so
                // max is at least 1.
                max++;
            }
        }

        // At least one canopy of the group always stays fitted.
        count = int.Clamp(count, 1, max);
        bool changed = false;
        int placed = 0;
        cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            Parachute c = cs[i];
            if (c.GroupTemplateId != GroupTemplateId)
            {
                continue;
            }

            // The first count modules in part order are fitted and the rest unfitted. For example,
            // count 2 of 4 fits the first two.
            bool fit = placed++ < count;
            changed |= fit != c.Fitted;
            c.Fitted = fit;
        }

        if (changed)
        {
            // The layout is rebuilt before the mass, so the ring positions match the new count.
            RefreshCanopyLayout();
            RefreshInertMass();
        }
    }

    public void SetDeployAltitude(float altitudeM)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i].Tuning.DeployAltitudeM = altitudeM;
        }
    }

    public void SetReefRatio(float reefRatio)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i].Tuning.ReefRatio = reefRatio;
        }
    }

    public void SetReefDuration(float durationS)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i].Tuning.ReefDurationS = durationS;
        }
    }

    public void SetRiserLength(float riserLengthM)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i].Tuning.RiserLengthM = riserLengthM;
        }
    }

    public void SetGLimit(float gLimit)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i].Tuning.GLimit = gLimit;
        }
    }

    /// <summary>
    /// Set the canopy material on every canopy of the part. Canopies whose material
    /// changes drop their renderable so it is rebuilt.
    /// </summary>
    public void SetCanopyMaterial(PbrMaterialReference material)
    {
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            Parachute c = cs[i];
            if (SameMaterial(c.CanopyMaterial, material))
            {
                continue;
            }

            c.CanopyMaterial = material;
            c._canopyRenderable?.Dispose();
            c._canopyRenderable = null;
        }
    }

    private static bool SameMaterial(PbrMaterialReference a, PbrMaterialReference b)
    {
        if (a == null || b == null)
        {
            // Two nulls are equal; one null against a material is different.
            return a == null && b == null;
        }

        return a.Id == b.Id;
    }

    private void RefreshInertMass()
    {
        // The assembly tree's static mass is refreshed only when RecomputeInertMass returns true.
        if (!Parent.RecomputeInertMass())
        {
            return;
        }

        Parent.FullPart.Tree.RefreshStaticMass();
    }

    private const float LINE_STRETCH_DURATION_S = 0.7f;

    private float _lineStretchElapsedS = 0f;

    private float _disreefElapsedS = 0f;

    private const float DISREEF_DURATION_S = 5f;

    /// <summary>
    /// Smallest reef factor the reef animation shows, at the start of its clip.
    /// </summary>
    internal const float REEF_ANIM_MIN_RATIO = 0.05f;

    /// <summary>
    /// Optional keyframe animation driving the part's bay doors.
    /// Wired in OnFullPartCreated; null until then or on parts without one.
    /// </summary>
    private KeyframeAnimationModule _bayDoorAnim;

    public bool IsEnabled { get; private set; } = true;

    /// <param name="templateId">The pack entry id. It doubles as canopy 0's identity.</param>
    public Parachute(string templateId) : base(templateId) => GroupTemplateId = templateId;

    /// <param name="groupId">Pack entry id, canopy 0 is exactly this id.</param>
    public static string CanopyTemplateId(string groupId, int index) => index == 0 ? groupId : groupId + "#" + (index + 1);

    /// <summary>
    /// Offset of canopy index in a group of count, laid out on a ring around the
    /// attach center in the part's YZ plane.
    /// </summary>
    /// <param name="index">0..count-1</param>
    /// <param name="count">fitted canopies in the group</param>
    /// <param name="radiusM">center to line attaches</param>
    public static float3 CanopyRingOffset(int index, int count, float radiusM)
    {
        // A single canopy or a zero radius sits at the attach center.
        if (count <= 1 || radiusM <= 0f)
        {
            return float3.Zero;
        }

        // Slots are evenly spaced. For example, count 4 and index 1 give an angle of pi/2, an
        // offset of (0, 0, r).
        double angle = (2.0 * Math.PI * index) / count;
        return new float3(0f, radiusM * (float)Math.Cos(angle), radiusM * (float)Math.Sin(angle));
    }

    public int FittedCountInGroup
    {
        get
        {
            int count = 0;
            Span<Parachute> cs = Parent.Modules.Get<Parachute>();
            for (int i = 0; i < cs.Length; i++)
            {
                Parachute c = cs[i];
                if (c.GroupTemplateId == GroupTemplateId && c.Fitted)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Recompute the ring layout for all canopies of this group.
    /// Runs on creation, load and count changes. Not every frame.
    /// </summary>
    public void RefreshCanopyLayout()
    {
        int count = FittedCountInGroup;
        int slot = 0;
        Span<Parachute> cs = Parent.Modules.Get<Parachute>();
        for (int i = 0; i < cs.Length; i++)
        {
            Parachute c = cs[i];
            if (c.GroupTemplateId != GroupTemplateId)
            {
                continue;
            }

            // Unfitted canopies take no slot, so the fitted ones stay evenly spaced. Unfitted ones
            // sit at the center.
            float3 ring = c.Fitted ? CanopyRingOffset(slot++, count, c.CanopyRadiusM) : float3.Zero;
            c.AttachLocationPartAsmb = c.AttachCenterPartAsmb + ring;
        }
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        bool wired = false;
        bool anyInSequence = false;
        bool anyDrogue = false;
        foreach (var cmp in template.Components)
        {
            if (cmp is not TemplateData data)
            {
                continue;
            }

            // A module is made for every canopy the pack can hold. Those past the authored count
            // start unfitted.
            int max = int.Max(1, data.MaxCanopyCount);
            // The authored count is forced into 1..max.
            int fit = int.Clamp(data.CanopyCount, 1, max);
            data.ResolveMaterials();
            for (int index = 0; index < max; index++)
            {
                // Each module gets its own copy of the group's authored tuning.
                new Parachute(CanopyTemplateId(data.Id, index))
                {
                    Parent = part,
                    Tuning = TuningFromTemplate(data),
                    GroupTemplateId = data.Id,
                    CanopyIndex = index,
                    MaxCanopyCount = max,
                    AuthoredCanopyCount = fit,
                    CanopyRadiusM = data.CanopyRadiusM,
                    AttachCenterPartAsmb = (float3)data.Attach,
                    IsDrogue = data.Drogue,
                    CutsDrogues = data.CutsDrogues,
                    CanopyMaterial = data.DefaultMaterial,
                    Fitted = index < fit,
                }.AddNewTo(part);
            }

            // Only set when at least one pack entry was found.
            wired = true;
            anyInSequence |= data.CutInSequence;
            anyDrogue |= data.Drogue;
        }

        // No parachute on this part.
        if (!wired)
        {
            return;
        }

        // Lay out every group's ring once all its canopies exist.
        {
            // Runs after every module is added, so FittedCountInGroup sees the whole group. Only
            // index 0 lays out each group, once.
            Span<Parachute> cs = part.Modules.Get<Parachute>();
            for (int i = 0; i < cs.Length; i++)
            {
                Parachute c = cs[i];
                if (c.CanopyIndex == 0)
                {
                    c.RefreshCanopyLayout();
                }
            }
        }

        // Staging modules for deploy and cut.
        new ParachuteDeploy("ParachuteDeploy", anyDrogue) { Parent = part }.AddNewTo(part);
        // The deploy and cut staging modules are one pair per part, not one per canopy.
        new ParachuteCut("ParachuteCut", anyInSequence) { Parent = part }.AddNewTo(part);
    }

    /// <summary>
    /// Build a tuning value from the authored template. Fresh value per module.
    /// </summary>
    public static ChuteTuning TuningFromTemplate(TemplateData template)
    {
        var t = ChuteTuning.Default;
        // Swapped min and max bounds in a template are tolerated.
        t.MinDiameterM = float.Min(template.MinDiameterM, template.MaxDiameterM);
        t.MaxDiameterM = float.Max(template.MinDiameterM, template.MaxDiameterM);
        // The bounds are set first so this clamp uses the template's range.
        t.DiameterM = t.ClampDiameter(template.DiameterM);
        t.ReefRatio = template.ReefRatio;
        t.ReefDurationS = template.ReefDurationS;
        t.BurstPressurePa = template.BurstPressurePa;
        t.LineRatingN = template.LineRatingN;
        t.RiserLengthM = template.RiserLengthM;
        t.DeployAltitudeM = template.DeployAltitudeM;
        return t;
    }

    /// <summary>
    /// Authored tuning for this module's group.
    /// </summary>
    public ChuteTuning GetAuthoredTuning()
    {
        foreach (var cmp in Parent.Template.Components)
        {
            if (cmp is TemplateData data && data.Id == GroupTemplateId)
            {
                return TuningFromTemplate(data);
            }
        }

        // Falls back to defaults when no template entry has this group's id.
        return ChuteTuning.Default;
    }

    /// <summary>
    /// Materials used for this group.
    /// </summary>
    public List<PbrMaterialReference> GetAuthoredMaterials()
    {
        foreach (var cmp in Parent.Template.Components)
        {
            if (cmp is TemplateData data && data.Id == GroupTemplateId)
            {
                data.ResolveMaterials();
                // The materials are resolved before being returned, because callers compare their
                // ids.
                return data.Materials;
            }
        }

        return null;
    }

    public PbrMaterialReference GetAuthoredMaterial()
    {
        List<PbrMaterialReference> materials = GetAuthoredMaterials();
        return materials == null || materials.Count <= 0 ? null : materials[0];
    }

    private PbrMaterialReference FindAuthoredMaterial(string id)
    {
        List<PbrMaterialReference> materials = GetAuthoredMaterials();
        if (materials == null || materials.Count <= 0)
        {
            return null;
        }

        foreach (var material in materials)
        {
            if (material.Id == id)
            {
                return material;
            }
        }

        // An unknown saved material id falls back to the first authored material.
        return materials[0];
    }

    public void SetIsEnabled(bool enabled)
    {
        if (IsEnabled == enabled)
        {
            return;
        }

        IsEnabled = enabled;

        // Both the part and its full part reset their module properties, then the staging caches,
        // so the enable change reaches the sequence list.
        Parent.ResetModuleProperties();
        Part fullPart = Parent.FullPart;
        if (!ReferenceEquals(fullPart, Parent))
        {
            fullPart.ResetModuleProperties();
        }

        fullPart.Tree.SequenceList.ResetCaches();
    }

    /// <summary>
    /// Release the chute from the bay. Only a fitted canopy that is stowed or armed
    /// deploys. A canopy that cuts drogues cuts them away as it deploys.
    /// </summary>
    public void Deploy()
    {
        // Unfitted canopies never deploy, and a canopy already out is not reset.
        if (!Fitted || State is not (ChuteState.Stowed or ChuteState.Armed))
        {
            return;
        }

        State = ChuteState.LineStretch;
        // The latch is never cleared here. Only ApplySaveData rewrites it.
        DeployLatched = true;
        Fill = 0f;
        ReefElapsedS = 0f;
        _lineStretchElapsedS = 0f;

        SetBayDoorsOpen(true);

        // Cloth is requested only on deploy. ApplySaveData requests it again for a canopy loaded
        // while out.
        ChuteClothSystem.RequestAcquire(this);

        // A main deploying takes the drogues down with it.
        if (CutsDrogues)
        {
            // Runs after this canopy is already in LineStretch, and it skips itself.
            CutDroguesOnFullPart();
        }
    }

    /// <summary>
    /// Disarm and cut away every other drogue in the full part's subtree.
    /// </summary>
    private void CutDroguesOnFullPart()
    {
        Span<Parachute> mods = Parent.FullPart.SubtreeModules.Get<Parachute>();
        for (int i = 0; i < mods.Length; i++)
        {
            Parachute c = mods[i];
            // This canopy is skipped even when it is itself a drogue.
            if (!c.IsDrogue || ReferenceEquals(c, this))
            {
                continue;
            }

            // Disarm first so an armed drogue that never fired returns to stow.
            c.Disarm();
            // CutAway only acts on a canopy that is out, so a stowed drogue stays stowed.
            c.CutAway();
        }
    }

    /// <summary>
    /// Only a fitted, enabled canopy still stowed in the bay can be armed.
    /// </summary>
    public void Arm()
    {
        if (!Fitted || !IsEnabled || State != ChuteState.Stowed)
        {
            return;
        }

        State = ChuteState.Armed;
        SetBayDoorsOpen(true);
    }

    /// <summary>Returns an armed canopy to stowed, closing the doors once all are stowed.</summary>
    public void Disarm()
    {
        if (State != ChuteState.Armed)
        {
            return;
        }

        State = ChuteState.Stowed;
        if (AllStowedOnFullPart())
        {
            // The doors close only when every fitted canopy in the full part's subtree is stowed.
            SetBayDoorsOpen(false);
        }
    }

    public override void OnFullPartCreated()
    {
        Span<KeyframeAnimationModule> anims = Parent.FullPart.SubtreeModules.Get<KeyframeAnimationModule>();
        if (anims.Length > 0)
        {
            // The first keyframe animation in the subtree is taken as the bay doors.
            _bayDoorAnim = anims[0];
        }
    }

    private void SetBayDoorsOpen(bool open)
    {
        if (_bayDoorAnim == null)
        {
            return;
        }

        // Open plays to the end of the clip; closed returns to time 0.
        _bayDoorAnim.TimeGoal = open ? _bayDoorAnim.Shared.Duration : 0f;
    }

    /// <summary>
    /// True when no fitted canopy in the full part's subtree is out of stow.
    /// </summary>
    private bool AllStowedOnFullPart()
    {
        Span<Parachute> chutes = Parent.FullPart.SubtreeModules.Get<Parachute>();
        for (int i = 0; i < chutes.Length; i++)
        {
            Parachute c = chutes[i];
            if (c.Fitted && c.State != ChuteState.Stowed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Cut this canopy away if it is out.
    /// </summary>
    public void CutAway()
    {
        if (HasCanopy)
        {
            // The mass is refreshed because CanopyMassKg is zero once the state is Cut.
            State = ChuteState.Cut;
            RefreshInertMass();
        }
    }

    private static bool AnyArmable(ReadOnlySpan<Parachute> chutes)
    {
        foreach (var c in chutes)
        {
            if (c.Fitted && c.IsEnabled && c.State == ChuteState.Stowed)
            {
                return true;
            }
        }

        return false;
    }

    private static bool AnyDeployable(ReadOnlySpan<Parachute> chutes)
    {
        foreach (var c in chutes)
        {
            // The "or" belongs to the pattern, so this reads as State being Stowed or Armed.
            if (c.Fitted && c.IsEnabled && c.State is ChuteState.Stowed or ChuteState.Armed)
            {
                return true;
            }
        }

        return false;
    }

    private static bool AnyWithCanopy(ReadOnlySpan<Parachute> chutes)
    {
        foreach (var c in chutes)
        {
            if (c.Fitted && c.HasCanopy)
            {
                return true;
            }
        }

        return false;
    }

    private static bool AnyInState(ReadOnlySpan<Parachute> chutes, ChuteState state)
    {
        foreach (var c in chutes)
        {
            if (c.Fitted && c.State == state)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Status line: one canopy shows its own state; a cluster shows the shared
    /// label with a count, or a comma list when the canopies disagree.
    /// </summary>
    private static void AppendClusterState(ReadOnlySpan<Parachute> chutes, ref Core.SpanBuilder sb)
    {
        int fitted = 0;
        Parachute first = null;
        bool uniform = true;
        foreach (var c in chutes)
        {
            if (!c.Fitted)
            {
                continue;
            }
            fitted++;
            if (first == null)
            {
                first = c;
            }
            else if (c.State != first.State)
            {
                uniform = false;
            }
        }

        // With no fitted canopies, nothing is appended.
        if (first == null)
        {
            return;
        }
        if (uniform)
        {
            sb.Append(StateLabel(first.State));
            // A uniform cluster reads like "Full x3". A single canopy shows only the label.
            if (fitted > 1)
            {
                sb.Append(" x".AsSpan());
                sb.Append(fitted);
            }
            return;
        }
        int placed = 0;
        foreach (var c in chutes)
        {
            if (!c.Fitted)
            {
                continue;
            }
            if (placed > 0)
            {
                sb.Append(", ".AsSpan());
            }
            sb.Append(StateLabel(c.State));
            placed++;
        }
    }

    public static ReadOnlySpan<char> StateLabel(ChuteState state) => state switch
    {
        ChuteState.Stowed => "Stowed",
        ChuteState.Armed => "Armed",
        ChuteState.LineStretch => "LineStretch",
        ChuteState.Reefed => "Reefed",
        ChuteState.Disreefing => "Disreefing",
        ChuteState.Full => "Full",
        ChuteState.Cut => "Cut",
        ChuteState.Ripped => "Ripped",
        ChuteState.SeveredLines => "SeveredLines",
        _ => "Unknown",
    };

    /// <summary>
    /// A button that is greyed out when not controllable, with a tooltip saying why
    /// when hovered. Returns true only when clicked while active.
    /// </summary>
    private static bool DrawGatedButton(ReadOnlySpan<byte> label, bool controllable)
    {
        if (!controllable)
        {
            // BeginDisabled and EndDisabled are paired only on the disabled path. The hover check
            // needs AllowWhenDisabled to show the tooltip.
            ImGui.BeginDisabled(true);
        }
        bool pressed = ImGui.Button((ImString)label);
        if (!controllable)
        {
            ImGui.EndDisabled();
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            {
                ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoControl, ImColor8.Red);
            }
        }
        return pressed;
    }

    /// <summary>
    /// One physics step of a vehicle's fitted chutes in the air it moves through: an armed chute
    /// deploys once <see cref="ParachutePhysics.ShouldAutoDeploy"/> passes at its altitude above the
    /// ground or sea, each chute's canopy streams opposite the airflow, and its state steps (line
    /// stretch, reefed, disreefing, full). Returns the drag area of the canopies out, which the
    /// vehicle's aerodynamic drag adds to its own.
    /// </summary>
    public static float UpdateModules(in ModuleUpdateContext context)
    {
        Span<Parachute> chutes = context.Modules.Get<Parachute>();
        if (chutes.IsEmpty)
        {
            return 0f;
        }

        ReadOnlyPhysicsStates states = context.States;
        PhysicsStates.GetStatesCcf(in states.Origin, in states.Kinematic, out double3 positionCcf, out double3 velocityCcf, out doubleQuat body2Ccf);
        ref readonly PhysicsEnvironment environment = ref states.Environment;
        float airspeed = (float)velocityCcf.Length();
        float altitudeM = (float)(positionCcf.Length() - Math.Max(environment.TerrainRadius, environment.OceanRadius));
        float vehicleMass = states.Props.TotalMass;
        float3 canopyDirBody = -float3.Pack(Double3Ex.NormalizeOrZero(velocityCcf.Transform(body2Ccf.Inverse())));
        float dt = (float)context.DeltaTime;

        float cda = 0f;
        foreach (Parachute chute in chutes)
        {
            if (!chute.Fitted)
            {
                continue;
            }

            float qLocal = ParachutePhysics.LocalDynamicPressure(environment.AtmosphericDensity, airspeed, chute.QLocalScale);
            if (ParachutePhysics.ShouldAutoDeploy(in chute.Tuning, chute.State, qLocal, vehicleMass, altitudeM))
            {
                chute.Deploy();
            }

            // A vehicle at rest in the air leaves its canopies where they were.
            if (canopyDirBody != float3.Zero)
            {
                chute.CanopyDirBody = canopyDirBody;
            }

            chute.StepState(dt, qLocal, airspeed, vehicleMass, out float chuteCda, out _);
            cda += chuteCda;
        }

        return cda;
    }

    private void StepState(float dt, float qLocal, float airspeed, float vehicleMass,
        out float cda, out float peakTension)
    {
        cda = 0f;
        peakTension = 0f;

        switch (State)
        {
            // Lines pay out; after the line stretch time the chute is Reefed.
            case ChuteState.LineStretch:
                // With a stretch time of 0.7 s, DeployExtension ramps linearly from 0 to 1 over
                // that span.
                _lineStretchElapsedS += dt;
                if (_lineStretchElapsedS >= LINE_STRETCH_DURATION_S)
                {
                    State = ChuteState.Reefed;
                }
                break;

            // Held reefed for the reef duration, then disreefs once the g gate passes.
            case ChuteState.Reefed:
                ReefElapsedS += dt;

                // Both the reef time and the g gate must pass. While the gate fails, the canopy
                // stays reefed indefinitely.
                if (ReefElapsedS >= Tuning.ReefDurationS &&
                    ParachutePhysics.GGatePasses(in Tuning, qLocal, vehicleMass))
                {
                    State = ChuteState.Disreefing;
                    // The disreef timer restarts here, so DisreefProgress starts again at 0.
                    _disreefElapsedS = 0f;
                }
                break;

            // Disreefing until the disreef time has passed and the canopy is nearly filled.
            case ChuteState.Disreefing:
                _disreefElapsedS += dt;

                // Full needs both the 5 s disreef time and Fill above 0.95. A canopy that never
                // fills stays Disreefing.
                if (_disreefElapsedS >= DISREEF_DURATION_S && Fill > 0.95f)
                {
                    State = ChuteState.Full;
                }
                break;

        }

        if (HasCanopy)
        {
            // During line stretch the canopy fills only toward the smallest reef.
            float target = State == ChuteState.LineStretch
                ? REEF_ANIM_MIN_RATIO
                : ParachutePhysics.SustainedFillEq(Tuning.LeakFraction, qLocal, Tuning.QSustainPa);

            float tau = ParachutePhysics.FillTimeConstant(in Tuning, State, airspeed, Fill, target);

            float q = qLocal;
            // The peaks are taken from the pre-step Fill, before Fill advances below.
            ParachutePhysics.StepPeaks(Fill, target, tau, qLocal, q, dt, out float peakFill, out float peakQLocal);
            Fill = ParachutePhysics.StepFill(Fill, target, tau, dt);

            cda = ParachutePhysics.CdA(in Tuning, State, Fill, DisreefProgress);
            // The tension uses the drag area at peak fill, not the post-step fill, so short
            // overshoots can break lines.
            peakTension = ParachutePhysics.LineTension(
                ParachutePhysics.CdA(in Tuning, State, peakFill, DisreefProgress), qLocal);

            // Ripping is checked before line break. The early return leaves the cda computed this
            // step in place.
            if (ParachutePhysics.RipCheck(in Tuning, peakQLocal))
            {
                LoseCanopy(ChuteState.Ripped);
                return;
            }
            if (ParachutePhysics.LineBreakCheck(in Tuning, peakTension))
            {
                LoseCanopy(ChuteState.SeveredLines);
                return;
            }
        }
        else
        {
            ChuteState s = State;
            // A lost canopy deflates toward zero with a 0.5 s time constant, for drawing only. Its
            // cda stays 0.
            if (s is >= ChuteState.Cut and <= ChuteState.SeveredLines)
            {
                Fill = ParachutePhysics.StepFill(Fill, 0f, 0.5f, dt);
            }
        }
    }

    public override void Dispose()
    {
        ChuteClothSystem.ReleaseImmediate(this);
        _canopyRenderable?.Dispose();
        _canopyRenderable = null;
    }

    /// <summary>
    /// Mark the canopy lost in the given state and drop its mass from the part.
    /// </summary>
    public void LoseCanopy(ChuteState lostState)
    {
        // Repeat losses in the same state skip the mass refresh.
        if (State == lostState)
        {
            return;
        }
        State = lostState;
        RefreshInertMass();
    }

    /// <summary>
    /// Draw the parachute canopy.
    /// </summary>
    /// <param name="view">Destination view handle.</param>
    /// <param name="dt">Camera frame delta time.</param>
    /// <param name="matrixAsmb2Ego">Assembly to camera matrix.</param>
    public void DrawCanopy(ViewHandle view, double dt, in double4x4 matrixAsmb2Ego)
    {
        float3[] positions = ClothPositionsFront;
        // Nothing is drawn until the cloth system has filled the front buffer.
        if (positions == null)
        {
            return;
        }

        // Built lazily. SetCanopyMaterial and Dispose null it so it is rebuilt with the current
        // material.
        _canopyRenderable ??= new ChuteRenderable(ChuteClothSystem.Topology, CanopyMaterial?.Id);

        // Cloth positions are local to the attach point.
        double4x4 localToEgo = BuildLocal2Ego(in matrixAsmb2Ego);
        _canopyRenderable.Draw(view, positions, ClothBoneScalesFront, ClothBoneDeltasFront, in localToEgo, Tuning.DiameterM, dt);
    }

    /// <summary>
    /// Maps a reef factor onto 0..1 of the clip. 0.05 gives 0, 1 gives 1, and 0.525 gives 0.5.
    /// </summary>
    private static float ReefT01(float reef) => float.Clamp((reef - REEF_ANIM_MIN_RATIO) / (1f - REEF_ANIM_MIN_RATIO), 0f, 1f);

    internal static float ReefClipTimeS(ChuteState state, float reefRatio, float reefElapsedS, float disreefProgress, float clipLengthS)
    {
        float folded = ReefT01(reefRatio) * clipLengthS;
        // Folding plays in real time but stops at the point that matches the reef ratio.
        float foldS = MathF.Min(reefElapsedS, folded);
        if (state == ChuteState.Reefed)
        {
            return foldS;
        }

        // Disreefing: the folds roll out to the fully open end of the clip.
        return float.Lerp(foldS, clipLengthS, float.Clamp(disreefProgress, 0f, 1f));
    }

    internal static float ShownReefFactor(float clipTimeS, float clipLengthS)
    {
        // A zero or negative clip length shows the smallest reef.
        float t = clipLengthS > 0f ? float.Clamp(clipTimeS / clipLengthS, 0f, 1f) : 0f;
        // Inverse of ReefT01. For example, t 0.5 gives 0.05 + 0.5*0.95 = 0.525.
        return REEF_ANIM_MIN_RATIO + t * (1f - REEF_ANIM_MIN_RATIO);
    }

    internal static float LineStretchClipTimeS(float deployExtension, float clipLengthS) => deployExtension * clipLengthS;

    /// <summary>
    /// Part-local (the cloth's attach-anchored space) to camera: a translation to the
    /// attach point in vehicle assembly space, then the assembly to camera matrix.
    /// </summary>
    private double4x4 BuildLocal2Ego(in double4x4 matrixAsmb2Ego)
    {
        double3 attachP = double3.Unpack(ref AttachLocationPartAsmb, default);
        double3 posAsmb = Double3Ex.Transform(attachP, Parent.MatrixAsmb2VehicleAsmb);
        return double4x4.CreateTranslation(posAsmb) * matrixAsmb2Ego;
    }

    /// <summary>
    /// Cloth positions, double-buffered; Front is the one drawn.
    /// </summary>
    public float3[] ClothPositionsA;
    public float3[] ClothPositionsB;
    public float3[] ClothPositionsFront;

    /// <summary>Per gore bone length fractions matching the cloth ring.</summary>
    public float[] ClothBoneScalesA;
    public float[] ClothBoneScalesB;
    public float[] ClothBoneScalesFront;

    /// <summary>Per gore bone rotations matching the cloth ring.</summary>
    public floatQuat[] ClothBoneDeltasA;
    public floatQuat[] ClothBoneDeltasB;
    public floatQuat[] ClothBoneDeltasFront;

    /// <summary>
    /// Line samples in local space, double-buffered; Front is the one drawn.
    /// </summary>
    public SplineRenderer.TRSComponents[] ClothLineSamplesA;
    public SplineRenderer.TRSComponents[] ClothLineSamplesB;
    public SplineRenderer.TRSComponents[] ClothLineSamplesFront;
    public bool ClothLineSamplesValid;

    /// <summary>
    /// MaxValue marks that no frame has built samples yet.
    /// </summary>
    private ulong _lineSamplesFrame = ulong.MaxValue;

    /// <summary>
    /// Debug drawing for the chute cloth and lines. Off by default.
    /// </summary>
    public static bool DebugDrawCloth = false;

    /// <summary>
    /// Frame number at which line rendering was last requested.
    /// </summary>
    public ulong LineRenderRequestedFrame;

    private ChuteRenderable _canopyRenderable;

    /// <summary>Reused line scratch so the per-frame build allocates nothing.</summary>
    private SplineRenderer.TRSComponents[] _lineSamplesLocal;

    private float3 _attachBodyCache;
    private ulong _attachBodyFrame = ulong.MaxValue;
    
    /// <summary>
    /// Only canopies that differ from their authored state are saved.
    /// </summary>
    public override SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        ChuteTuning authored = GetAuthoredTuning();
        // Canopies below the authored count are fitted by default, so only a differing Fitted is
        // worth saving.
        bool moduleActive = CanopyIndex < AuthoredCanopyCount;
        // Returns null (no save entry) when state, tuning, enable, fit and material all match the
        // authored values.
        if (State == ChuteState.Stowed && IsSameTuning(in Tuning, in authored) && IsEnabled &&
            Fitted == moduleActive && SameMaterial(CanopyMaterial, GetAuthoredMaterial()))
        {
            return null;
        }

        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            State = (byte)State,
            Fill = Fill,
            ReefElapsedS = ReefElapsedS,
            LineStretchElapsedS = _lineStretchElapsedS,
            DisreefElapsedS = _disreefElapsedS,
            DiameterM = Tuning.DiameterM,
            ReefRatio = Tuning.ReefRatio,
            ReefDurationS = Tuning.ReefDurationS,
            DeployAltitudeM = Tuning.DeployAltitudeM,
            GLimit = Tuning.GLimit,
            RiserLengthM = Tuning.RiserLengthM,
            CanopyMaterial = CanopyMaterial?.Id,
            Enabled = IsEnabled,
            Fitted = Fitted,
        };
    }

    private static bool IsSameTuning(in ChuteTuning t, in ChuteTuning other)
        => t.DiameterM == other.DiameterM
        && t.ReefRatio == other.ReefRatio
        && t.ReefDurationS == other.ReefDurationS
        && t.DeployAltitudeM == other.DeployAltitudeM
        && t.GLimit == other.GLimit
        && t.RiserLengthM == other.RiserLengthM;

    public override void ApplySaveData(SaveDataBase saveDataBase, ModuleStateList states)
    {
        var save = (SaveData)saveDataBase;

        // The saved byte is cast without range checks.
        State = (ChuteState)save.State;
        Fill = save.Fill;

        ReefElapsedS = save.ReefElapsedS;

        _lineStretchElapsedS = save.LineStretchElapsedS;

        _disreefElapsedS = save.DisreefElapsedS;
        // Only the diameter is clamped on load. RiserLength clamps the riser when it is read.
        Tuning.DiameterM = Tuning.ClampDiameter(save.DiameterM);
        Tuning.ReefRatio = save.ReefRatio;
        Tuning.ReefDurationS = save.ReefDurationS;
        Tuning.DeployAltitudeM = save.DeployAltitudeM;
        Tuning.GLimit = save.GLimit;
        Tuning.RiserLengthM = save.RiserLengthM;
        if (save.CanopyMaterial != null)
        {
            // Only authored materials can be restored. An unknown id falls back to the first one.
            CanopyMaterial = FindAuthoredMaterial(save.CanopyMaterial);
        }
        // Goes through SetIsEnabled so the part and sequence caches reset when the flag changes.
        SetIsEnabled(save.Enabled);
        Fitted = save.Fitted;

        if (!Fitted)
        {
            // An unfitted canopy is always stowed, whatever state was saved.
            State = ChuteState.Stowed;
        }

        // Runs after Fitted is restored so the ring slots match the loaded fit.
        RefreshCanopyLayout();

        // Restore an edited staging order; the cut stages right after the deploy.
        if (save.Sequence != 0)
        {
            Span<ParachuteDeploy> deploys = Parent.Modules.Get<ParachuteDeploy>();
            for (int i = 0; i < deploys.Length; i++)
            {
                deploys[i].Sequence = save.Sequence;
            }

            Span<ParachuteCut> cuts = Parent.Modules.Get<ParachuteCut>();
            for (int i = 0; i < cuts.Length; i++)
            {
                // The cut always stages one step after the deploy.
                cuts[i].Sequence = save.Sequence + 1;
            }
        }

        ChuteState s = State;
        // The latch is rebuilt from the loaded state rather than saved.
        DeployLatched = s is not ChuteState.Stowed and not ChuteState.Armed;

        // Recomputed after the state is restored, because a lost canopy carries no mass.
        Parent.RecomputeInertMass();
        if (HasCanopy)
        {
            // Only a canopy still out needs cloth again.
            ChuteClothSystem.RequestAcquire(this);
        }
    }

    [XmlType(TypeName = "Parachute")]
    public class TemplateData : TemplateDataBase
    {
        [XmlAttribute]
        public float DiameterM = ChuteTuning.Default.DiameterM;

        [XmlAttribute]
        public float MinDiameterM = ChuteTuning.Default.MinDiameterM;

        [XmlAttribute]
        public float MaxDiameterM = ChuteTuning.Default.MaxDiameterM;

        [XmlAttribute]
        public float ReefRatio = ChuteTuning.Default.ReefRatio;

        [XmlAttribute]
        public float ReefDurationS = ChuteTuning.Default.ReefDurationS;

        [XmlAttribute]
        public float BurstPressurePa = ChuteTuning.Default.BurstPressurePa;

        [XmlAttribute]
        public float LineRatingN = ChuteTuning.Default.LineRatingN;

        [XmlAttribute]
        public float RiserLengthM = ChuteTuning.Default.RiserLengthM;

        [XmlAttribute]
        public float DeployAltitudeM = ChuteTuning.Default.DeployAltitudeM;

        [XmlAttribute]
        public bool CutInSequence = true;

        /// <summary>
        /// True for a drogue canopy.
        /// </summary>
        [XmlAttribute]
        public bool Drogue;

        /// <summary>
        /// Canopies fitted here by default. With more than one the canopies sit on a ring
        /// and the count can be changed.
        /// </summary>
        [XmlAttribute]
        public int CanopyCount = 1;

        /// <summary>
        /// The count's cap: how many canopies the pack can physically hold.
        /// 1 = the usual single chute.
        /// </summary>
        [XmlAttribute]
        public int MaxCanopyCount = 1;

        /// <summary>
        /// Ring radius for the fitted canopies, m. Unused with a single canopy.
        /// </summary>
        [XmlAttribute]
        public float CanopyRadiusM;

        /// <summary>
        /// Point where the canopy attaches to the part. On a multiple pack, this is the ring center.
        /// </summary>
        [XmlElement("Attach")]
        public Vector3Reference Attach = new();

        /// <summary>
        /// Canopy materials; the first is the default.
        /// </summary>
        [XmlElement("PbrMaterialRef")]
        public List<PbrMaterialReference> Materials = [];
        public PbrMaterialReference DefaultMaterial => Materials.Count <= 0 ? null : Materials[0];

        public void ResolveMaterials()
        {
            for (int i = 0; i < Materials.Count; i++)
            {
                Materials[i] = Materials[i].Get();
            }
        }

        public override void OnDataLoad(Mod mod)
        {
            Attach.OnDataLoad(mod);
            foreach (var material in Materials)
            {
                material.OnDataLoad(mod);
            }
        }

        /// <summary>
        /// Whether deploying this canopy cuts away the vehicle's drogues.
        /// </summary>
        [XmlAttribute]
        public bool CutsDrogues;
    }

    [XmlType(TypeName = "ParachuteData")]
    public class SaveData : SaveDataBase
    {
        /// <summary>
        /// XmlSerializer calls these, so the flags are written only when they differ from their
        /// true defaults.
        /// </summary>
        public bool ShouldSerializeEnabled() => !Enabled;
        public bool ShouldSerializeFitted() => !Fitted;

        [XmlAttribute]
        public byte State;

        [XmlAttribute]
        public float Fill;

        [XmlAttribute]
        public float ReefElapsedS;

        [XmlAttribute]
        public float LineStretchElapsedS;

        [XmlAttribute]
        public float DisreefElapsedS;

        [XmlAttribute]
        public float DiameterM;

        [XmlAttribute]
        public float ReefRatio;

        [XmlAttribute]
        public float ReefDurationS;

        [XmlAttribute]
        public float DeployAltitudeM;

        [XmlAttribute]
        public float GLimit;

        /// <summary>
        /// Older saves without this attribute keep the default riser length.
        /// </summary>
        [XmlAttribute]
        public float RiserLengthM = ChuteTuning.Default.RiserLengthM;

        [XmlAttribute]
        public string CanopyMaterial;

        [XmlAttribute]
        public bool Enabled = true;

        /// <summary>
        /// Whether this canopy is fitted.
        /// </summary>
        [XmlAttribute]
        public bool Fitted = true;

        public override void OnDataLoad(Mod mod) { }

        /// <summary>
        /// Staging order override, 0 keeps the authored value.
        /// </summary>
        [XmlAttribute]
        public int Sequence;
        public bool ShouldSerializeSequence() => Sequence != 0;
    }
}
