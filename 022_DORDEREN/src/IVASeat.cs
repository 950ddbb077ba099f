using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Module placed on a part to mark a seat in which crew kittens ride during IVA. The seat defines the pose:
/// where the kitten is positioned and which direction the body faces, both expressed in the part's local frame.
/// Multiple IVASeats per part are allowed.
/// </summary>
public class IVASeat : Module<IVASeat>, IDisposable
{
    /// <summary>
    /// Template data loaded from XML. Used only for initial setup.
    /// </summary>
    [XmlType(TypeName = "IVASeat")]
    public class IVASeatTemplate : TemplateDataBase
    {
        // Part-frame position of the seat (head) in meters.
        [XmlElement("Position")]
        public Vector3Reference PositionAsmb = new();

        /// <summary>
        /// Used when the XML has no ForwardAxis: the kitten faces +X.
        /// </summary>
        [XmlElement("ForwardAxis")]
        public Vector3Reference ForwardAxisAsmb = new(new double3(1, 0, 0));

        /// <summary>
        /// The default up is -Z. GetSeatAxesAsmb removes any component along ForwardAxis.
        /// </summary>
        [XmlElement("UpAxis")]
        public Vector3Reference UpAxisAsmb = new(new double3(0, 0, -1));

        public override void OnDataLoad(Mod mod)
        {
            PositionAsmb.OnDataLoad(mod);
            ForwardAxisAsmb.OnDataLoad(mod);
            UpAxisAsmb.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Saved state for an IVASeat module: only the assigned kitten name survives across (de)serialization.
    /// Position is resolved from the template on restore.
    /// </summary>
    [XmlType(TypeName = "IVASeatData")]
    public class SaveData : SaveDataBase
    {
        [XmlAttribute("AssignedKittenName")]
        public string AssignedKittenName = string.Empty;

        public override void OnDataLoad(Mod mod)
        {
            // No references to resolve.
        }
    }

    /// <summary>
    /// Position in the part's local frame. This is effectively the position of the head, and models
    /// will be built off of it.
    /// </summary>
    public double3 PositionAsmb;

    /// <summary>
    /// Direction the kitten's body should face when seated, also in the part's local frame.
    /// </summary>
    public double3 ForwardAxisAsmb;

    /// <summary>
    /// Direction the kitten's head should be "up", also in the part's local frame.
    /// </summary>
    public double3 UpAxisAsmb;

    /// <summary>
    /// Crew kitten assigned to this seat (KeyHash of their name), or KeyHash.Zero if unassigned.
    /// The matching KittenRoster entry's Character is rendered at this seat.
    /// </summary>
    public KeyHash AssignedKittenHash;

    // Renderable kitten live at this seat. Rebuilt whenever the assigned kitten changes.
    private KittenRenderable? _renderable;

    // Hash bound to _renderable; used to detect when we need to rebuild.
    private KeyHash _renderedKittenHash;

    /// <summary>
    /// Construct an IVASeat module.
    /// </summary>
    protected IVASeat(string templateId) : base(templateId)
    {
    }

    /// <summary>
    /// Applied alike to the model locator, bone offsets and height above the model origin, so they
    /// stay consistent.
    /// </summary>
    public const double SEATED_SCALE = 1.0;

    /// <summary>
    /// Live kitten renderable: pose is updated each frame via <see cref="UpdateSeatedRenderable"/>.
    /// </summary>
    public KittenRenderable? Renderable => _renderable;

    /// <summary>
    /// Get the Asmb position of the kitten's "seated model point", offset by the seated offset and the
    /// height above the model origin along the seat axes.
    /// </summary>
    public double3 GetSeatedModelPointAsmb(in float3 seatedOffset, double heightAboveModelOrigin)
    {
        GetSeatAxesAsmb(out double3 forward, out var right, out var up);
        // Example: PositionAsmb zero, default axes, seatedOffset (0.1, 0, 0.2) and height 0.5 give
        // (0.1, 0, -0.7), because up is (0,0,-1).
        return (PositionAsmb + forward * seatedOffset.X + right * seatedOffset.Y + up * (seatedOffset.Z + SEATED_SCALE * heightAboveModelOrigin));
    }

    /// <summary>
    /// Get the Asmb position of a bone of the seated kitten, or null if no kitten is rendered at this seat.
    /// </summary>
    public double3? GetSeatedBonePointAsmb(in float3 seatedOffset, int boneIdx)
    {
        // The renderable exists only after UpdateSeatedRenderable has run with a kitten found in
        // the roster. It is null before the first frame and while the seat is empty.
        if (_renderable == null)
        {
            return null;
        }

        // The bone offset gets the seat rotation and then SEATED_SCALE, the same scale and
        // rotation as the render locator. Passing the seatedOffset used for rendering keeps this
        // point on the drawn model.
        float3 boneOffset = _renderable.GetBoneAsmbOffset(boneIdx);
        double4x4 seatRotation = double4x4.CreateFromQuaternion(SeatToAsmbRotation());
        double3 rotatedOffset = new double3(boneOffset.X, boneOffset.Y, boneOffset.Z).Transform(seatRotation) * SEATED_SCALE;
        return GetSeatedModelPointAsmb(seatedOffset, 0) + rotatedOffset;
    }

    /// <summary>
    /// Renders the kitten at the part's current attitude (AMSB), in seated position using the seat transform.
    /// </summary>
    public void UpdateSeatedRenderable(Viewport viewport, int inFrameIndex, double dt, in double4x4 matrixAsmb2Ego)
    {
        // An empty seat drops the renderable, so a later assignment always builds a new one.
        if (AssignedKittenHash == KeyHash.Zero)
        {
            _renderable = null;
            _renderedKittenHash = KeyHash.Zero;
            return;
        }

        // It is rebuilt only when the assigned hash differs from the rendered one, so assigning
        // the same kitten again keeps the renderable.
        if (_renderable == null || _renderedKittenHash != AssignedKittenHash)
        {
            var rosterEntry = Universe.KittenRoster.Find(AssignedKittenHash);
            if (rosterEntry == null)
            {
                // The kitten is not in the roster. Render data is not updated this frame, the
                // previous renderable and hash stay as they are, and the lookup repeats next
                // frame.
                return;
            }
            _renderable = new KittenRenderable(rosterEntry.Character);
            _renderedKittenHash = AssignedKittenHash;
        }

        // Build locator Asmb (position + rotation), then transform into the main viewport's local frame (Ege).
        doubleQuat seatedRotationAsmb = SeatToAsmbRotation();
        // Scale, then rotate, then translate to the seated model point. Height 0 matches
        // GetSeatedBonePointAsmb.
        double4x4 locatorAsmb =
                double4x4.CreateScale(SEATED_SCALE) *
                double4x4.CreateFromQuaternion(seatedRotationAsmb) *
                double4x4.CreateTranslation(GetSeatedModelPointAsmb(KittenLocomotionTuning.Current.SeatedOffset, 0));
        // The part's Asmb-to-Ego matrix is derived from the vehicle matrix, so the kitten follows
        // the part.
        double4x4 locatorEge = locatorAsmb * Parent.MatrixAsmb2Ego(matrixAsmb2Ego);

        var kittenModelState = new LocomotionState();

        // Default animation inputs.
        var animInputs = new KittenAnimInputs();
        _renderable.UpdateRenderData(viewport, inFrameIndex, dt, float4x4.Pack(ref locatorEge), double3.Zero, double3.Zero, kittenModelState, animInputs);
    }

    // Builds an orthonormal Asmb basis at the seat from the (ForwardAxis, UpAxis) config.
    private void GetSeatAxesAsmb(out double3 forward, out double3 right, out double3 up)
    {
        // Turns the configured axes into an orthonormal basis. ForwardAxisAsmb must be non-zero
        // and UpAxisAsmb must not be parallel to it, or the cross product has no direction. With
        // forward (1,0,0) and UpAxis (1,0,-1), the forward part of UpAxis is dropped, giving right
        // (0,1,0) and up (0,0,-1).
        forward = double3.Normalize(ForwardAxisAsmb);
        var upHint = double3.Normalize(-UpAxisAsmb);
        right = double3.Cross(upHint, forward).Normalized();
        // Negating both the hint and this cross product makes up point along UpAxisAsmb, not along
        // upHint. The default axes give right (0,1,0) and up (0,0,-1).
        up = -double3.Cross(forward, right);
    }

    // Rotation that aims the kitten's body forward and keeps its head up.
    private doubleQuat SeatToAsmbRotation()
    {
        // Built from the same basis as GetSeatedModelPointAsmb, so the model's orientation and its
        // seated point agree.
        GetSeatAxesAsmb(out var forward, out var right, out var up);
        var down = -up;
        return doubleQuat.CreateFromRotationMatrix(
            new double4x4(
                forward.X, forward.Y, forward.Z, 0,
                right.X, right.Y, right.Z, 0,
                down.X, down.Y, down.Z, 0,
                0, 0, 0, 1));
    }

    /// <summary>
    /// Create the set of IVASeats for the given part based on a PartTemplate and PartInstance.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not IVASeatTemplate IVASeatTemplate)
            {
                continue;
            }

            // Each matching template component yields one seat, so a part may get several.
            var module = new IVASeat(IVASeatTemplate.Id)
            {
                Parent = part,
                PositionAsmb = IVASeatTemplate.PositionAsmb.ToDouble3(),
                ForwardAxisAsmb = IVASeatTemplate.ForwardAxisAsmb.ToDouble3(),
                UpAxisAsmb = IVASeatTemplate.UpAxisAsmb.ToDouble3(),
            };
            part.Modules.Add(module);
        }
    }

