using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN.Rendering.Lighting;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

/// <summary>Crew portrait panel: one face-cam viewport per occupant with EVA, FOV and bone controls.</summary>
public static class CrewPortraitPanel
{
    /// <summary>
    /// Member names double as combo labels through ToString, so renaming one changes what the bone
    /// selector shows.
    /// </summary>
    public enum FaceCamBoneTarget
    {
        /// <summary>No bone: use the seat's default eye point.</summary>
        Default = 0,
        /// <summary>Pin the face cam to the head bone.</summary>
        Head = 1,
        /// <summary>Pin the face cam to the neck bone.</summary>
        Neck = 2,
        /// <summary>Pin the face cam to the chest bone.</summary>
        Chest = 3
    }

    /// <summary>Maximum number of crew portrait face cams displayed at once.</summary>
    public const int MAX_VISIBLE = 2;

    /// <summary>
    /// Fallback EVA face point, in metres along body-local -Z, which is the axis the EVA camera
    /// uses as up.
    /// </summary>
    private const double FACE_HEIGHT_OFFSET_EVA = 0.7;
    /// <summary>
    /// Desired EVA camera distance. SeatedFovDegrees also uses it to size the framed span, so
    /// changing it reframes seated portraits too.
    /// </summary>
    private const double FACE_CAM_DISTANCE_EVA = 1.1;
    private const float EVA_FILL_LIGHT_RANGE = 2.5f;
    private const float EVA_FILL_LIGHT_INTENSITY = 2f;
    /// <summary>
    /// ResizeCanvasToOccupantCount and Draw share these margin and spacing fractions. The sized
    /// canvas only fits the drawn layout while both use the same values.
    /// </summary>
    private const float SIDE_MARGIN_FRACTION = 0.13f;
    private const float TOP_MARGIN_FRACTION = 0.11f;
    private const float BOTTOM_MARGIN_FRACTION = 0.11f;
    private const float SPACING_FRACTION = 0.02f;
    /// <summary>
    /// Canvas width per visible tile, in screen UV; two tiles make the canvas 0.32 wide.
    /// </summary>
    private const float PORTRAIT_TILE_WIDTH_UV = 0.16f;
    /// <summary>
    /// The camera is never pulled closer to the face than this when a hull part blocks the view. If
    /// the pull would go nearer, the desired distance is kept.
    /// </summary>
    private const double SEATED_OCCLUSION_MIN_DISTANCE = 0.15;
    private const double EVA_OCCLUSION_MIN_DISTANCE = 0.5;
    private const double OCCLUSION_SURFACE_MARGIN = 0.05;

    /// <summary>
    /// Index in _occupied of the occupant shown in slot 0. Update clamps it whenever the occupant
    /// count changes.
    /// </summary>
    private static int _scrollOffset;
    private static int _visibleCount;
    /// <summary>
    /// Starts at -1 so the first resize always runs, since tile counts are at least 1.
    /// </summary>
    private static int _lastAutoSizedTileCount = -1;

    private static readonly List<PortraitOccupant> _occupied = new();

    /// <summary>
    /// FOV and bone choices are kept per kitten, separately for EVA and seated. A kitten's setting
    /// survives scrolling, and each mode keeps values from its own slider range.
    /// </summary>
    private static readonly Dictionary<KeyHash, float> _evaFovByKitten = new();
    private static readonly Dictionary<KeyHash, float> _ivaFovByKitten = new();

    private static readonly Dictionary<KeyHash, FaceCamBoneTarget> _evaBoneTargetByKitten = new();
    private static readonly Dictionary<KeyHash, FaceCamBoneTarget> _ivaBoneTargetByKitten = new();

    // EVA portraits default to 42 degrees, seated portraits to 70.
    private static float GetDefaultFov(bool isEva) => isEva ? FACE_CAM_FOV_DEGREES : 70f;
    private static float GetFovMin(bool isEva) => isEva ? FACE_CAM_FOV_MIN_DEGREES : IVA_FOV_MIN_DEGREES;
    private static float GetFovMax(bool isEva) => isEva ? 70f : IVA_FOV_MAX_DEGREES;

    /// <summary>
    /// Returns the stored slider value, or the mode's default when the kitten has none.
    /// </summary>
    private static float GetFov(KeyHash kittenHash, bool isEva)
    {
        Dictionary<KeyHash, float> map = isEva ? _evaFovByKitten : _ivaFovByKitten;
        return map.TryGetValue(kittenHash, out float fov) ? fov : GetDefaultFov(isEva);
    }

    private static FaceCamBoneTarget GetBoneTarget(KeyHash kittenHash, bool isEva)
    {
        Dictionary<KeyHash, FaceCamBoneTarget> map = isEva ? _evaBoneTargetByKitten : _ivaBoneTargetByKitten;
        return map.GetValueOrDefault(kittenHash, FaceCamBoneTarget.Default);
    }

