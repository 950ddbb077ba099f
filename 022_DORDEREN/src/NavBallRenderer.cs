/*
 * Draws the navball in the top-left area of the viewport with two unlit mesh techniques: the
 * textured ball, rotated to follow the controlled vehicle's navball orientation, and a detail
 * overlay that is scaled and placed but never rotated. GetNavBallTransform builds the scale,
 * rotation and translation from the viewport and vehicle, and Render multiplies them with an
 * orthographic projection for each mesh. A helper turns directions into screen-axis marker vectors
 * of the NavballMarkers shape.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

/// <summary>
/// Each field has the form ToScreenMarker returns: a unit screen direction with w = 1, or all zeros
/// when there is no marker.
/// </summary>
public struct NavballMarkers
{
    public float4 VelocityDirScreen;
    public float4 NormalDirScreen;
    public float4 RadialOutDirScreen;
    public float4 TargetDirScreen;
    public float4 BurnDirScreen;

    public NavballMarkers()
    {
        VelocityDirScreen = float4.Zero;
        NormalDirScreen = float4.Zero;
        RadialOutDirScreen = float4.Zero;
        TargetDirScreen = float4.Zero;
        BurnDirScreen = float4.Zero;
    }
}

public class NavBallRenderer
{
    private readonly Core.Renderer _renderer;
    private readonly UnlitMeshRenderTechnique[] _subRenderers;
    
    public NavBallRenderer(RendererContext context)
    {
        _renderer = (Core.Renderer)context;
        _subRenderers = new UnlitMeshRenderTechnique[2];
        ShaderReference[] shaders =
        [
            ModLibrary.Get<ShaderReference>("UnlitMeshVert"),
            ModLibrary.Get<ShaderReference>("UnlitMeshFrag"),
        ];
        
        // Index 0 is the ball and index 1 the details, and Render depends on that order to decide
        // which mesh is rotated.
        _subRenderers =
        [
            new UnlitMeshRenderTechnique(context, ModLibrary.Get<MeshReference>("NavballMesh"), ModLibrary.Get<TextureReference>("Navball"), shaders),
            new UnlitMeshRenderTechnique(context, ModLibrary.Get<MeshReference>("NavballMeshDetails"), ModLibrary.Get<TextureReference>("NavballDetails"), shaders),
        ];
    }

    /// <summary>
    /// Given in the same units as viewport.Size, since the projection spans exactly the viewport
    /// size.
    /// </summary>
    public const float NAVBALL_WIDTH = 282f;
    public const float NAVBALL_HEIGHT = 258f;
    public const float NAVBALL_WIDTH_MARGIN = 100;
    public const float NAVBALL_HEIGHT_MARGIN = 80;

    public void OnDispose()
    {
        _subRenderers.Dispose();
    }

    /// <summary>
    /// A fixed axis permutation with no scaling; it holds the same values as the matrix built
    /// inside GetNavBallTransform.
    /// </summary>
    private static readonly double4x4 Body2Screen = new(
        0, 0, 1, 0,
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 0, 1);

    /// <summary>
    /// Returns false with identity rotation and translation when no vehicle is controlled, and
    /// Render then draws nothing. On a 1920 by 1080 viewport the translation is (-960 + 241, 540 -
    /// 209, -258) = (-719, 331, -258), putting the centre 241 units from the left edge and 209 from
    /// the top.
    /// </summary>
    public static bool GetNavBallTransform(
        Viewport viewport,
        out float4x4 navBallRotation,
        out float4x4 navBallTranslation,
        out float4x4 navBallScale)
    {
        // Scale then align navball with the screen: the ball (radius 1) as tall as its space, held
        // deeper than its radius so the orthographic near plane clips none of it.
        navBallScale = float4x4.CreateScale(NAVBALL_HEIGHT / 2f);

        var vehicle = Program.ControlledVehicle;
        if (vehicle == null)
        {
            navBallRotation = float4x4.Identity;
            navBallTranslation = float4x4.Identity;
            return false;
        }

        var navballInCtrl = vehicle.NavBallData.Navball2Ctrl;
        var angles = QuaternionEx.ToRollYawPitchRadians(navballInCtrl);
        // The first angle is kept and the other two are negated before the quaternion is rebuilt.
        var pitchYaw = QuaternionEx.CreateFromRollYawPitchRadians(new double3(angles.X, -angles.Y, -angles.Z));
        
        var body2Screen2 = doubleQuat.CreateFromRotationMatrix(new double4x4(
            0, 0, 1, 0,
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 0, 1));

        // Placing pitchYaw between the axis-permutation rotation and its inverse re-expresses that
        // rotation in screen axes.
        var toScreenPre = QuaternionEx.Inverse(body2Screen2);
        var cp = doubleQuat.Concatenate(toScreenPre, pitchYaw);
        var cp2 = doubleQuat.Concatenate(cp, body2Screen2);
        
        navBallRotation = float4x4.CreateFromQuaternion(cp2.Pack());
        navBallTranslation = float4x4.CreateTranslation(
            -viewport.Size.X / 2f + (NAVBALL_WIDTH_MARGIN + NAVBALL_WIDTH / 2),
             viewport.Size.Y / 2f - (NAVBALL_HEIGHT_MARGIN + NAVBALL_HEIGHT / 2),
            -NAVBALL_HEIGHT);

        return true;
    }

    /// <summary>
    /// Rotates the direction into the control frame, permutes it into screen axes and normalizes
    /// it, so a zero-length direction stays zero while still carrying w = 1.
    /// </summary>
    private static float4 ToScreenMarker(double3 dirCci, bool valid, doubleQuat cci2Ctrl) {
        if (!valid) {
            return float4.Zero;
        }
        var dirCtrl = dirCci.Transform(cci2Ctrl);
        var dirScreen = Double3Ex.NormalizeOrZero(dirCtrl.Transform(Body2Screen));
        return new float4(dirScreen.Pack(), 1.0f);
    }
    
    /// <summary>
    /// Produces a single rotation with no scale or translation, using the inverse of pitchYaw and a
    /// different axis matrix from the viewport overload; the vehicle is dereferenced without a null
    /// check.
    /// </summary>
    public static float4x4 GetNavBallTransform(Vehicle vehicle)
    {
        var navballInCtrl = vehicle.NavBallData.Navball2Ctrl;
        var angles = QuaternionEx.ToRollYawPitchRadians(navballInCtrl);
        var pitchYaw = QuaternionEx.CreateFromRollYawPitchRadians(new double3(angles.X, -angles.Y, -angles.Z));
        var body2Screen2 = new float4x4(
            0, 1f, 0, 0,
            0, 0,  1, 0,
           -1, 0,  0, 0,
            0, 0,  0, 1);

        return body2Screen2 * float4x4.CreateFromQuaternion(QuaternionEx.Inverse(pitchYaw).Pack());
    }

    public void Render(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        if (!GetNavBallTransform(viewport, out var navBallRotation, out var navBallTranslation, out var navBallScale))
        {
            return;
        }

        // With near 0.01 and far 1000, the ball at depth 258 with radius 129 spans depths 129 to
        // 387, inside the clip range.
        var projection = float4x4.CreateOrthographic(viewport.Size.X, viewport.Size.Y, 0.01f, 1000f);
        for (var i = 0; i < _subRenderers.Length; i++)
        {
            var subRenderer = _subRenderers[i];
            // Matrices apply left to right, so scale comes first and projection last; only the
            // ball gets the rotation, which keeps the detail overlay fixed on screen.
            var r = i == 0 ? navBallScale * navBallRotation * navBallTranslation : navBallScale * navBallTranslation;
            var mvp = r * projection;
            subRenderer.Render(commandBuffer, frameIndex, mvp);
        }
    }
}
