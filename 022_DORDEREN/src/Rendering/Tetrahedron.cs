/*
 * Geometric helpers for tetrahedra and triangles. GetBarycentricCoordinates finds a point's
 * weights by Cramer's rule: for each weight it divides the determinant of the vertex matrix with
 * one column replaced by the point by the determinant of the unchanged vertex matrix, and
 * BarycentricToPosition reverses this by summing the weighted vertices. ClosestPointOnTriangle
 * projects onto the triangle's plane and, if that projection falls outside the triangle, takes the
 * nearest point on the three edges, using the private segment and inside-triangle tests.
 */
using Ellatix.Numerics;
using System;

namespace DORDEREN.Rendering;

// See Christer Ericson's Real Time Collision detection

public class Tetrahedron
{
    /// <summary>
    /// Each vertex becomes a column with a trailing 1, so the weights sum to 1 and rebuild p. When
    /// p equals v0, X0Matrix equals baseMatrix and the result is (1, 0, 0, 0).
    /// </summary>
    public static bool GetBarycentricCoordinates(float3 p, float3 v0, float3 v1, float3 v2, float3 v3, out float lambda0, out float lambda1, out float lambda2, out float lambda3)
    {
        var baseMatrix = new float4x4(
            v0.X, v1.X, v2.X, v3.X,
            v0.Y, v1.Y, v2.Y, v3.Y,
            v0.Z, v1.Z, v2.Z, v3.Z,
            1, 1, 1, 1
        );

        var X0Matrix = new float4x4(
            p.X, v1.X, v2.X, v3.X,
            p.Y, v1.Y, v2.Y, v3.Y,
            p.Z, v1.Z, v2.Z, v3.Z,
            1, 1, 1, 1
        );

        var X1Matrix = new float4x4(
            v0.X, p.X, v2.X, v3.X,
            v0.Y, p.Y, v2.Y, v3.Y,
            v0.Z, p.Z, v2.Z, v3.Z,
            1, 1, 1, 1
        );

        var X2Matrix = new float4x4(
            v0.X, v1.X, p.X, v3.X,
            v0.Y, v1.Y, p.Y, v3.Y,
            v0.Z, v1.Z, p.Z, v3.Z,
            1, 1, 1, 1
        );

        var X3Matrix = new float4x4(
            v0.X, v1.X, v2.X, p.X,
            v0.Y, v1.Y, v2.Y, p.Y,
            v0.Z, v1.Z, v2.Z, p.Z,
            1, 1, 1, 1
        );

        float det = Determinant(baseMatrix);

        // A determinant with magnitude below 1e-6 is treated as a flat tetrahedron, so all weights
        // become NaN and the method returns false; the threshold is absolute, so whether it trips
        // depends on the coordinate scale.
        if (Math.Abs(det) < 1e-6)
        {
            lambda3 = lambda2 = lambda1 = lambda0 = float.NaN;

            return false;
        }

        float det0 = X0Matrix.GetDeterminant();
        float det1 = X1Matrix.GetDeterminant();
        float det2 = X2Matrix.GetDeterminant();
        float det3 = X3Matrix.GetDeterminant();

        lambda0 = det0 / det;
        lambda1 = det1 / det;
        lambda2 = det2 / det;
        lambda3 = det3 / det;

        return true;
    }

    /// <summary>
    /// Writes the four weights into X, Y, Z and W in vertex order.
    /// </summary>
    public static bool GetBarycentricCoordinates(float3 p, float3 v0, float3 v1, float3 v2, float3 v3, out float4 lambda)
    {
        lambda = default;
        return GetBarycentricCoordinates(p, v0, v1, v2, v3, out lambda.X, out lambda.Y, out lambda.Z, out lambda.W);
    }

    public static float3 BarycentricToPosition(float lambda0, float lambda1, float lambda2, float lambda3, float3 v0, float3 v1, float3 v2, float3 v3)
    {
        return lambda0 * v0 + lambda1 * v1 + lambda2 * v2 + lambda3 * v3;
    }

