/*
 * Produces a random spawn transform for one particle, with one generic method per emitter shape,
 * each reading the emitter's EmitterSpawnInfo (Radius, Extents) or its Context. The geometric
 * shapes return a pure translation drawn from their volume around the local origin. The
 * precomputed shape returns a stored matrix, and the vehicle surface returns a rotation plus
 * translation. ParticleEmitterReference.ResolveShapeLogic selects one of these methods as a
 * delegate. A null result means no transform could be produced.
 */
using System;
using System.Linq;
using Ellatix.Numerics;
using Ellatix.Maths;
using Ellatix.Render.Mesh;
using DORDEREN.Rendering.Particles;

namespace DORDEREN.Rendering.Particles;

public static class EmitterSpawnPresets
{
    public static float4x4? PointEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // Ignores the emitter, so every particle starts at the origin.
        return float4x4.CreateTranslation(float3.Zero);
    }
    
    public static float4x4? SphericalEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // The distance is Radius times the cube root of a uniform sample, which fills the ball by
        // volume instead of crowding the centre; Radius 2 and sample 0.125 give distance 1.
        return float4x4.CreateTranslation(Random.Shared.NextSingleUnit3() * (pe.EmitterSpawnInfo.Radius * float.Cbrt(Random.Shared.NextSingle())));
    }

    public static float4x4? BoxEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // Each axis maps a sample to [-1, 1) and multiplies it by half the extent, so Extents are
        // full edge lengths: Extents.X = 4 gives x in [-2, 2).
        return float4x4.CreateTranslation(new float3(
            (Random.Shared.NextSingle() * 2.0f - 1.0f) * pe.EmitterSpawnInfo.Extents.X * 0.5f, 
            (Random.Shared.NextSingle() * 2.0f - 1.0f) * pe.EmitterSpawnInfo.Extents.Y * 0.5f,
            (Random.Shared.NextSingle() * 2.0f - 1.0f) * pe.EmitterSpawnInfo.Extents.Z * 0.5f));    
    }
    
    public static float4x4? ConeEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // The apex is at the origin and the cone opens along +X to a base of Radius at x =
        // Extents.X.
        float coneHeight = pe.EmitterSpawnInfo.Extents.X;
        // The cube root is needed because cross-section area grows with x². Height 2, Radius 1 and
        // sample 0.125 give x = 1 and a disc radius of 0.5. A zero height gives NaN in Y and Z.
        float tDirect = coneHeight * float.Cbrt(Random.Shared.NextSingle());
        float radiusAtHeight = pe.EmitterSpawnInfo.Radius * (tDirect / coneHeight);
        float theta = Random.Shared.NextSingle() * MathF.PI * 2f;
        float r = radiusAtHeight * float.Sqrt(Random.Shared.NextSingle());
        return float4x4.CreateTranslation(new float3(tDirect, r * float.Cos(theta), r * float.Sin(theta)));
    }

    public static float4x4? TorusEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // The ring lies in the YZ plane around X; Extents.X is the tube radius and Extents.Y a
        // uniform extra spread along X.
        float majorRadius = pe.EmitterSpawnInfo.Radius;
        float minorRadius = pe.EmitterSpawnInfo.Extents.X;
        float zHeight = pe.EmitterSpawnInfo.Extents.Y;
        float theta = Random.Shared.NextSingle() * MathF.PI * 2f;
        float phi = Random.Shared.NextSingle() * MathF.PI * 2f;
        float ring = minorRadius * float.Sqrt(Random.Shared.NextSingle());
        float cosPhi = float.Cos(phi), sinPhi = float.Sin(phi);
        float x = ring * sinPhi + (Random.Shared.NextSingle() - 0.5f) * zHeight;
        // The cos part of the tube offset widens the ring before theta sweeps it: major 5, ring 1
        // and phi 0 put the point 6 from the X axis.
        return float4x4.CreateTranslation(new float3(x, (majorRadius + ring * cosPhi) * float.Cos(theta), (majorRadius + ring * cosPhi) * float.Sin(theta)));
    }

    public static float4x4? CapsuleEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        float radius = pe.EmitterSpawnInfo.Radius;
        float height = pe.EmitterSpawnInfo.Extents.X;
        float cylinderHalf = height * 0.5f;
        // Both values are volumes; the two hemispherical caps together make one full ball.
        float cylArea = MathF.PI * radius * radius * height;
        float capArea = MathF.PI * 4.0f / 3.0f * radius * radius * radius;
        // Picks the region by volume: Radius 1 and height 2 give 6.28 against 4.19, so about 60%
        // of particles land in the cylinder.
        if (Random.Shared.NextSingle() * (cylArea + capArea) < cylArea)
        {
            float x = (Random.Shared.NextSingle() - 0.5f) * height;
            float theta = Random.Shared.NextSingle() * MathF.PI * 2f;
            float r = radius * float.Sqrt(Random.Shared.NextSingle());
            return float4x4.CreateTranslation(new float3(x, r * float.Cos(theta), r * float.Sin(theta)));
        }

        float3 dir = Random.Shared.NextSingleUnit3() * (radius * float.Cbrt(Random.Shared.NextSingle()));
        // Non-negative X goes to the +X end and the rest to the -X end, turning the ball's two
        // halves into the two caps.
        float xOffset = dir.X >= 0f ? cylinderHalf : -cylinderHalf;
        return float4x4.CreateTranslation(new float3(dir.X + xOffset, dir.Y, dir.Z));
    }
    public static float4x4? PrecomputedTransformEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
    where TUpdate : unmanaged, IParticleUpdateData
    where TRender : unmanaged, IParticleRenderData
    {
        var buffer = pe.Context.PrecomputedSpawnTransforms;
        // A missing or empty list yields null; otherwise each stored matrix is equally likely.
        if (buffer == null || buffer.Count == 0)
            return null;

        return buffer[Random.Shared.Next(buffer.Count)];
    }
    
    public static float4x4? VehicleSurfaceEmitter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        if (pe.Context.Astronomical is not Vehicle vehicle)
            return null;

        if (pe.Context.Part == null)
            return null;

        var tanks = vehicle.Parts.Tanks.Modules;
        if (tanks.Length == 0)
            return null;

        // Makes up to four tries at random sub-parts. A sub-part lacking a mesh view, index
        // buffer, whole triangle or positions costs a try, and four misses return null.
        for (int tankAttempt = 0; tankAttempt < 4; tankAttempt++)
        {
            ReadOnlySpan<Part> subParts = pe.Context.Part.FullPart.SubParts;
            if (subParts.Length == 0)
                return null;

            Part subPart = subParts[Random.Shared.Next(subParts.Length)];

            var meshViews = subPart.Modules.Get<MeshViewModule>();
            if (meshViews.IsEmpty)
                continue;

            var asset = meshViews[0].MeshView.HostMesh;
            
            var indexBuffer = asset.IndexBuffer;
            if (indexBuffer == null)
                continue;

            var indexSpan = indexBuffer.ToSpan<int>();
            if (indexSpan.Length < 3)
                continue;

            var posSpan = asset.GetVertexSpan<float3>((RenderCore.MeshAttribute)0);
            if (posSpan.IsEmpty)
                continue;

            // Vertices move into vehicle assembly space, the frame in which pos and the normal are
            // expressed.
            float4x4 mat = float4x4.Pack(subPart.MatrixAsmb2VehicleAsmb);

            // Every triangle is equally likely, regardless of its area.
            int triIndex = Random.Shared.Next(indexSpan.Length / 3);

            float3 v0 = posSpan[indexSpan[triIndex * 3 + 0]].Transform(mat);
            float3 v1 = posSpan[indexSpan[triIndex * 3 + 1]].Transform(mat);
            float3 v2 = posSpan[indexSpan[triIndex * 3 + 2]].Transform(mat);

            // Square-rooting the first sample makes the barycentric point uniform over the
            // triangle.
            float sqrtR1 = float.Sqrt(Random.Shared.NextSingle());
            float r2 = Random.Shared.NextSingle();
            float3 pos = v0 * (1f - sqrtR1)
                       + v1 * (sqrtR1 * (1f - r2))
                       + v2 * (sqrtR1 * r2);

            float3 faceNormal = float3.Normalize(float3.Cross(v1 - v0, v2 - v0));

            // Flips the normal so it faces away from the assembly origin.
            if (float3.Dot(faceNormal, pos) < 0f)
                faceNormal = -faceNormal;

            // The rotation is about +Y × normal by the angle between them. A near-zero axis
            // (parallel vectors) uses identity instead.
            double angle = Math.Acos(Math.Clamp(float3.Dot(faceNormal, float3.UnitY), -1f, 1f));
            float3 axisLX = float3.Cross(float3.UnitY, faceNormal);
            double3 axisL = double3.Unpack(axisLX);

            float4x4 rotMatrix = Double3Ex.IsNearlyZero(axisL)
                ? float4x4.CreateFromQuaternion(floatQuat.Identity) * float4x4.CreateTranslation(pos)
                : float4x4.CreateFromQuaternion(floatQuat.Pack(QuaternionEx.CreateFromAxisAngle(double3.Unpack(float3.Normalize(axisLX)), angle))) * float4x4.CreateTranslation(pos);

            // Overwrites the second row with the normal. That row then holds the normal even in
            // the identity branch, where a -Y normal would otherwise leave it as +Y.
            rotMatrix.M21 = faceNormal.X;
            rotMatrix.M22 = faceNormal.Y;
            rotMatrix.M23 = faceNormal.Z;

            return rotMatrix;
        }

        return null;
    }
}
