/*
 * Keeps the camera's position and orientation, builds its reverse-Z projection and view matrices,
 * and converts points between ECL, Ego (camera-centred with ECL axes), clip, NDC and screen space.
 * Changes to field of view, orthographic mode, half height or framebuffer size call
 * UpdateProjection, which caches the projection and its inverse. OnFrame then refreshes the nearby
 * body, applies the altitude clamp, builds the view matrices from rotation alone and extracts the
 * frustum planes. The conversion, picking and culling methods read these cached matrices and
 * planes, so they reflect the state as of the last OnFrame. While a target is followed, the
 * camera's position is stored as an offset from that target and, unless NoRotation is set, in the
 * target's body-fixed frame.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Input;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN
{
    /// <summary>
    /// Transform3D whose position may be tied to a followed object, and which caches its matrices
    /// and frustum planes for every other system to read.
    /// </summary>
    public class Camera : Transform3D
    {
        /// <summary>
        /// Returns the live array, not a copy: six normalized planes in the order left, right,
        /// bottom, top, then the two depth planes. Its contents are overwritten on each OnFrame.
        /// </summary>
        public floatPlane[] FrustumPlanesEgo { get => _frustumPlanesEgo; }

        /// <summary>
        /// Gets the Model-View-Projection pair shared by both simulation and rendering world.
        /// </summary>
        public ViewProjection MVP { get => _vp; }

        /// <summary>
        /// Its projection part is set by UpdateProjection; its view and viewProjection parts are
        /// set by OnFrame.
        /// </summary>
        public ViewProjection VPInv { get => _vpInv; }

        // --- Updated at Frustum Culling Phase ---

        private ViewProjection _vp = new();

        private ViewProjection _vpInv = new();

        // Frustum Planes float
        // This frustum is being updated while rendering
        private floatPlane[] _frustumPlanesEgo = new floatPlane[6];

        // Frustum Planes
        // This frustum is being updated for CPU because of float32 race condition weirdness
        private doublePlane[] _frustumPlanesEgoD = new doublePlane[6];

        /// <summary>
        /// Shared by the perspective and the orthographic projection.
        /// </summary>
        private const float NEAR_PLANE = 0.1f;
        /// <summary>
        /// StarPlane and FarPlane both return this value; it is the far distance for the
        /// perspective projection only.
        /// </summary>
        private const float FAR_PLANE = 1.4959786e+11f; // Make sure planets is not further then earth - sun distance

        /// <summary>
        /// Far distance used only when the orthographic projection is built.
        /// </summary>
        private const float ORTHO_FAR_PLANE = 50000f;
        /// <summary>
        /// Lower bound that SetOrthoHalfHeight applies before storing a value.
        /// </summary>
        private const float MINIMUM_ORTHO_HALF_HEIGHT = 0.01f;

        /// <summary>
        /// Bounds in degrees applied by ChangeFieldOfView only; SetFieldOfView stores its argument
        /// without clamping.
        /// </summary>
        public const int MINIMUM_FOV = 15;
        public const int MAXIMUM_FOV = 120;
        /// <summary>
        /// Metres above the terrain, used by ClampCamera as the lowest allowed altitude.
        /// </summary>
        public const double MINIMUM_ALTITUDE = 0.5;

        public float NearPlane { get => NEAR_PLANE; }
        public float FarPlane { get => FAR_PLANE; }

        /// <summary>
        /// Rewritten by UpdateNearbyCelestial on every OnFrame; it is null when no body's sphere of
        /// influence contains the camera.
        /// </summary>
        public Celestial? NearbyCelestial { get; set; }

        /// <summary>
        /// When non-null, LocalPosition is an offset from this target rather than an absolute ECL
        /// position.
        /// </summary>
        private IFollowable? _following;
        private WreckageMarker? _wreckageMarker;

        // Distance to Nearby Celestial's Location center.
        // Use this for checking for transit state!
        public double DistanceToNearbyCelestialKm = 0;
        // Distance to Nearby Celestial's Surface mean.
        // Use this for checking under impact state!
        public double DistanceToNearbyCelestialSurfaceMeanKm = 0;
        /// <summary>
        /// Kilometres above the terrain below the camera: the distance to the mean surface minus
        /// the terrain height. It is 0 when there is no nearby body.
        /// </summary>
        public double CurrentAltitudeKm = 0;
        /// <summary>
        /// Terrain height in metres along the direction from the body's centre to the camera; it is
        /// converted to kilometres only when altitude is derived.
        /// </summary>
        public double NearbyCelestialTerrainHeight = 0;

        /// <summary>
        /// Set by the constructor and by Resize. Every screen-to-NDC and NDC-to-screen conversion
        /// divides or scales by it.
        /// </summary>
        public int2 FramebufferSize;
        /// <summary>
        /// Width divided by height in float. A zero height gives a non-finite ratio, which then
        /// enters the projection.
        /// </summary>
        public float AspectRatio;
        /// <summary>
        /// Set by SetFollow, cleared by Unfollow, flipped by ToggleTidalLocking and saved with the
        /// camera. Within this class it is only read by its getter.
        /// </summary>
        private bool _tidalLocking = false;

        /// <summary>
        /// Picks the orthographic or perspective projection in UpdateProjection and the ray
        /// construction in ScreenToEgoRay.
        /// </summary>
        private bool _orthographic;

        /// <summary>
        /// Vertical field of view in radians. It is passed to the perspective projection and
        /// divided into the framebuffer height in GetPixelsPerRadian.
        /// </summary>
        private float _fovRadians = 0.87266463f; // 50 degrees
        /// <summary>
        /// Half of the orthographic view height in world units; the width is this times 2 times
        /// AspectRatio.
        /// </summary>
        private float _orthoHalfHeight = 10f;
        /// <summary>
        /// When true, a followed target's rotation affects neither the stored offset nor
        /// WorldRotation, so the camera keeps ECL-aligned axes.
        /// </summary>
        public bool NoRotation = false;


        /// <summary>
        /// Only the projection is ready after construction; the view matrices and frustum planes
        /// keep their default values until the first OnFrame.
        /// </summary>
        public Camera(
            int2 framebufferSize)
        {
            FramebufferSize = framebufferSize;
            AspectRatio = (float)(framebufferSize.X) / framebufferSize.Y;

            UpdateProjection();
        }

        /// <summary>
        /// View-space axes: the camera looks along -Z, with +X to the right and +Y up.
        /// </summary>
        public static double3 ForwardView { get => -double3.UnitZ; } // Camera points down negative z-axis
        public static double3 RightView { get => double3.UnitX; }
        public static double3 UpView { get => double3.UnitY; }

        /// <summary>
        /// Transform's the Camera's View Forward (-Z Axis) to ECL by Camera's LocalRotation.
        /// </summary>
        /// <returns></returns>
        public double3 GetForwardEcl()
        {
            // Uses WorldRotation, so a parent's rotation is included unless NoRotation is set.
            return ForwardView.Transform(WorldRotation);
        }

        /// <summary>
        /// Transform's the Camera's View Right (X Axis) to ECL by Camera's LocalRotation.
        /// </summary>
        /// <returns></returns>
        public double3 GetRightEcl()
        {
            return RightView.Transform(WorldRotation);
        }

        /// <summary>
        /// Transform's the Camera's View Up (Y Axis) to ECL by Camera's LocalRotation.
        /// </summary>
        /// <returns></returns>
        public double3 GetUpEcl()
        {
            return UpView.Transform(WorldRotation);
        }

        /// <summary>
        /// Built from LocalRotation rather than WorldRotation, so a parent's rotation is not part
        /// of the view matrix that OnFrame derives from it.
        /// </summary>
        public doubleQuat Ego2View => LocalRotation.Inverse();

        /// <summary>
        /// The offset from the followed target in ECL axes; with no target it is simply
        /// LocalPosition.
        /// </summary>
        public double3 PositionCce
        {
            get
            {
                // Orbit Rotation Lock Hack over the camera
                if (!NoRotation && _following is IFollowable followable)
                {
                    // LocalPosition is stored in the target's body-fixed frame, so turning it by
                    // the body's current rotation makes the camera orbit along as the body spins.
                    return LocalPosition.Transform(followable.GetBodyFixed2Ecl());
                }
                else
                {
                    return LocalPosition;
                }
            }
            set
            {
                // Orbit Rotation Lock Hack over the camera
                if (!NoRotation && _following is IFollowable followable)
                {
                    // Applies the inverse of the getter's rotation, so writing and then reading
                    // the value returns it unchanged.
                    LocalPosition = value.Transform(followable.GetBodyFixed2Ecl().Inverse());
                }
                else
                {
                    LocalPosition = value;
                }
            }
        }

        // Getter + Setter are important!
        public override double3 PositionEcl
        {
            get
            {
                // Recomputed on every read from the target's current position, so the camera moves
                // along with the target without being updated itself.
                if (_following != null)
                {
                    return _following.GetPositionEcl() + PositionCce;
                }
                return base.PositionEcl;
            }
            set
            {
                if (_following != null)
                {
                    // Only the offset is stored, so later motion of the target carries the camera
                    // with it.
                    PositionCce = value - _following.GetPositionEcl();
                }
                else
                {
                    base.PositionEcl = value;
                }
            }
        }

        /// <summary>
        /// Without a parent, or with NoRotation set, the world rotation equals LocalRotation.
        /// </summary>
        public override doubleQuat WorldRotation
        {
            get
            {
                // Orbit Rotation Lock
                if (!NoRotation && Parent != null)
                {
                    // Composes the parent's world rotation with the local one, so the camera turns
                    // together with its parent.
                    return Parent.WorldRotation * LocalRotation;
                }
                return LocalRotation;
            }
            set
            {
                if (!NoRotation && Parent != null)
                {
                    // Undoes the parent's rotation before storing, so the getter's product gives
                    // back the value that was written.
                    LocalRotation = doubleQuat.Inverse(Parent.WorldRotation) * value;
                }
                else
                {
                    LocalRotation = value;
                }
            }
        }

        /// <summary>
        /// The translation is given in ECL axes. While following with NoRotation off, it is turned
        /// into the target's body-fixed frame.
        /// </summary>
        public override void Translate(double3 translation)
        {
            // Keeps LocalPosition in the same frame that PositionCce reads, so the move lands in
            // the ECL direction that was asked for.
            if (!NoRotation && _following is IFollowable followable)
            {
                LocalPosition += translation.Transform(followable.GetBodyFixed2Ecl().Inverse());
            }
            else
            {
                LocalPosition += translation;
            }
        }

        // Converts direction vectors from LookAt (Column-Major) to Quaternion (Row-Major)
        public static doubleQuat LookAtRotation(double3 forwardEcl, double3 upEcl)
        {
            // Builds an orthonormal basis from the forward and up vectors; upEcl must not be
            // parallel to forwardEcl, or the cross product is zero. Example: forward (0,0,-1) and
            // up (0,1,0) give right (1,0,0) and up (0,1,0), so the result is the identity
            // rotation.
            var forward = double3.Normalize(forwardEcl);

            var right = double3.Cross(forward, upEcl).Normalized();

            var up = double3.Cross(right, forward).Normalized();
            // The rows hold the camera's right, up and backward axes; the third row is -forward
            // because the view looks down -Z.
            var rotation = doubleQuat.CreateFromRotationMatrix(new double4x4(
                    right.X, right.Y, right.Z, 0,
                    up.X, up.Y, up.Z, 0,
                    -forward.X, -forward.Y, -forward.Z, 0,
                    0, 0, 0, 1
                ));
            return rotation;
        }

        public void LookAt(double3 position, double3 target, double3 up)
        {
            // Sets the position first, because the second overload measures the direction from
            // PositionEcl.
            PositionEcl = position;
            LookAt(target, up);
        }

        /// <summary>
        /// Orient the LocalRotation to look at target
        /// </summary>
        /// <param name="target"></param>
        public void LookAt(double3 target, double3 up)
        {
            // Writes LocalRotation directly, so with a parent and NoRotation off, the resulting
            // WorldRotation also includes the parent's rotation.
            LocalRotation = LookAtRotation(target - PositionEcl, up);
        }

        // Coordinate Utils
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 EgoToEcl(double3 posEgo)
        {
            // Ego space differs from ECL only by the camera's position, so this and EclToEgo are
            // just an addition and a subtraction, with no rotation.
            return posEgo + PositionEcl;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionEgo(IPosition position) => EclToEgo(position.GetPositionEcl());

        public double3 EclToEgo(double3 posEcl)
        {
            posEcl -= PositionEcl;
            return posEcl;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetVelocityEgo(IVelocity astronomical)
        {
            double3 vel = astronomical.GetVelocityEcl();
            // Makes the velocity relative to the followed target when that target exposes a
            // velocity; otherwise the absolute ECL velocity is returned.
            if (_following is IVelocity velocity)
            {
                vel -= velocity.GetVelocityEcl();
            }
            return vel;
        }

        // ---

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 GetPositionScreen(Astronomical astronomical) => EclToScreen(astronomical.GetPositionEcl());

        // ---  To be Deprecated
        /// <summary>
        /// It transforms object's coordinates from Model space (Ego) to View space.
        /// The whole point of using this space is to simplify lighting and shading calculations at the graphic pipeline.
        /// Note: It uses Single precision floating point which will have an alignment errors if too far from origin.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3 EgoToView(double3 posEgo) => posEgo.Pack().Transform(_vp.view);

        /// <summary>
        /// Warning: Translation Drifts.
        /// View Space Position to Clip Space
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double4 EgoToClipDouble(double3 posEgo) => new double4(posEgo, 1).Transform(_vp.viewProjection.Unpack());

        /// <summary>
        /// Packs the position to float before the transform, so its precision is that of float.
        /// </summary>
        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public float4 EgoToClip(double3 posEgo) => new float4(posEgo.Pack(), 1).Transform(_vp.viewProjection);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float4 EgoToClip(float3 posEgo) => new float4(posEgo, 1).Transform(_vp.viewProjection);
        // --- End of To be Deprecated

        // Get Normalized Device Coordinate Space
        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public float3 EgoToNdc(double3 posEgo)
        {
            // Clip space followed by the divide by W.
            var posClip = EgoToClip(posEgo);
            return ClipToNdc(posClip);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3 EgoToNdc(float3 posEgo)
        {
            var posClip = EgoToClip(posEgo);
            return ClipToNdc(posClip);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 EgoToNdcDouble(double3 posEgo)
        {
            var posClip = EgoToClipDouble(posEgo);
            return ClipToNdc(posClip);
        }

        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public double3 NdcToEgo(float3 posNdc)
        {
            // Unprojects with the inverse view-projection and divides by W, which gives a point
            // relative to the camera with ECL axes.
            var posClip = new float4(posNdc, 1).Transform(_vpInv.viewProjection);
            var posView = posClip.Unpack();
            posView /= posView.W; // Perspective divide
            return new double3(posView.X, posView.Y, posView.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 NdcToEgo(double3 posNdc)
        {
            var posClip = new double4(posNdc, 1).Transform(_vpInv.viewProjection.Unpack());
            posClip /= posClip.W; // Perspective divide
            return new double3(posClip.X, posClip.Y, posClip.Z);

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double2 EclToScreenDouble(double3 posEcl, bool ignoreBehind = true)
        {
            // Subtracts the camera position in double before any packing to float, which keeps
            // nearby points precise.
            double3 posEgo = EclToEgo(posEcl);
            return EgoToScreenDouble(posEgo, ignoreBehind);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 EclToScreen(double3 posEcl, bool ignoreBehind = true)
        {
            double3 posEgo = EclToEgo(posEcl);
            return EgoToScreen(posEgo, ignoreBehind);
        }

        /// <summary>
        /// With ignoreBehind set, a point whose dot product with the forward axis is negative
        /// returns (NaN, NaN), so callers must check for NaN before drawing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 EgoToScreen(double3 posEgo, bool ignoreBehind = true)
        {
            // Check behind
            if (ignoreBehind && double3.Dot(posEgo, GetForwardEcl()) < 0)
                return new float2(float.NaN, float.NaN);

            float3 posNdc = EgoToNdc(posEgo);
            return NdcToScreen(posNdc);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 EgoToScreen(float3 posEgo, bool ignoreBehind = true)
        {
            // Check behind
            if (ignoreBehind && float3.Dot(posEgo, GetForwardEcl().Pack()) < 0)
                return new float2(float.NaN, float.NaN);

            float3 posNdc = EgoToNdc(posEgo);
            return NdcToScreen(posNdc);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double2 EgoToScreenDouble(double3 posEgo, bool ignoreBehind = true)
        {
            // Check behind
            if (ignoreBehind && double3.Dot(posEgo, GetForwardEcl()) < 0)
                return new double2(double.NaN, double.NaN);

            double3 posNdc = EgoToNdcDouble(posEgo);
            return NdcToScreen(posNdc);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ClipToNdc(float4 posClip)
        {
            // A W of 0, for a point in the camera's own plane, makes the result non-finite.
            posClip /= posClip.W; // Perspective divide
            return new float3(posClip.X, posClip.Y, posClip.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double3 ClipToNdc(double4 posClip)
        {
            posClip /= posClip.W; // Perspective divide
            return new double3(posClip.X, posClip.Y, posClip.Z);

        }

        // Screen Space
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float2 NdcToScreen(float3 positionNdc)
        {
            // Maps NDC -1..1 to 0..size on each axis with no Y flip. Example: an X of 0 with a
            // width of 1920 gives 960, and a Y of -1 gives 0.
            var posScreen = new float2(
                (positionNdc.X + 1.0f) * 0.5f * FramebufferSize.X,
                (positionNdc.Y + 1.0f) * 0.5f * FramebufferSize.Y);
            return posScreen;
        }

        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public double2 NdcToScreen(double3 positionNdc)
        {
            var posScreen = new double2(
                (positionNdc.X + 1.0) * 0.5 * FramebufferSize.X,
                (positionNdc.Y + 1.0) * 0.5 * FramebufferSize.Y);
            return posScreen;
        }

        // Converts screen coordinates to NDC (Normalized Device Coordinates)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float3 ScreenToNdc(float2 positionScreen, float zNdc)
        {
            // Inverse of NdcToScreen. Example: an X of 480 with a width of 1920 gives 2*480/1920 -
            // 1 = -0.5; Z is passed through unchanged.
            var posNdc = new float3(
                2.0f * positionScreen.X / FramebufferSize.X - 1.0f,
                2.0f * positionScreen.Y / FramebufferSize.Y - 1.0f,
                zNdc);
            return posNdc;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 ScreenToNdc(double2 positionScreen, double zNdc)
        {
            var posNdc = new double3(
                2.0 * positionScreen.X / FramebufferSize.X - 1.0,
                2.0 * positionScreen.Y / FramebufferSize.Y - 1.0,
                zNdc);
            return posNdc;
        }
        public bool Orthographic => _orthographic;

        public void SetFieldOfView(float fovDegrees)
        {
            // Converts degrees to radians with no range clamp and rebuilds the projection.
            _fovRadians = (float)(fovDegrees * 0.0174532925199432957692369079); // Degrees to Radians
            UpdateProjection();
        }

        public void SetOrthographic(bool enabled)
        {
            // Returns early so an unchanged mode does not rebuild the projection.
            if (_orthographic == enabled)
            {
                return;
            }

            _orthographic = enabled;
            UpdateProjection();
        }

        public void SetOrthoHalfHeight(float halfHeight)
        {
            // Clamps before comparing, so any value below the minimum counts as the minimum.
            halfHeight = Math.Max(halfHeight, MINIMUM_ORTHO_HALF_HEIGHT);
            if (halfHeight == _orthoHalfHeight)
            {
                return;
            }

            _orthoHalfHeight = halfHeight;
            // While in perspective mode the value is only stored; it takes effect when
            // orthographic mode is turned on, because that rebuilds the projection.
            if (_orthographic)
            {
                UpdateProjection();
            }
        }

        /// <summary>
        /// Visible when the camera lies above the location's local horizon, meaning the direction
        /// to the camera is on the same side as the radial direction from the body's centre. The
        /// test uses the sphere's radial direction, not the slope of the terrain.
        /// </summary>
        public bool IsVisibleTo(double3 locationPositionCce, Celestial celestial)
        {
            double3 surfacePositionEcl =
                celestial.GetSurfacePositionEclFromCce(locationPositionCce, false);

            double3 planetToCamera = PositionEcl - surfacePositionEcl;
            double3 planetToCameraDir = double3.Normalize(planetToCamera);
            double3 planetToSurfaceDir = double3.Normalize(
                surfacePositionEcl - celestial.GetPositionEcl());
            double localHorizon = double3.Dot(planetToSurfaceDir, planetToCameraDir);

            return localHorizon > 0; /* Exactly 0.0-degree. */
        }

        public void ChangeFieldOfView(float change) // degrees
        {
            // Convert current FoV to degrees
            double degrees = _fovRadians * (180.0 /*Degrees*/ / Math.PI);

            // Example: the initial 50° plus a change of 100 gives 150, which is clamped to 120.
            degrees += change;

            // Clamp the FoV to a reasonable range
            degrees = Math.Clamp(degrees, MINIMUM_FOV, MAXIMUM_FOV);

            _fovRadians = (float)(
                degrees * 0.0174532925199432957692369079 // Degrees to Radians
                );

            UpdateProjection();
        }

        public void Resize(int2 newSize)
        {
            // Updates the size and aspect ratio used by the projection and by every screen
            // conversion.
            FramebufferSize = newSize;
            AspectRatio = (float)(FramebufferSize.X) / FramebufferSize.Y;

            UpdateProjection();
        }

        public void UpdateProjection()
        {
            // Only the projection and its inverse change here; the combined view-projection is
            // formed in OnFrame, so a change shows up in the conversions after the next OnFrame.
            if (_orthographic)
            {
                _vp.projection = ReverseDepthBufferUtils.CreateOrthographicReverseZ(
                    _orthoHalfHeight * 2f * AspectRatio,
                    _orthoHalfHeight * 2f,
                    NearPlane,
                    ORTHO_FAR_PLANE);
            }
            else
            {
                _vp.projection = ReverseDepthBufferUtils.CreatePerspectiveFieldOfViewReverseZ(
                    _fovRadians,
                    AspectRatio,
                    NearPlane,
                    FarPlane);
            }

            // Precalculate Inverse-View Projection Matrix (only when updated)
            var invert = float4x4.Invert(_vp.projection, out _vpInv.projection);
            // Stops with an exception rather than keeping a projection that has no inverse, since
            // unprojection and picking depend on that inverse.
            if (!invert) throw new Exception("Tried to assign non-invertible projection matrix");
        }

        /// <summary>
        /// The order matters: first the nearby body and distances, then the altitude clamp, then
        /// the matrices. The view matrix holds rotation only, because Ego space is already centred
        /// on the camera.
        /// </summary>
        public void OnFrame(double dt)
        {
            UpdateNearbyCelestial();
            ClampCamera();

            float4x4 view; float4x4 viewInv;

            doubleQuat ego2View = Ego2View;
            // The rotation is packed to a float quaternion, because the matrices are in float.
            view = float4x4.CreateFromQuaternion(floatQuat.Pack(ref ego2View));

            doubleQuat view2Ego = ego2View.Inverse();
            viewInv = float4x4.CreateFromQuaternion(floatQuat.Pack(ref view2Ego));

            _vp.view = view;
            // Points are transformed as row vectors, so view followed by projection is the product
            // view * projection.
            _vp.viewProjection = view * _vp.projection;

            _vpInv.view = viewInv;
            // The inverse of view * projection is the inverse projection times the inverse view,
            // so the factors appear in reverse order.
            _vpInv.viewProjection = _vpInv.projection * viewInv;

            // Recalculate Frustum Planes
            ExtractFrustumPlanesEgo();
        }

        /// <summary>
        /// The body whose sphere of influence holds the camera (the innermost, through the system's
        /// nearby search), and the camera's distances to its centre, mean surface and terrain.
        /// </summary>
        private void UpdateNearbyCelestial()
        {
            // Searches with an unlimited distance; only the predicate, being inside a body's
            // sphere of influence, narrows the candidates.
            NearbyCelestial = Universe.CurrentSystem?.GetNearbyAstronomical(this,
                body => body is Celestial celestial && celestial.GetPositionCce(this).Length() < celestial.SphereOfInfluence,
                double.PositiveInfinity) as Celestial;
            if (NearbyCelestial == null)
            {
                // Zeroes all four values so nothing from the previous body is left over.
                DistanceToNearbyCelestialKm = DistanceToNearbyCelestialSurfaceMeanKm = CurrentAltitudeKm = NearbyCelestialTerrainHeight = 0;
                return;
            }

            double3 positionCce = NearbyCelestial.GetPositionCce(this);
            // Positions are in metres; both distances are converted to kilometres here.
            DistanceToNearbyCelestialKm = positionCce.Length() * Constants.METER_TO_KILOMETER;
            DistanceToNearbyCelestialSurfaceMeanKm = (positionCce.Length() - NearbyCelestial.MeanRadius) * Constants.METER_TO_KILOMETER;
            NearbyCelestialTerrainHeight = NearbyCelestial.GetTerrainHeightFromDirCce(positionCce.Normalized(), true);
            // Example: a distance of 6,371,500 m to the centre with a mean radius of 6,371,000 m
            // gives 0.5 km; with 200 m of terrain, the altitude is 0.3 km.
            CurrentAltitudeKm = DistanceToNearbyCelestialSurfaceMeanKm - NearbyCelestialTerrainHeight * Constants.METER_TO_KILOMETER;
        }

        private void ExtractFrustumPlanesEgo()
        {
            // Each plane comes from the matrix columns (M14, M24, M34, M44 form the W column),
            // which matches the row-vector convention used in OnFrame.
            float4x4 vp = _vp.viewProjection;

            _frustumPlanesEgo[0] = new floatPlane(vp.M14 + vp.M11, vp.M24 + vp.M21, vp.M34 + vp.M31, vp.M44 + vp.M41); // Left  = clip.x ≥ -clip.w
            _frustumPlanesEgo[1] = new floatPlane(vp.M14 - vp.M11, vp.M24 - vp.M21, vp.M34 - vp.M31, vp.M44 - vp.M41); // Right = clip.x ≤ clip.w
            _frustumPlanesEgo[2] = new floatPlane(vp.M14 + vp.M12, vp.M24 + vp.M22, vp.M34 + vp.M32, vp.M44 + vp.M42); // Bottom = clip.y ≥ -clip.w
            _frustumPlanesEgo[3] = new floatPlane(vp.M14 - vp.M12, vp.M24 - vp.M22, vp.M34 - vp.M32, vp.M44 - vp.M42); // Top = clip.y ≤ clip.w

            // VVVVV REVERSE-Z VVVVV
            _frustumPlanesEgo[4] = new floatPlane(vp.M13, vp.M23, vp.M33, vp.M43);                                     // Near = clip.z ≤ clip.w
            // Index 4 uses the third column alone and index 5 uses the W column minus the third
            // column; IsPointWithinFov relies on this order.
            _frustumPlanesEgo[5] = new floatPlane(vp.M14 - vp.M13, vp.M24 - vp.M23, vp.M34 - vp.M33, vp.M44 - vp.M43); // Far = clip.z ≥ 0

            // Normalizing makes DotCoordinate a signed distance in world units, so the radius
            // tests compare like with like. A double copy is kept for the point tests.
            for (int i = 0; i < 6; ++i)
            {
                _frustumPlanesEgo[i] = floatPlane.Normalize(_frustumPlanesEgo[i]);

                _frustumPlanesEgoD[i] = new doublePlane(
                    _frustumPlanesEgo[i].Normal.Unpack(),
                    _frustumPlanesEgo[i].D);
            }
        }

        // "Outside Frustum" means completely outside the frustum
        public bool IsPointOutsideFrustum(double3 positionEgo)
        {
            // A point is outside as soon as it lies on the negative side of any one plane.
            foreach (var plane in _frustumPlanesEgoD)
            {
                double dist = doublePlane.DotCoordinate(plane, positionEgo);
                if (dist < 0)
                    return true;
            }
            return false;
        }

        // Checks the side planes only; near and far planes are ignored.
        public bool IsPointWithinFov(double3 positionEgo)
        {
            // Points on the far side of the plane at index 4 are rejected before the side planes
            // are tested.
            double3 viewDir = -_frustumPlanesEgoD[4].Normal;
            if (double3.Dot(viewDir, positionEgo) < 0)
                return false;

            // The bound Length - 2 skips indices 4 and 5, so only the left, right, bottom and top
            // planes are tested.
            for (int i = 0; i < _frustumPlanesEgoD.Length - 2; ++i)
            {
                var plane = _frustumPlanesEgoD[i];
                double dist = doublePlane.DotCoordinate(plane, positionEgo);
                if (dist < 0)
                    return false;
            }
            return true;
        }

        // Accounting objects that are only partly outside the frustum by using radius.
        public bool IsSphereOutsideFrustum(double3 positionEgo, double radius)
        {
            // Packs the position to float and tests it against the float planes; the sphere is
            // outside only when its centre is more than one radius behind some plane.
            var posD = float3.Pack(positionEgo);

            foreach (var plane in _frustumPlanesEgo)
            {
                float dist = floatPlane.DotCoordinate(plane, posD);
                if (dist < -radius) // Now properly culling even when parts of spheroid is outside.
                    return true;
            }
            return false;
        }

        public bool IsSphereOutsideFov(double3 positionEgo, double radius)
        {
            var posD = float3.Pack(positionEgo);

            // Same radius test as IsSphereOutsideFrustum, but limited to the four side planes.
            for (int i = 0; i < _frustumPlanesEgo.Length - 2; ++i)
            {
                floatPlane plane = _frustumPlanesEgo[i];
                float dist = floatPlane.DotCoordinate(plane, posD);
                if (dist < -radius)
                    return true;
            }
            return false;
        }

        public double DistanceTo(double3 positionEcl) => double3.Distance(PositionEcl, positionEcl);

        public void SetPosition(double3 celestialPosition) => SetPosition(celestialPosition.X, celestialPosition.Y, celestialPosition.Z);

        /// <summary>
        /// Commits Following Alerts as an On-Screen TimedAlert.
        /// </summary>
        public void AlertFollowing()
        {
            // True when no target is set, in which case no alert is shown.
            var followingCamera = _following == null;
            if (followingCamera)
            {
                return;
            }

            TimedAlert.Create($"Following {_following!.Id}", Color.Cyan, 3d);
        }

        public void FollowWreckage(Vehicle destroyedVehicle, VehicleDestructionCause cause)
        {
            // The marker is stored after SetFollow, because SetFollow clears _wreckageMarker.
            var wreckageMarker = new WreckageMarker(destroyedVehicle, cause);
            SetFollow(wreckageMarker, false, true, true);
            _wreckageMarker = wreckageMarker;
        }

        /// <summary>
        /// Sets the camera to follow a target object.
        /// </summary>
        /// <param name="target">Point Mass Object to follow.</param>
        /// <param name="tidalLocking">Wether or not to rotate relative to target's rotations.</param>
        /// <param name="changeControl">Wether or not to change player (inputs).</param>
        /// <param name="alert">Wether or not to commit user alerts.</param>
        public void SetFollow(IFollowable target, bool tidalLocking, bool changeControl = true, bool alert = true)
        {
            // Any earlier wreckage marker is cleared; FollowWreckage sets it again after this call
            // returns.
            _wreckageMarker = null;

            // Compared before _following is replaced, so the alert fires only when the target
            // changes.
            var differentTargets = _following != target;
            // move camera relative to the target's size
            double3 offset = (float)target.MeanRadius * 2.5 * GetForwardEcl();
            _following = target;
            // Set after _following is assigned, so the PositionEcl setter stores the result as an
            // offset from the new target.
            PositionEcl = target.GetPositionEcl() + offset;

            _tidalLocking = tidalLocking;
            if (differentTargets && alert)
                AlertFollowing();

            if (!changeControl) return;

            // A target that is not a Vehicle leaves no controlled vehicle.
            Program.ControlledVehicle = target as Vehicle;
        }

        /// <summary>
        /// Stop following, keeps the absolute position constant.
        /// </summary>
        /// <param name="changeControl">Whether or not to change inputs.</param>
        public void Unfollow(bool changeControl = true)
        {
            // Read while still following, so after the target is cleared the same absolute
            // position is written back as a plain ECL position.
            var currentPosition = PositionEcl;
            _following = null;
            _wreckageMarker = null;
            PositionEcl = currentPosition;
            _tidalLocking = false;

            if (changeControl) Program.ControlledVehicle = null;
        }

        /// <summary>
        /// Skipped while the editor is open. It uses Program's nearby body and altitude rather than
        /// this camera's own fields.
        /// </summary>
        public void ClampCamera()
        {
            if (Program.Editor != null)
            {
                return;
            }

            var nearbyCelestial = Program.GetNearbyCelestial();
            double currentAltitudeMeters = Program.GetCurrentAltitudeKm() * Constants.KILOMETER_TO_METER;
            if (nearbyCelestial == null)
            {
                return;
            }

            // Example: an altitude of 0.3 m is below the 0.5 m minimum, so the camera is raised to
            // 0.5 m above the surface point directly below it.
            if (currentAltitudeMeters > MINIMUM_ALTITUDE) // In meters
            {
                return;
            }

            // Radial direction from the body's centre to the camera; the camera moves only along
            // this line.
            double3 celestialForward = nearbyCelestial.GetPositionCce(this).Normalized();
            double3 surfacePoint = nearbyCelestial.GetSurfacePositionEclFromDirCce(celestialForward);
            double3 minCameraPos = surfacePoint + celestialForward * MINIMUM_ALTITUDE;
            PositionEcl = minCameraPos;
        }

        public IFollowable? Following { get => _following; }
        public bool TidalLocking { get => _tidalLocking; }
        /// <summary>
        /// The star plane uses the same distance as the perspective far plane.
        /// </summary>
        public float StarPlane { get => FAR_PLANE; }

        /// <summary>
        /// Applies only while following a Celestial. The camera is placed along the radial line
        /// through its current direction, then KeepOrbitView updates the orbit view so it agrees
        /// with the new position.
        /// </summary>
        public void SetAltitude(double value, DistanceUnit unit)
        {
            if (_following is not Celestial celestial)
            {
                Log.Error("Not following celestial to set altitude");
                return;
            }
            double3 celestialForward = celestial.GetPositionCce(this).Normalized();
            double3 surfacePoint = celestial.GetSurfacePositionEclFromDirCce(celestialForward);

            double altitudeInMeters = DistanceReference.ToMeters(value, unit);
            double3 newPosition = surfacePoint + celestialForward * altitudeInMeters;
            SetPosition(newPosition);
            KeepOrbitView();
        }

        /// <summary>
        /// The orbit camera places itself from the followed object's OrbitView each frame: this
        /// writes the view (in the frame the orbit controller uses) that keeps the camera where it
        /// was put.
        /// </summary>
        private void KeepOrbitView()
        {
            // Expresses the offset in the orbit view's frame (ECL axes for Stars, otherwise
            // body-fixed) and stores it as spherical angles. Example: an offset of (0,0,d) gives
            // an elevation of π/2 and an azimuth of 0, and a distance of 2.5 mean radii gives a
            // DistancePower of 2.5.
            if (_following is not { } target) return;
            OrbitView view = target.OrbitView;
            doubleQuat frame2Ecl = view.ReferenceFrame == CameraReferenceFrame.Stars ? doubleQuat.Identity : target.GetBodyFixed2Ecl();
            double3 offset = (PositionEcl - target.GetPositionEcl()).Transform(frame2Ecl.Inverse());
            double distance = offset.Length();
            view.Azimuth = Math.Atan2(offset.Y, offset.X);
            view.Elevation = Math.Asin(offset.Z / distance);
            view.DistancePower = distance / target.MeanRadius;
        }

        public double3 ScreenToEgoNearPlane(float2 inScreenPosition)
        {
            // Uses an NDC Z of 1, the near plane under reverse-Z, then unprojects with the inverse
            // view-projection and divides by W, giving a point in Ego space.
            int2 framebufferSize = FramebufferSize;
            (int w, int h) = (framebufferSize.X, framebufferSize.Y);
            double2 size = new double2(w, h);

            // NDC (-1 to 1)
            double xNdc = 2.0f * inScreenPosition.X / size.X - 1.0f;
            double yNdc = 2.0f * inScreenPosition.Y / size.Y - 1.0f;
            var ndcNearPlane = new double4(xNdc, yNdc, 1 /* Near */, 1);

            // Clip space
            double4 ndcPosEgo = ndcNearPlane.Transform(_vpInv.viewProjection.Unpack());
            ndcPosEgo /= ndcPosEgo.W;
            return new double3(ndcPosEgo.X, ndcPosEgo.Y, ndcPosEgo.Z);
        }

        public double3 ScreenToEgoNearPlane(double2 inScreenPosition)
        {
            int2 framebufferSize = FramebufferSize;
            (int w, int h) = (framebufferSize.X, framebufferSize.Y);
            double2 size = new double2(w, h);

            // NDC (-1 to 1)
            double xNdc = 2.0 * inScreenPosition.X / size.X - 1.0;
            double yNdc = 2.0 * inScreenPosition.Y / size.Y - 1.0;
            var ndcNearPlane = new double4(xNdc, yNdc, 1 /* Near */, 1);

            // Clip space
            double4 ndcPosEgo = ndcNearPlane.Transform(_vpInv.viewProjection.Unpack());
            ndcPosEgo /= ndcPosEgo.W;
            return new double3(ndcPosEgo.X, ndcPosEgo.Y, ndcPosEgo.Z);
        }

        public Ray ScreenToEgoRay(float2 inScreenPosition)
        {
            // In perspective mode the ray starts at the Ego origin, where the camera is, and
            // passes through the pixel's point on the near plane.
            double3 nearPlanePos = ScreenToEgoNearPlane(inScreenPosition);
            if (_orthographic)
            {
                return ScreenToEgoRayOrthographic(new double2(inScreenPosition.X, inScreenPosition.Y), nearPlanePos);
            }

            // Calculate local direction
            double3 localDirection = double3.Normalize(new double3(nearPlanePos.X, nearPlanePos.Y, nearPlanePos.Z));

            // Ray uses camera's position and ECL transformed direction
            var worldPosition = new double3(0, 0, 0); // = Position

            return new Ray(worldPosition, localDirection);
        }

        /// <summary>
        /// This is Ego-space ray, as camera is always at the origin in Ego Space. <br/>
        /// In Orthographic mode, the ray starts from the screen position on the near plane and travels forward.
        /// </summary>
        /// <param name="inScreenPosition"></param>
        /// <returns></returns>
        public Ray ScreenToEgoRay(double2 inScreenPosition)
        {
            double3 nearPlanePos = ScreenToEgoNearPlane(inScreenPosition);
            if (_orthographic)
            {
                return ScreenToEgoRayOrthographic(inScreenPosition, nearPlanePos);
            }

            // Calculate local direction
            double3 localDirection = double3.Normalize(new double3(nearPlanePos.X, nearPlanePos.Y, nearPlanePos.Z));

            // Ray uses camera's position and ECL transformed direction
            var worldPosition = new double3(0, 0, 0); // = Position

            return new Ray(worldPosition, localDirection);
        }

        /// <returns>Returns ray with origin relative to screen position. Starts from <paramref name="inScreenPosition"/> and travels forward.</returns>
        private Ray ScreenToEgoRayOrthographic(double2 inScreenPosition, double3 nearPlanePos)
        {
            // Unprojects the pixel at NDC Z 0.5 as well, and subtracts the near-plane point to get
            // the forward direction, which is the same for every pixel. The ray starts at the
            // near-plane point.
            int2 framebufferSize = FramebufferSize;
            (int w, int h) = (framebufferSize.X, framebufferSize.Y);
            double2 size = new double2(w, h);

            // NDC (-1 to 1)
            double xNdc = 2.0 * inScreenPosition.X / size.X - 1.0;
            double yNdc = 2.0 * inScreenPosition.Y / size.Y - 1.0;
            // 0.5 z coord makes it so the UnProject method works.
            var ndcNearPlane = new double4(xNdc, yNdc, 0.5, 1);

            // Clip space
            double4 ndcPosEgo = ndcNearPlane.Transform(_vpInv.viewProjection.Unpack());
            ndcPosEgo /= ndcPosEgo.W;

            // Calculate local direction
            double3 localDirection = double3.Normalize(new double3(ndcPosEgo.X, ndcPosEgo.Y, ndcPosEgo.Z) - nearPlanePos);

            return new Ray(nearPlanePos, localDirection);
        }

        /// <summary>
        /// Keeps the altitude reported by Program, places the camera radially above the given
        /// latitude and longitude, then turns it toward the body's centre using its current up
        /// axis.
        /// </summary>
        public void SetLatLon(double latitude, double longitude)
        {
            if (_following is not Celestial celestial)
            {
                Log.Error("Not following celestial to set latitude and longitude");
                return;
            }
            double currentAltitude = Program.CurrentAltitudeKm;
            double3 pointPositionParentEcl = celestial.GetPositionEclFromLatLon(latitude, longitude) - celestial.GetPositionEcl();
            double3 celestialForward = double3.Normalize(pointPositionParentEcl);
            double3 surfacePoint = celestial.GetSurfacePositionEclFromDirCce(celestialForward);

            double altitudeInMeters = DistanceReference.ToMeters(currentAltitude, DistanceUnit.Kilometers);
            double3 newPosition = surfacePoint + celestialForward * altitudeInMeters;
            SetPosition(newPosition);
            KeepOrbitView();

            LookAt(celestial.GetPositionEcl(), GetUpEcl());
        }
        public void SetLocation(string id)
        {
            if (Following is not Celestial celestial)
            {
                Log.Error("no celestial body being followed");
                return;
            }
            if (celestial.GetLocation(id) is not LocationReference location)
            {
                Log.Error($"no location with id '{id}' found");
                return;
            }

            double3 surfacePoint = celestial.GetSurfacePositionEclFromCce(
                location.ForwardCcf.Transform(celestial.GetCcf2Cce()), true);

            SetPosition(surfacePoint);
            // Moves to the location's surface point first, so SetAltitude's radial direction
            // passes through that location before the current altitude is reapplied.
            SetAltitude(Program.CurrentAltitudeKm, DistanceUnit.Kilometers);

            LookAt(celestial.GetPositionEcl(), GetUpEcl());
        }

        public float GetFieldOfView() => _fovRadians;

        /// <summary>
        /// Example: a diameter of 2 at a distance of 1 gives 2·atan(1) = π/2 radians.
        /// </summary>
        public double GetObjectAngularDiameter(double objectDiameter, double distance) => 2 * Math.Atan(objectDiameter / (2 * distance));

        /// Width (px) = Angular Diameter (rad) * Vertical Display Height (px) / FOV (rad)
        private double GetPixelsPerRadian() {
            (_, int verticalDisplay) = FramebufferSize;
            // Linear approximation using the vertical extent. Example: a height of 1080 with a
            // field of view of 0.87266 rad gives about 1237.6 pixels per radian.
            return verticalDisplay / _fovRadians;
        }

        public double GetObjectDiameterPixels(double objectDiameter, double distance)
            => GetObjectAngularDiameter(objectDiameter, distance) *
                GetPixelsPerRadian();


        /// <summary>
        /// We need to manually clamp NaNs as Theoretically :
        /// Nearing Zero (x -> 0) = Become too wide as the denominator shrinks near zero.
        /// When Zero (x = 0) = Undefined. 
        /// </summary>
        public uint GetObjectDiameterWholePixels(double objectDiameter, double distance)
            => (uint)Math.Clamp(Math.Round(GetObjectDiameterPixels(objectDiameter, distance)), 0, uint.MaxValue);


        /// <summary>
        /// Saves LocalPosition and LocalRotation as stored, meaning relative to the target when one
        /// is followed, together with only the target's id.
        /// </summary>
        public CameraData SerializeSave()
        {
            MapController mapController = Program.GetMapController();
            return new CameraData
            {
                CameraMode = Program.MainViewport.Mode,

                PositionValue = LocalPosition,
                RotationValue = LocalRotation,

                Following = Following != null ? new AstronomicalData(Following.Id) : new AstronomicalData(),
                TidalLocking = new BoolReference(TidalLocking),

                MapPreviouslyControlled = mapController.PreviouslyControlledVehicle != null ?
                    new AstronomicalData(mapController.PreviouslyControlledVehicle.Id) : new AstronomicalData(),
                MapInverted = new BoolReference(mapController.Inverted)
            };
        }

        /// <summary>
        /// Clears the target first. SetFollow then places the camera, and the saved LocalPosition
        /// and LocalRotation assigned after it overwrite that placement.
        /// </summary>
        public void DeserializeSave(CameraData cameraData)
        {
            _following = null;
            Viewport mainViewport = Program.MainViewport;
            mainViewport.MapController.Inverted = cameraData.MapInverted;
            mainViewport.MapController.PreviouslyControlledVehicle = Universe.CurrentSystem?.Get(cameraData.MapPreviouslyControlled.Id) as Vehicle;
            Astronomical? following = Universe.CurrentSystem?.Get(cameraData.Following.Id);
            if (following != null)
            {
                // For backwards compatability make false
                SetFollow(following, cameraData.TidalLocking, true, false);
                // The map camera follows the same target, also without an alert.
                mainViewport.MapCamera.SetFollow(following, cameraData.TidalLocking, true, false);
                Program.ControlledVehicle = following as Vehicle;
            }
            LocalPosition = cameraData.PositionValue;
            LocalRotation = cameraData.RotationValue;
            mainViewport.SetCameraMode(cameraData.CameraMode);
            // Rebuilds the matrices and frustum planes at once, so conversions made before the
            // next frame see the loaded state.
            OnFrame(dt: 0); // Update everything else for Launch() calls
        }

        /// <summary>
        /// Moves the followed object's orbit view to the next reference frame that applies to it.
        /// </summary>
        public void NextReferenceFrame()
        {
            // Does nothing when there is no target; otherwise it advances the orbit view's frame
            // and announces the new frame.
            if (_following is not { } target) return;
            target.OrbitView.ReferenceFrame = target.OrbitView.ReferenceFrame.NextFor(target);
            TimedAlert.Create($"{target.OrbitView.ReferenceFrame} Camera Frame", Color.Yellow, 3.0);
        }

        public void ToggleTidalLocking()
        {
            _tidalLocking = !_tidalLocking;
        }

        /// <summary>
        /// Handles presses and key repeats; the field of view changes by 100 degrees per second of
        /// player time. Example: a delta of 0.016 s changes it by 1.6°. Returns true when the key
        /// was used.
        /// </summary>
        public bool OnKey(GlfwKeyEvent keyEvent)
        {
            (GlfwWindow window, GlfwKeyAction action, GlfwKey key, GlfwModifier mods) = keyEvent;

            if (action == GlfwKeyAction.Press || action == GlfwKeyAction.Repeat)
            {
                if (Input.Contains(keyEvent, InputAction.FieldOfViewIncrease))
                {
                    ChangeFieldOfView((float)Program.GetPlayerDeltaTime() * 100);
                    return true;
                }
                if (Input.Contains(keyEvent, InputAction.FieldOfViewDecrease))
                {
                    ChangeFieldOfView((float)Program.GetPlayerDeltaTime() * -100);
                    return true;
                }
            }
            return false;
        }
    }
}