    /// <summary>
    /// Order of the entries in the bone selector.
    /// </summary>
    private static readonly FaceCamBoneTarget[] BoneTargetValues =
    [
        FaceCamBoneTarget.Default,
        FaceCamBoneTarget.Head,
        FaceCamBoneTarget.Neck,
        FaceCamBoneTarget.Chest
    ];

    /// <summary>
    /// Found is cached with the index so a missing bone is not searched for again every frame.
    /// </summary>
    private readonly struct BoneIndexCache
    {
        public readonly KittenRenderable Renderable;
        public readonly FaceCamBoneTarget Target;
        public readonly int BoneIdx;
        public readonly bool Found;

        public BoneIndexCache(KittenRenderable renderable, FaceCamBoneTarget target, int boneIdx, bool found)
        {
            Renderable = renderable;
            Target = target;
            BoneIdx = boneIdx;
            Found = found;
        }
    }

    private static readonly Dictionary<KeyHash, BoneIndexCache> _boneIndexByKitten = new();

    /// <summary>
    /// Resolves the requested bone's index, with a per-kitten cache keyed on the renderable's
    /// reference and the target, so the bone lookup only runs again when either changes.
    /// <paramref name="boneIdx"/> is only meaningful when the function returns <c>true</c>.
    /// </summary>
    private static bool TryGetBoneIndex(KeyHash kittenHash, KittenRenderable renderable, FaceCamBoneTarget boneTarget, string boneName, out int boneIdx)
    {
        // A new renderable instance for the same kitten fails the reference test and forces a
        // fresh lookup.
        if (_boneIndexByKitten.TryGetValue(kittenHash, out BoneIndexCache cached)
            && ReferenceEquals(cached.Renderable, renderable)
            && cached.Target == boneTarget)
        {
            boneIdx = cached.BoneIdx;
            return cached.Found;
        }

        bool found = renderable.TryFindBoneIndex(boneName, out boneIdx);
        // The index is cached even when the lookup fails; callers ignore it because Found is
        // false.
        _boneIndexByKitten[kittenHash] = new BoneIndexCache(renderable, boneTarget, boneIdx, found);
        return found;
    }

    /// <summary>
    /// Default yields no name, and callers use that to skip the bone lookup.
    /// </summary>
    private static string GetBoneName(FaceCamBoneTarget target) => target switch
    {
        FaceCamBoneTarget.Head => "Head_M",
        FaceCamBoneTarget.Neck => "Neck_M",
        FaceCamBoneTarget.Chest => "Chest_M",
        _ => string.Empty
    };

    /// <summary>Default EVA face cam FOV in degrees.</summary>
    public const float FACE_CAM_FOV_DEGREES = 42.0f;

    /// <summary>Face cam render size in pixels.</summary>
    public const int FACE_CAM_SIZE = 128;

    private const float FACE_CAM_FOV_MIN_DEGREES = 15.0f;
    private const float FACE_CAM_FOV_MAX_DEGREES = 70.0f;

    /// <summary>FOV slider range for seated portraits.</summary>
    private const float IVA_FOV_MIN_DEGREES = 45.0f;
    private const float IVA_FOV_MAX_DEGREES = 90.0f;

    private const float IVA_FOV_DEFAULT_DEGREES = 70.0f;

    private const double FACE_CAM_DISTANCE = 0.55;

    /// <summary>
    /// Reads _visibleCount and SlotIsEva as left by the last Update, so it reflects the slots
    /// Update positioned.
    /// </summary>
    public static void SubmitFaceCamFillLights()
    {
        // One point fill light per visible EVA portrait, so the face isn't lit only by the scene.
        for (int i = 0; i < _visibleCount; i++)
        {
            // Seated slots get no fill light.
            if (!SlotIsEva[i]) continue;
            Light eyeFillLight = Light.CreatePointLight(
                double3.Zero,
                EVA_FILL_LIGHT_RANGE,
                EVA_FILL_LIGHT_COLOR,
                EVA_FILL_LIGHT_INTENSITY,
                ELightFlags.None);
            Program.LightSystem.CreateLightInstance(eyeFillLight, Program.GetCrewPortraitViewport(i));
        }
    }

    /// <summary>True when there's anyone to show, so the portrait panel has content to draw.</summary>
    public static bool HasOccupants => _occupied.Count > 0;