    /// <summary>
    /// Cofactor expansion along the first row; it is used only for the base matrix, while the four
    /// matrices with a replaced column use float4x4.GetDeterminant.
    /// </summary>
    private static float Determinant(float4x4 m)
    {
        return
            m.M11 * (m.M22 * (m.M33 * m.M44 - m.M34 * m.M43) - m.M23 * (m.M32 * m.M44 - m.M34 * m.M42) + m.M24 * (m.M32 * m.M43 - m.M33 * m.M42)) -
            m.M12 * (m.M21 * (m.M33 * m.M44 - m.M34 * m.M43) - m.M23 * (m.M31 * m.M44 - m.M34 * m.M41) + m.M24 * (m.M31 * m.M43 - m.M33 * m.M41)) +
            m.M13 * (m.M21 * (m.M32 * m.M44 - m.M34 * m.M42) - m.M22 * (m.M31 * m.M44 - m.M34 * m.M41) + m.M24 * (m.M31 * m.M42 - m.M32 * m.M41)) -
            m.M14 * (m.M21 * (m.M32 * m.M43 - m.M33 * m.M42) - m.M22 * (m.M31 * m.M43 - m.M33 * m.M41) + m.M23 * (m.M31 * m.M42 - m.M32 * m.M41));
    }

    private static float3 ClosestPointOnSegment(float3 point, float3 segStart, float3 segEnd)
    {
        var segment = segEnd - segStart;
        // t is the projection parameter along the segment, clamped to 0..1 so the result stays
        // between the endpoints.
        var t = float3.Dot(point - segStart, segment) / float3.Dot(segment, segment);
        t = Math.Clamp(t, 0f, 1f);

        return segStart + t * segment;
    }

    private static bool IsPointInTriangle(float3 p, float3 a, float3 b, float3 c)
    {
        var v0 = c - a;
        var v1 = b - a;
        var v2 = p - a;

        float d00 = float3.Dot(v0, v0);
        float d01 = float3.Dot(v0, v1);
        float d02 = float3.Dot(v0, v2);
        float d11 = float3.Dot(v1, v1);
        float d12 = float3.Dot(v1, v2);

        // u weights the a-to-c edge and v the a-to-b edge; a point counts as inside when both are
        // non-negative and u + v is below 1, so a point exactly on the b-c edge counts as outside.
        float denom = 1f / (d00 * d11 - d01 * d01);
        float u = (d11 * d02 - d01 * d12) * denom;
        float v = (d00 * d12 - d01 * d02) * denom;

        return (u >= 0) && (v >= 0) && (u + v < 1);
    }

    /// <summary>
    /// sqrDist receives the squared distance from point to the returned point.
    /// </summary>
    public static float3 ClosestPointOnTriangle(float3 point, float3 v1, float3 v2, float3 v3, out float sqrDist)
    {
        var normal = float3.Normalize(float3.Cross(v2 - v1, v3 - v1));

        float d = float3.Dot(normal, v1);
        // normal has unit length, so the divisor is 1 and t is the signed distance from the plane;
        // when the projection is inside, sqrDist is t squared.
        float t = (float3.Dot(normal, point) - d) / float3.Dot(normal, normal);
        var p = point - t * normal;

        if (IsPointInTriangle(p, v1, v2, v3))
        {
            sqrDist = t * t;
            return p;
        }

        var edgePoint1 = ClosestPointOnSegment(point, v1, v2);
        var edgePoint2 = ClosestPointOnSegment(point, v2, v3);
        var edgePoint3 = ClosestPointOnSegment(point, v3, v1);

        var dist1 = float3.DistanceSquared(point, edgePoint1);
        var dist2 = float3.DistanceSquared(point, edgePoint2);
        var dist3 = float3.DistanceSquared(point, edgePoint3);

        // On ties the first edge wins, then the second.
        if (dist1 <= dist2 && dist1 <= dist3)
        {
            sqrDist = dist1;

            return edgePoint1;
        }

        if (dist2 <= dist1 && dist2 <= dist3)
        {
            sqrDist = dist2;

            return edgePoint2;
        }

        sqrDist = dist3;

        return edgePoint3;
    }
}
