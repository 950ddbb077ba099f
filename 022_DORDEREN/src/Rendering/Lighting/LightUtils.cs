/*
 * Draws debug overlays for point, spot and tetrahedral lights with ImGui, and supplies the view
 * math for the four tetrahedral shadow faces. Every overlay point is projected with the camera's
 * EgoToScreen and then offset by the viewport origin. The four tetrahedral tables are indexed
 * together by face 0–3: normals and ups build view matrices, while vertices, indices and colors
 * build the overlay. The two segment caches are shared static state, so AddSpotLight calls must
 * not run concurrently.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;


using Math = System.Math;

namespace DORDEREN.Rendering.Lighting;

public static class LightUtils
{
    private const int SPOT_BASE_SEGMENTS = 12;
    /// <summary>
    /// Turns a segment index into a fraction of a full turn; for example, i = 3 gives 3/12, so t =
    /// π/2.
    /// </summary>
    private const float SPOT_BASE_SEGMENTS_INV = 1f / SPOT_BASE_SEGMENTS;
    
    public const float TETRAHEDRAL_FOVX = 143.9857f;
    public const float TETRAHEDRAL_FOVY = 125.26439f;
    public const float TETRAHEDRAL_FOVXR = TETRAHEDRAL_FOVX * (MathF.PI / 180f);
    public const float TETRAHEDRAL_FOVYR = TETRAHEDRAL_FOVY * (MathF.PI / 180f);
    
    private static readonly double3[] TETRAHEDRAL_VERTS =
    [
        new(0.0, 0.6123724357, 0.0),
        new(0.5773502692, -0.2041241452, 0.3333333333),
        new(-0.5773502692, -0.2041241452, 0.3333333333),
        new(0.0, -0.2041241452, -0.6666666667),
    ];

    /// <summary>
    /// Row i lists the three vertex indices of face i, and that face pairs with
    /// TETRAHEDRAL_NORMALS[i] and TETRAHEDRAL_COLORS[i].
    /// </summary>
    private static readonly int[][] TETRAHEDRAL_INDICES =
    [
        [0, 2, 1],
        [0, 1, 3],
        [0, 3, 2],
        [1, 2, 3],
    ];

    private static readonly float3[] TETRAHEDRAL_NORMALS =
    [
        new(0.0f, 0.37796447f, 0.9258201f),
        new(0.80178374f, 0.37796447f, -0.46291006f),
        new(-0.80178374f, 0.37796447f, -0.46291006f),
        new(0.0f, -1.0f, 0.0f)
    ];

    private static readonly float3[] TETRAHEDRAL_UPS =
    [
        new(-0.83666f, 0.50709254f, -0.20701967f),
        new(0.23904572f, 0.50709254f, 0.8280787f),
        new(0.5976143f, 0.50709254f, -0.621059f),
        new(0.8660254f, 0.0f, -0.5f),
    ];

    private static readonly byte4[] TETRAHEDRAL_COLORS =
    [
        new(127, 0, 0, 255),
        new(0, 127, 0, 255),
        new(0, 0, 127, 255),
        new(127, 127, 127, 255),
    ];

    /// <summary>
    /// Each AddSpotLight call overwrites all 12 entries before AddPolyline reads them, so nothing
    /// from an earlier call survives.
    /// </summary>
    private static readonly float2[] InnerSegmentCache = new float2[SPOT_BASE_SEGMENTS];
    private static readonly float2[] OuterSegmentCache = new float2[SPOT_BASE_SEGMENTS];
    
    public static void AddPointLight(this ImDrawListPtr inDrawList, Camera inCamera, float2 inViewportPos, Light inLight)
    {
        if (inLight.Type != ELightType.Point || inLight.Range <= 0f)
            return;
        
        var center = inViewportPos + inCamera.EgoToScreen(inLight.Position);
        // The screen radius comes from projecting a point one Range along the camera's right axis,
        // so the circle shrinks with distance as perspective does.
        var rightEdge = inViewportPos + inCamera.EgoToScreen(inLight.Position + inCamera.GetRightEcl() * inLight.Range);

        var displayVec = rightEdge - center;
        var display = displayVec.Length();

        // Alpha is forced to 1 whatever the light's own color holds.
        float4 displayColor = new(inLight.Color.RGB, 1);
        var packedColor = byte4.Pack(displayColor);
        
        inDrawList.AddCircleFilled(center, 2, packedColor);
        inDrawList.AddCircle(center, display, packedColor);
    }

    public static void AddSpotLight(this ImDrawListPtr inDrawList, Camera inCamera, float2 inViewportPos, Light inLight)
    {
        if (inLight.Type != ELightType.Spot || inLight.Range <= 0f || inLight.OuterAngle <= 0f)
            return;

        float4 displayColor = new(inLight.Color, 1f);
        var packedColor = byte4.Pack(displayColor);

        var position = inLight.Position;
        var direction = inLight.Direction;
        var tip = position + direction * inLight.Range;

        // Angles are radians. For example, an angle of π/4 with range 10 gives a radius of 10. An
        // InnerAngle of 0 collapses the inner ring to the tip, because only OuterAngle is checked
        // above.
        var outerRadiusAtTip = RadiusFromConeAngle(inLight.OuterAngle, inLight.Range);
        var optimizedInnerRadius = RadiusFromConeAngle(inLight.InnerAngle, inLight.Range);

        // The helper axis avoids one nearly parallel to direction, which would make the cross
        // product near zero. basisA and basisB then span the plane perpendicular to direction.
        var helper = Math.Abs(double3.Dot(direction, double3.UnitY)) > 0.999 ? double3.UnitX : double3.UnitY;
        var basisA = double3.Normalize(double3.Cross(helper, direction));
        var basisB = double3.Normalize(double3.Cross(direction, basisA));
        
        var apex = inViewportPos + inCamera.EgoToScreen(inLight.Position);
        
        inDrawList.AddCircleFilled(apex, 6, packedColor);
        
        for (var i = 0; i < SPOT_BASE_SEGMENTS; ++i)
        {
            // t stops at 11/12 of a turn because ImDrawFlags.Closed joins the last point back to
            // the first.
            var t = 2.0 * Math.PI * i * SPOT_BASE_SEGMENTS_INV;
            var radial = basisA * Math.Cos(t) + basisB * Math.Sin(t);
            
            OuterSegmentCache[i] = inViewportPos + inCamera.EgoToScreen(tip + outerRadiusAtTip * radial);
            InnerSegmentCache[i] = inViewportPos + inCamera.EgoToScreen(tip + optimizedInnerRadius * radial);
            
            inDrawList.AddLine(apex, OuterSegmentCache[i], packedColor);
        }
        
        inDrawList.AddPolyline(OuterSegmentCache, packedColor, ImDrawFlags.Closed, 2f);
        inDrawList.AddPolyline(InnerSegmentCache, packedColor, ImDrawFlags.Closed, 2f);
    }

    public static float RadiusFromConeAngle(float inAngle, float inDistance)
    {
        return inDistance * MathF.Tan(inAngle);
    }

    /// <summary>
    /// inFace must be 0–3, or the table lookups throw.
    /// </summary>
    public static float4x4 GetTetrahedralViewMatrix(Light inLight, int inFace)
    {
        var up = TETRAHEDRAL_UPS[inFace];
        return float4x4.CreateLookTo(float3.Pack(inLight.Position), TETRAHEDRAL_NORMALS[inFace], up);
    }

    /// <summary>
    /// When inUp is nearly parallel to inForward, an axis is substituted. The two cross products
    /// then make the result perpendicular to inForward, though it is not normalized.
    /// </summary>
    public static float3 GetSafeUp(float3 inForward, float3 inUp)
    {
        if (Math.Abs(float3.Dot(inForward, inUp)) > 0.999f)
            inUp = Math.Abs(inForward.Y) < 0.999f ? float3.UnitY : float3.UnitX;

        var right = float3.Cross(inUp, inForward);
        return float3.Cross(inForward, right);
    }

    public static void DrawImguiTetrahedralLight(Camera inCamera, float2 inViewportPos, Light inLight)
    {
        // Draws into the main overlay list rather than a list supplied by the caller.
        var drawList = ImGuiHelper.GetMainOverlayDrawList();
        // Vertex 0 has Y = 0.61237246, so this scale puts it exactly Range above the light. For
        // example, Range 10 gives a scale of ≈16.33.
        var inscribedSphereRadius = inLight.Range / 0.61237246f;

        for (var i = 0; i < 4; i++)
        {
            var v0 = inLight.Position + TETRAHEDRAL_VERTS[TETRAHEDRAL_INDICES[i][0]] * inscribedSphereRadius;
            var v1 = inLight.Position + TETRAHEDRAL_VERTS[TETRAHEDRAL_INDICES[i][1]] * inscribedSphereRadius;
            var v2 = inLight.Position + TETRAHEDRAL_VERTS[TETRAHEDRAL_INDICES[i][2]] * inscribedSphereRadius;

            double3 center = (v0 + v1 + v2) / 3;
            float2 p0 = inViewportPos + inCamera.EgoToScreen(v0);
            float2 p1 = inViewportPos + inCamera.EgoToScreen(v1);
            float2 p2 = inViewportPos + inCamera.EgoToScreen(v2);

            drawList.AddTriangleFilled(p0, p1, p2, TETRAHEDRAL_COLORS[i]);
            // uint.MaxValue sets every channel to full, giving an opaque white outline.
            drawList.AddTriangle(p0, p1, p2, uint.MaxValue, 1f);

            var faceNormalStart = inViewportPos + inCamera.EgoToScreen(center);
            // The normal is drawn one world unit long and is not scaled by Range.
            var faceNormalEnd = inViewportPos + inCamera.EgoToScreen(center + double3.Unpack(TETRAHEDRAL_NORMALS[i]));
            drawList.AddLine(faceNormalStart, faceNormalEnd, TETRAHEDRAL_COLORS[i]);
        }
    }
}