    /// <summary>
    /// Collects the occupants of the controlled vehicle (or the EVA kitten itself), sizes the
    /// canvas, and positions each visible portrait's face cam.
    /// </summary>
    public static void Update()
    {
        // Both are reset on every call, so with no controlled vehicle the panel has nothing to
        // show.
        _visibleCount = 0;
        _occupied.Clear();

        Vehicle vehicle = Program.ControlledVehicle;

        if (vehicle is KittenEva evaKitten)
        {
            KittenRosterEntryData rosterEntry = Universe.KittenRoster.Find(evaKitten.Id);
            // A kitten missing from the roster gets no portrait.
            if (rosterEntry != null)
            {
                _occupied.Add(new PortraitOccupant(evaKitten, rosterEntry.NameHash));
            }
        }
        else if (vehicle != null)
        {
            foreach (IVASeat seat in vehicle.Crew)
            {
                // Empty seats carry KeyHash.Zero. Seats whose kitten is not in the roster are
                // skipped too.
                if (seat.AssignedKittenHash != KeyHash.Zero && Universe.KittenRoster.Find(seat.AssignedKittenHash) != null)
                {
                    _occupied.Add(new PortraitOccupant(seat, seat.AssignedKittenHash));
                }
            }
        }

        // Runs before the empty check, so the canvas still sizes for one tile when nobody is
        // aboard.
        ResizeCanvasToOccupantCount();

        if (_occupied.Count == 0)
        {
            for (int i = 0; i < MAX_VISIBLE; i++)
            {
                Program.GetCrewPortraitViewport(i).SetVisible(false);
            }
            return;
        }

        // The occupant count can shrink between frames, and clamping keeps _scrollOffset + i
        // inside _occupied. With 5 occupants the offset ranges 0..3; if the count drops to 3, an
        // offset of 3 becomes 1.
        int maxScrollOffset = Math.Max(0, _occupied.Count - MAX_VISIBLE);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, maxScrollOffset);
        _visibleCount = Math.Min(MAX_VISIBLE, _occupied.Count);

        // With one occupant the second viewport is hidden; with the "Crew Portrait Cameras" setting
        // off, both are, and the panel shows the names only.
        bool showCameras = GameSettings.ShowCrewPortraitCameras();
        for (int i = 0; i < MAX_VISIBLE; i++)
        {
            Program.GetCrewPortraitViewport(i).SetVisible(showCameras && i < _visibleCount);
        }
        if (!showCameras) return;