    /// <summary>
    /// Save "AssignedKittenName" (or skip if there is no kitten assigned).
    /// </summary>
    public override SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // Empty seats write no record and leave localRunningId unchanged.
        if (AssignedKittenHash == KeyHash.Zero)
        {
            return null;
        }

        var roster = Universe.KittenRoster;
        string name = roster.Find(AssignedKittenHash)?.Name ?? string.Empty;
        // A kitten the roster no longer knows also saves nothing, so on reload the seat stays
        // unassigned.
        if (name.Length == 0)
        {
            return null;
        }

        // localRunningId advances only when a record is produced.
        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            AssignedKittenName = name,
        };
    }

    /// <summary>
    /// Restore "AssignedKittenName" from the save data.
    /// </summary>
    public override void ApplySaveData(SaveDataBase saveDataBase, ModuleStateList states)
    {
        var saveData = (SaveData)saveDataBase;
        // The name is stored and hashed again here. KeyHash.Make must give the value the roster
        // uses to find the kitten. An empty name means unassigned. The cast throws if the record
        // belongs to another module type.
        AssignedKittenHash = saveData.AssignedKittenName.Length > 0
            ? KeyHash.Make(saveData.AssignedKittenName.AsSpan())
            : KeyHash.Zero;
    }

    /// <summary>
    /// True only when the tree has at least one seat and none is assigned. A tree with no seats
    /// returns false.
    /// </summary>
    public static bool HasNoCrewAssigned(PartTree tree)
    {
        bool anySeats = false;
        var seats = tree.Modules.Get<IVASeat>();
        foreach (IVASeat seat in seats)
        {
            anySeats = true;
            if (seat.AssignedKittenHash != KeyHash.Zero)
            {
                return false;
            }
        }

        return anySeats;
    }
}