        for (int i = 0; i < _visibleCount; i++)
        {
            PortraitOccupant occupant = _occupied[_scrollOffset + i];
            Camera camera = Program.GetCrewPortraitViewport(i).BaseCamera;
            bool isEva = occupant.EvaKitten != null;
            FaceCamBoneTarget boneTarget = GetBoneTarget(occupant.KittenHash, isEva);

            if (occupant.EvaKitten is { } evaOccupant)
            {
                PositionFaceCamEva(camera, evaOccupant, occupant.KittenHash, boneTarget);
            }
            else if (occupant.Seat is { } seat)
            {
                PositionFaceCam(camera, vehicle, seat, occupant.KittenHash, boneTarget);
            }

            // Reapplied on every update from the stored or default value.
            camera.SetFieldOfView(GetFov(occupant.KittenHash, isEva));
            // Slots at or past _visibleCount keep old flags, but the fill-light loop stops at
            // _visibleCount.
            SlotIsEva[i] = isEva;
        }
    }

    /// <summary>
    /// Resizes the portrait canvas to fit one or two portrait tiles plus their control rows.
    /// Only runs when the tile count changes.
    /// </summary>
    private static void ResizeCanvasToOccupantCount()
    {
        GaugeCanvas canvas = Program.CrewPortraitsCanvas;
        // Without a canvas or a UV size nothing is resized. The tile count is not recorded either,
        // so the next call tries again.
        if (canvas?.Size is not UvReference currentSize) return;

        // Example: 0 occupants give 1 tile, 5 give 2.
        int tileCount = Math.Max(1, Math.Min(_occupied.Count, MAX_VISIBLE));
        // Recorded before the size comparison, so a size that already matches also counts as done
        // for this tile count.
        if (tileCount == _lastAutoSizedTileCount) return;
        _lastAutoSizedTileCount = tileCount;

        float widthUv = PORTRAIT_TILE_WIDTH_UV * tileCount;
        // Keeps the row heights between 0.6 and 3 times the host frame height.
        float contentScale = Math.Clamp(canvas.ContentScale, 0.6f, 3f);
        float widthPixels = ScreenReference.UvToPixels(new float2(widthUv, 0f)).X;

        bool needsScrollButtons = _occupied.Count > MAX_VISIBLE;
        float sideMargin = widthPixels * SIDE_MARGIN_FRACTION;
        float spacing = widthPixels * SPACING_FRACTION;
        // Arrow buttons are square, one frame height on each side.
        float arrowButtonWidth = needsScrollButtons ? ConsoleStyle.GaugeHostFrameHeightPx * contentScale : 0f;
        float scrollColumnsWidth = needsScrollButtons ? 2f * (arrowButtonWidth + spacing) : 0f;
        // The 1-pixel floor keeps the portrait span positive when the margins take the whole
        // width.
        float rowContentWidth = MathF.Max(1f, widthPixels - sideMargin * 2f - scrollColumnsWidth);
        float portraitSpan = MathF.Max(1f, (rowContentWidth - (tileCount - 1) * spacing) / tileCount);

        float nameRowHeight = ConsoleStyle.GaugeHostTextLineHeightWithSpacingPx * contentScale;
        float switchRowHeight = ConsoleStyle.GaugeHostFrameHeightPx * contentScale;
        float fovRowHeight = ConsoleStyle.GaugeHostFrameHeightPx * contentScale;
        float boneRowHeight = ConsoleStyle.GaugeHostFrameHeightPx * contentScale;

        float verticalMarginFraction = TOP_MARGIN_FRACTION + BOTTOM_MARGIN_FRACTION;
        // The portrait is square, so its height equals its width. Dividing by 1 minus the margin
        // fractions (0.78) leaves the margins 22% of the final height: 156 px of content gives a
        // 200 px canvas.
        float heightPixels = (portraitSpan + spacing * 3f + nameRowHeight + switchRowHeight + fovRowHeight + boneRowHeight) / (1f - verticalMarginFraction);
        float heightUv = ScreenReference.PixelsToUv(new float2(0f, heightPixels)).Y;

        // Skips the reload when the size is already within 0.0001 UV, avoiding a canvas rebuild.
        if (MathF.Abs((float)currentSize.X - widthUv) <= 0.0001f && MathF.Abs((float)currentSize.Y - heightUv) <= 0.0001f) return;

        // The new size goes through the size's and the canvas's data-load path before the
        // transform is rebuilt and cached.
        canvas.Size = new UvReference(widthUv, heightUv);
        canvas.Size.OnDataLoad(Mod.Empty);
        canvas.OnDataLoad(Mod.Empty);
        canvas.MarkDirty();
        canvas.EditorRebuildTransform();
        canvas.CacheTransform();
        canvas.MarkEditorWindowDirty();
    }

    /// <summary>The occupant drawn in a slot this frame.</summary>
    private readonly struct PortraitOccupant
    {
        /// <summary>
        /// Each constructor sets exactly one of Seat and EvaKitten. Callers tell EVA from seated by
        /// EvaKitten being non-null.
        /// </summary>
        public readonly IVASeat Seat;
        public readonly KittenEva EvaKitten;
        public readonly KeyHash KittenHash;

        public PortraitOccupant(IVASeat seat, KeyHash kittenHash)
        {
            Seat = seat;
            EvaKitten = null;
            KittenHash = kittenHash;
        }

        public PortraitOccupant(KittenEva evaKitten, KeyHash kittenHash)
        {
            Seat = null;
            EvaKitten = evaKitten;
            KittenHash = kittenHash;
        }
    }

    // Warm off-white tint of the EVA portrait fill light.
    private static readonly float3 EVA_FILL_LIGHT_COLOR = new(1.0f, 0.95f, 0.85f);

    // Whether each visible slot shows an EVA kitten; read by the fill-light loop.
    private static readonly bool[] SlotIsEva = new bool[MAX_VISIBLE];

    /// <summary>Fallback eye height above the seat when no bone point resolves.</summary>
    private const double SEATED_EYE_HEIGHT = 0.7552;

    /// <summary>Fraction of the framed height the look direction is raised above the face point.</summary>
    private const double EYE_DROP_FRACTION = 0.038;

    /// <summary>
    /// Uses the chosen bone's seated point when the target names a bone, the seat has a renderable,
    /// the bone exists and the seat yields a point. Otherwise it falls back to the fixed eye height
    /// above the seat.
    /// </summary>
    private static double3 GetSeatedEyeLocalAsmb(IVASeat seat, KeyHash kittenHash, FaceCamBoneTarget boneTarget)
    {
        string boneName = GetBoneName(boneTarget);
        if (boneName.Length > 0)
        {
            KittenRenderable renderable = seat.Renderable;
            if (renderable != null && TryGetBoneIndex(kittenHash, renderable, boneTarget, boneName, out int boneIdx))
            {
                KittenLocomotionTuning tuning = KittenLocomotionTuning.Default;
                double3? bonePointAsmb = seat.GetSeatedBonePointAsmb(in tuning.SeatedOffset, boneIdx);
                if (bonePointAsmb.HasValue)
                {
                    return bonePointAsmb.Value;
                }
            }
        }

        KittenLocomotionTuning fallbackTuning = KittenLocomotionTuning.Default;
        return seat.GetSeatedModelPointAsmb(in fallbackTuning.SeatedOffset, SEATED_EYE_HEIGHT);
    }

    private static void PositionFaceCam(Camera camera, Vehicle vehicle, IVASeat seat, KeyHash kittenHash, FaceCamBoneTarget boneTarget)
    {
        double3 eyeLocalAsmb = GetSeatedEyeLocalAsmb(seat, kittenHash, boneTarget);

        // The face point goes from part assembly to vehicle assembly, then to vehicle body. It is
        // then rotated into ecliptic and offset by the vehicle position.
        double3 seatPositionEcl = seat.Parent.PositionVehicleAsmbOffset(eyeLocalAsmb);
        double3 spawnPositionEcl = vehicle.GetPositionEcl() + vehicle.PosAsmbToBody(seatPositionEcl).Transform(vehicle.Body2Cce);
        doubleQuat seatQuatEcl = vehicle.Asmb2Cce * seat.Parent.Asmb2VehicleAsmb;

        // The camera sits in front of the face along the seat's forward axis; the seat's up axis
        // keeps it upright.
        double3 forwardWorld = double3.Normalize(seat.ForwardAxisAsmb.Transform(seatQuatEcl));
        double3 upWorld      = double3.Normalize(seat.UpAxisAsmb.Transform(seatQuatEcl));

        // The returned distance can be shorter than FACE_CAM_DISTANCE when a hull part blocks the
        // view, and it feeds the tilt below.
        double seatDistance = PositionCameraClearOfHull(camera, vehicle, spawnPositionEcl, forwardWorld, FACE_CAM_DISTANCE, SEATED_OCCLUSION_MIN_DISTANCE);

        // Raise the look direction by a fraction of the framed height, so the face sits below the view center.
        float fovDegrees = SeatedFovDegrees(seatDistance);
        // This FOV only sizes the tilt; the camera's own FOV is set from the slider in Update. The
        // lens-fit FOV cancels the distance, so inside the clamp the frame height is about 2 × 1.1
        // × tan 21° ≈ 0.84 m. That gives a lift of 0.038 × 0.84 ≈ 0.032 m.
        double frameHeight = 2.0 * seatDistance * double.Tan(fovDegrees * 0.5 * Math.PI / 180.0);
        // Points from the camera back toward the face point, then raised along the seat's up axis.
        double3 lookDirection = -forwardWorld * seatDistance + upWorld * (EYE_DROP_FRACTION * frameHeight);
        camera.LocalRotation = Camera.LookAtRotation(double3.Normalize(lookDirection), upWorld);
    }

    /// <summary>
    /// Lens-fit FOV for the seated face cam: the FOV that frames, at <paramref name="distance"/>,
    /// the same span the EVA face cam frames at its own distance. Clamped to [10, 100] degrees.
    /// </summary>
    private static float SeatedFovDegrees(double distance)
    {
        // Guards the division below; a zero or negative distance returns the EVA default.
        if (distance <= 0.0) return FACE_CAM_FOV_DEGREES;
        double halfSpanMeters = FACE_CAM_DISTANCE_EVA * Math.Tan(FACE_CAM_FOV_DEGREES * 0.5 * Math.PI / 180.0);
        // Example: at 0.55 m, the 0.42 m half span gives 2 × atan(0.42 / 0.55) ≈ 75 degrees.
        double verticalFovDegrees = 2.0 * Math.Atan(halfSpanMeters / distance) * 180.0 / Math.PI;
        return (float)Math.Clamp(verticalFovDegrees, 10.0, 100.0);
    }

    /// <summary>
    /// Resolves the portrait's local face point for an EVA kitten, falling back to a fixed offset
    /// along body-local -Z when the requested bone is missing.
    /// </summary>
    private static double3 GetEvaFaceLocalAsmb(KittenEva kitten, KeyHash kittenHash, FaceCamBoneTarget boneTarget)
    {
        string boneName = GetBoneName(boneTarget);
        if (boneName.Length > 0 && TryGetBoneIndex(kittenHash, kitten.Renderable, boneTarget, boneName, out int boneIdx))
        {
            float3 boneOffset = kitten.Renderable.GetBoneAsmbOffset(boneIdx);
            return new double3(boneOffset.X, boneOffset.Y, boneOffset.Z);
        }

        // Body-local -Z is also the camera's up axis below, so this puts the face 0.7 m up from
        // the body origin.
        return new double3(0.0, 0.0, -1.0) * FACE_HEIGHT_OFFSET_EVA;
    }

    private static void PositionFaceCamEva(Camera camera, KittenEva kitten, KeyHash kittenHash, FaceCamBoneTarget boneTarget)
    {
        double3 eyeLocalAsmb = GetEvaFaceLocalAsmb(kitten, kittenHash, boneTarget);

        double3 spawnPositionEcl = kitten.GetPositionEcl() + kitten.PosAsmbToBody(eyeLocalAsmb).Transform(kitten.Body2Cce);

        // The camera sits along body +X looking back at the face, with body -Z as up.
        double3 forwardWorld = double3.UnitX.Transform(kitten.Body2Cce);
        double3 upWorld = new double3(0.0, 0.0, -1.0).Transform(kitten.Body2Cce);

        // On a ladder the camera looks along the body's Y axis, kept clear of the ladder's vehicle.
        if (kitten.LadderHost is { } hostVehicle)
        {
            double3 ladderForwardWorld = double3.UnitY.Transform(kitten.Body2Cce);
            PositionCameraClearOfHull(camera, hostVehicle, spawnPositionEcl, ladderForwardWorld, FACE_CAM_DISTANCE_EVA, EVA_OCCLUSION_MIN_DISTANCE);
            // On a ladder the look direction points straight back at the face, with no
            // seated-style tilt.
            camera.LocalRotation = Camera.LookAtRotation(-ladderForwardWorld, upWorld);
            return;
        }

        // Near a vehicle that can be boarded, keep the camera clear of its hull.
        if (kitten.TryFindBoardTarget(out Vehicle boardVehicle, out EVADoor _))
        {
            // Only the boardable vehicle's parts are tested; other vehicles do not move the
            // camera.
            PositionCameraClearOfHull(camera, boardVehicle, spawnPositionEcl, forwardWorld, FACE_CAM_DISTANCE_EVA, EVA_OCCLUSION_MIN_DISTANCE);
        }
        else
        {
            // Away from a boardable vehicle the camera stays at the full EVA distance.
            camera.PositionEcl = spawnPositionEcl + forwardWorld * FACE_CAM_DISTANCE_EVA;
        }

        camera.LocalRotation = Camera.LookAtRotation(-forwardWorld, upWorld);
    }

    /// <summary>
    /// Places the camera <paramref name="desiredDistance"/> along <paramref name="forwardWorld"/>
    /// from the face point, then casts a ray against the parts' bounding boxes of
    /// <paramref name="hullVehicle"/>. When a part is hit closer than the desired distance, the
    /// camera is pulled in to <see cref="OCCLUSION_SURFACE_MARGIN"/> short of the hit, unless that
    /// would be nearer than <paramref name="minDistance"/>.
    /// </summary>
    /// <returns>The distance the camera was placed at along <paramref name="forwardWorld"/>.</returns>
    private static double PositionCameraClearOfHull(Camera camera, Vehicle hullVehicle, double3 facePointEcl, double3 forwardWorld, double desiredDistance, double minDistance)
    {
        // The camera must be at the desired spot first, because the ego transforms below are taken
        // relative to it. That is what makes the ray start at the camera.
        camera.PositionEcl = facePointEcl + forwardWorld * desiredDistance;

        // Ray from the camera toward the face point, in the vehicle's assembly space.
        double4x4 asmb2Ego = hullVehicle.GetMatrixAsmb2Ego(camera);
        double4x4.Invert(asmb2Ego, out double4x4 ego2Asmb);
        double3 facePointEgo = camera.EclToEgo(facePointEcl);
        // The ego origin is the camera position.
        double3 rayOriginAsmb = double3.Zero.Transform(ego2Asmb);
        double3 rayDirectionAsmb = double3.TransformNormal(facePointEgo, ego2Asmb);

        var ray = new Ray(rayOriginAsmb, rayDirectionAsmb);
        // Only hits nearer than the desired distance count.
        double hitConsideredClear = desiredDistance;

        foreach (Part part in hullVehicle.Parts.Parts)
        {
            var (boundsMinAsmb, boundsMaxAsmb) = part.BoundingBoxVehicleAsmb;

            if (!ray.Raycast(new BoundingBox(boundsMinAsmb, boundsMaxAsmb), out double nearHit, out double farHit))
            {
                continue;
            }

            // A negative near hit means the ray starts inside the box, so the far hit is where it
            // leaves.
            double hitAhead = nearHit >= 0.0 ? nearHit : farHit;
            if (hitAhead >= 0.0 && hitAhead < hitConsideredClear) hitConsideredClear = hitAhead;
        }

        double cameraDistance = desiredDistance;

        // Example for EVA (desired 1.1, minimum 0.5): a hit at 0.8 puts the camera at 0.75. A hit
        // at 0.4 would give 0.35, below the minimum, so the camera stays at 1.1.
        if (hitConsideredClear < desiredDistance)
        {
            double pulledInDistance = hitConsideredClear - OCCLUSION_SURFACE_MARGIN;
            if (pulledInDistance >= minDistance) cameraDistance = pulledInDistance;
        }

        camera.PositionEcl = facePointEcl + forwardWorld * cameraDistance;
        return cameraDistance;
    }

    /// <summary>
    /// Draws the crew portrait panel: one portrait per visible occupant with name, EVA button,
    /// FOV slider and bone selector, plus scroll arrows when there are more occupants than slots.
    /// </summary>
    public static void Draw(GaugeCanvas canvas, float2 canvasMinPixels, float2 canvasSizePixels)
    {
        // Nothing is drawn until Update has found an occupant.
        if (_visibleCount == 0) return;

        bool needsScrollButtons = _occupied.Count > MAX_VISIBLE;
        int visibleCount = _visibleCount;

        Vehicle vehicle = Program.ControlledVehicle;

        // Same fractions as ResizeCanvasToOccupantCount, so the layout fills the canvas it sized.
        float sideMargin = canvasSizePixels.X * SIDE_MARGIN_FRACTION;
        float portraitTop = canvasSizePixels.Y * TOP_MARGIN_FRACTION;
        float portraitBottom = canvasSizePixels.Y * BOTTOM_MARGIN_FRACTION;
        float spacing = canvasSizePixels.X * SPACING_FRACTION;

        float arrowButtonWidth = needsScrollButtons ? ConsoleStyle.FrameHeightPx : 0.0f;
        float nameRowHeight = ImGui.GetTextLineHeightWithSpacing();
        float switchRowHeight = ConsoleStyle.FrameHeightPx;
        float fovRowHeight = ConsoleStyle.FrameHeightPx;
        float boneRowHeight = ConsoleStyle.FrameHeightPx;
        float scrollColumnsWidth = needsScrollButtons ? 2f * (arrowButtonWidth + spacing) : 0.0f;

        float rowContentWidth = MathF.Max(1.0f, canvasSizePixels.X - sideMargin * 2f - scrollColumnsWidth);
        float availablePortraitHeight = MathF.Max(1.0f, canvasSizePixels.Y - portraitTop - portraitBottom - nameRowHeight - switchRowHeight - fovRowHeight - boneRowHeight - spacing * 3f);
        float portraitSpan = MathF.Max(1.0f, (rowContentWidth - (visibleCount - 1) * spacing) / visibleCount);
        // The portrait is square and limited by whichever of width and height is smaller.
        portraitSpan = MathF.Min(portraitSpan, availablePortraitHeight);

        float contentX = canvasMinPixels.X + sideMargin;
        float portraitY = canvasMinPixels.Y + portraitTop;

        // Row order is: portrait image, occupant name, EVA button, FOV slider, then the bone selector.
        float nameRowY = portraitY + portraitSpan + spacing;
        float switchRowY = nameRowY + nameRowHeight + spacing;
        float fovRowY = switchRowY + switchRowHeight + spacing;
        float boneRowY = fovRowY + fovRowHeight + spacing;

        // The arrow buttons are vertically centered against the portrait image.
        float arrowButtonY = portraitY + (portraitSpan - arrowButtonWidth) * 0.5f;

        // Negative when there is nothing to scroll, but only read when needsScrollButtons is true.
        int maxScrollOffset = _occupied.Count - MAX_VISIBLE;

        if (needsScrollButtons)
        {
            // The left arrow is hidden at the start, but its column is still reserved below so the
            // portraits do not shift.
            if (_scrollOffset > 0)
            {
                ImGui.SetCursorScreenPos(new float2(contentX, arrowButtonY));

                if (ImGui.ArrowButton((ImString)"##crewScrollLeft"u8, ImGuiDir.Left))
                {
                    _scrollOffset--;
                }
            }

            contentX += arrowButtonWidth + spacing;
        }

        for (int i = 0; i < visibleCount; i++)
        {
            PortraitOccupant occupant = _occupied[_scrollOffset + i];
            // The name row is left empty when the kitten is not in the roster.
            KittenRosterEntryData rosterEntry = Universe.KittenRoster.Find(occupant.KittenHash);

            bool isEva = occupant.EvaKitten != null;

            // Slot-scoped IDs keep the "##" widget labels distinct between the two portraits.
            ImGui.PushID(i);

            // Only a viewport that renders (the setting on) has a portrait to show.
            bool hasCamera = Program.GetCrewPortraitViewport(i).Visible;
            ImGui.SetCursorScreenPos(new float2(contentX, portraitY));
            if (hasCamera)
                ImGui.Image(
                    Program.GetCrewPortraitViewport(i).ImGuiTexture,
                    new float2(portraitSpan, portraitSpan)
                );

            // Occupant name under the portrait.
            if (rosterEntry is not null)
            {
                DrawCentered(
                    rosterEntry.Name.AsSpan(),
                    contentX,
                    nameRowY,
                    portraitSpan,
                    nameRowHeight
                );
            }

            // EVA button for seated occupants.
            if (occupant.Seat is { } occupiedSeat
                && vehicle is not null)
            {
                ImGui.SetCursorScreenPos(new float2(contentX, switchRowY));

                if (
                    ConsoleWidgets.PositiveButton(
                        "EVA".AsSpan(),
                        "EVA".AsSpan(),
                        new float2(portraitSpan, switchRowHeight)
                    )
                )
                {
                    EVADoor.PerformEvaForSeat(vehicle, occupiedSeat);
                }
            }

            // Without a camera the FOV and bone rows have nothing to aim.
            if (!hasCamera)
            {
                ImGui.PopID();
                contentX += portraitSpan + spacing;
                continue;
            }

            Dictionary<KeyHash, float> fovMap = isEva ? _evaFovByKitten : _ivaFovByKitten;

            float currentFov = GetFov(occupant.KittenHash, isEva);

            ImGui.SetCursorScreenPos(new float2(contentX, fovRowY));
            ImGui.PushItemWidth(portraitSpan);

            if (
                ImGui.SliderFloat(
                    (ImString)"##crewFaceCamFov"u8,
                    ref currentFov,
                    GetFovMin(isEva),
                    GetFovMax(isEva),
                    default,
                    ImGuiSliderFlags.None
                )
            )
            {
                // Per-kitten map so each portrait's FOV stays tuned independently.
                fovMap[occupant.KittenHash] = currentFov;
                // Applied to the camera at once rather than waiting for the next Update.
                Program.GetCrewPortraitViewport(i).BaseCamera.SetFieldOfView(currentFov);
            }

            ImGui.PopItemWidth();

            // Bone target selector.
            Dictionary<KeyHash, FaceCamBoneTarget> boneMap = isEva ? _evaBoneTargetByKitten : _ivaBoneTargetByKitten;

            FaceCamBoneTarget currentTarget = GetBoneTarget(occupant.KittenHash, isEva);

            ImGui.SetCursorScreenPos(new float2(contentX, boneRowY));
            ImGui.PushItemWidth(portraitSpan);

            if (
                ImGui.BeginCombo(
                    (ImString)"##crewFaceCamBone"u8,
                    (ImString)currentTarget.ToString(),
                    ImGuiComboFlags.None
                )
            )
            {
                foreach (FaceCamBoneTarget boneTarget in BoneTargetValues)
                {
                    ImString label = (ImString)boneTarget.ToString();
                    bool selected = boneTarget == currentTarget;

                    if (ImGui.Selectable(label, selected, ImGuiSelectableFlags.None))
                    {
                        // Takes effect on the next Update, which reads this map when positioning
                        // the camera.
                        boneMap[occupant.KittenHash] = boneTarget;
                    }
                }

                ImGui.EndCombo();
            }

            ImGui.PopItemWidth();

            ImGui.PopID();
            contentX += portraitSpan + spacing;
        }

        // Drawn after the last portrait, and only when more occupants remain to the right.
        if (needsScrollButtons && _scrollOffset < maxScrollOffset)
        {
            ImGui.SetCursorScreenPos(new float2(contentX, arrowButtonY));

            if (ImGui.ArrowButton((ImString)"##crewScrollRight"u8, ImGuiDir.Right))
            {
                _scrollOffset++;
            }
        }
    }

    /// <summary>
    /// Centers text in both axes; text wider than the box starts left of x.
    /// </summary>
    private static void DrawCentered(ReadOnlySpan<char> text, float x, float y, float width, float height)
    {
        float2 textSize = ImGui.CalcTextSize((ImString)text, false, -1f);
        ImGui.SetCursorScreenPos(new float2(x + (width - textSize.X) * 0.5f, y + (height - textSize.Y) * 0.5f));
        ImGui.Text((ImString)text);
    }
}

/// <summary>
/// The crew portrait panel's face-cam viewports: made with the main viewport, each renders its scene
/// and tone maps it into the image the panel shows, while the panel shows its occupant.
/// </summary>
public partial class Program
{
    /// <summary>Each portrait viewport's composite, from its scene into its main target.</summary>
    private static readonly Dictionary<Viewport, ScreenspaceRenderer> _portraitComposites = [];

    /// <summary>One hidden viewport per visible portrait, of the panel's face-cam size, with a fixed camera.</summary>
    private static Viewport[] CreateCrewPortraitViewports()
    {
        var size = new int2(CrewPortraitPanel.FACE_CAM_SIZE);
        return [.. Enumerable.Range(0, CrewPortraitPanel.MAX_VISIBLE).Select(_ => ViewportRegistry.CreateGameViewport(_renderer,
            new Camera(size), new Camera(size), size, LinearClampedSampler, ViewportType.CharacterPortrait, ViewportPresets.CHARACTER_PORTRAIT))];
    }

    /// <summary>The portrait viewports' targets at the scene's sample count, and their composites on them.</summary>
    private static void RebuildCrewPortraits()
    {
        VkPushConstantRange range = new() { StageFlags = VkShaderStageFlags.Fragment, Size = ByteSize.Of<CompositeData>() };
        foreach (var viewport in Viewports.Where(viewport => viewport.Is(ViewportType.CharacterPortrait)))
        {
            ((IViewportLifecycle)viewport).ApplyResize(viewport.Size, GameSettings.GetSampleCount());
            _portraitComposites.GetValueOrDefault(viewport)?.Dispose();
            var composite = _portraitComposites[viewport] = new ScreenspaceRenderer(_renderer, viewport.MainTarget,
                [ModLibrary.Get<ShaderReference>("FullScreenTriangleVert")!, ModLibrary.Get<ShaderReference>("CompositeFrag")!],
                1, 0, _renderer.MaxFramesInFlight, LinearClampedSampler, Presets.BlendState.BlendColorAlpha,
                new ReadOnlySpan<VkPushConstantRange>(in range), VkDescriptorType.CombinedImageSampler);
            composite.AddImage(viewport.OffscreenTarget.ColorImage!.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            composite.Build();
        }
    }

    /// <summary>
    /// The panel's occupants each frame; while the "Crew Portrait Cameras" setting is on, their
    /// face cams and the EVA portraits' fill lights too.
    /// </summary>
    private static void UpdateCrewPortraits()
    {
        CrewPortraitPanel.Update();
        if (GameSettings.ShowCrewPortraitCameras())
            CrewPortraitPanel.SubmitFaceCamFillLights();
    }

    /// <summary>A portrait viewport's scene, tone mapped as the window's is (last frame's data), into the image the panel shows.</summary>
    private static void RecordCrewPortraitComposite(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        if (!_portraitComposites.TryGetValue(inViewport, out var composite)) return;
        inViewport.MainTarget.BeginRendering(inCommandBuffer, default, default);
        SetViewport(inCommandBuffer);
        composite.Render(inCommandBuffer, inFrameIndex, TonemapData);
        inViewport.MainTarget.EndRendering(inCommandBuffer);
    }
}
