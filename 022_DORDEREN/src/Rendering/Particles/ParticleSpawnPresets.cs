/*
 * Builds the starting state of each new particle for an emitter. Every preset first calls
 * Utils.CreateBase, which asks the emitter's spawn logic for a transform. If that logic returns
 * none, the preset returns null and no particle is made. Otherwise CreateBase fills in the
 * position, lifespan, size, colour, angular velocity and rotation, and the preset then sets
 * Velocity, usually by scaling a direction with Utils.RandomVelocity. Rotations are stored as the
 * X, Y and Z of a quaternion whose W has been made non-negative.
 */
using System;
using Ellatix.Maths;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Particles;

public static class ParticleSpawnPresets
{
    public static ParticleUpdateData? Basic<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        // Velocity is used as RandomVelocity returns it, with no direction applied, so each axis
        // of the emitter's Velocity setting is kept as is.
        info.Velocity = Utils.RandomVelocity(in pe.ParticleInfo);
        return info;
    }

    public static ParticleUpdateData? MoveAwayFromCenter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        var t = m.Translation;
        // Points from the transform's origin to the spawn point. When the translation is within
        // 0.001 units of the origin (squared length at most 1e-6), normalising would divide by
        // almost zero, so a value from NextSingleUnit3 is used instead.
        var v = float3.Dot(t, t) > 1e-6f ? float3.Normalize(t) : Random.Shared.NextSingleUnit3();
        // Each axis of the direction scales the matching axis of RandomVelocity, so the Velocity
        // setting works as a per-axis speed along the outward direction.
        info.Velocity = v * Utils.RandomVelocity(in pe.ParticleInfo);
        return info;
    }

    public static ParticleUpdateData? ScatterFromCenter<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        var t = m.Translation;
        var v = float3.Dot(t, t) > 1e-6f ? float3.Normalize(t) : Random.Shared.NextSingleUnit3();
        // Extra.X blends the outward direction toward a random one: 0 keeps it radial and 1 gives
        // the random direction. The blend of two unit vectors is shorter than unit length, so it
        // is normalised again.
        var tv = float3.Normalize(float3.Lerp(v, Random.Shared.NextSingleUnit3(), pe.ParticleInfo.Extra.X));
        info.Velocity = tv * Utils.RandomVelocity(in pe.ParticleInfo);
        return info;
    }

    public static ParticleUpdateData? SurfaceNormalRandomRotation<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        // The second row of the transform (M21, M22, M23) is taken as the surface normal.
        var normal = new float3(m.M21, m.M22, m.M23);
        info.Velocity = normal * Utils.RandomVelocity(in pe.ParticleInfo);
        // Extra.X blends between the unscaled lifespan and the lifespan multiplied by
        // InitialScale. For example, Lifespan 2, InitialScale 0.5 and Extra.X 0.5 give Lerp(2, 1,
        // 0.5) = 1.5.
        info.Lifespan = float.Lerp(info.Lifespan, info.Lifespan * info.InitialScale, pe.ParticleInfo.Extra.X);
        // Replaces the rotation taken from the transform with an unrelated random one.
        info.PackedRotation = Utils.RandomRotation();
        // Moves the particle a random 0.0001 to 0.0015 units along the normal, so it starts just
        // off the surface instead of in it.
        info.Position += normal * Random.Shared.NextSingle(0.0001f, 0.0015f);
        return info;
    }

    public static ParticleUpdateData? SurfaceNormalAlignedRotation<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        var normal = new float3(m.M21, m.M22, m.M23);
        info.Velocity = normal * Utils.RandomVelocity(in pe.ParticleInfo);
        info.Lifespan = float.Lerp(info.Lifespan, info.Lifespan * info.InitialScale, pe.ParticleInfo.Extra.X);
        // Turns +Z onto the normal, so each particle faces along the surface.
        info.PackedRotation = Utils.FacingRotation(normal);
        info.Position += normal * Random.Shared.NextSingle(0.0001f, 0.0015f);
        return info;
    }

    public static ParticleUpdateData? Fountain<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> pe)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        if (Utils.CreateBase(pe) is not var (info, m))
        {
            return null;
        }

        // Extents.X is the half-angle of a cone around +X, in radians. The transform's rotation is
        // not applied to the direction.
        var l = pe.EmitterSpawnInfo.Extents.X;
        // Picking the cosine evenly between cos(l) and 1 spreads directions evenly over the cone's
        // cap. For example, l = π/3 gives cos = 0.5, so c falls in [0.5, 1].
        var c = float.Lerp(float.Cos(l), 1f, Random.Shared.NextSingle());
        var d = float.Sqrt(1f - c * c);
        var t = Random.Shared.NextSingle() * float.Pi * 2f;
        // d is the sine matching c, and t is a random angle around the axis. This gives c² + d² =
        // 1, so v has unit length.
        var v = new float3(c, d * float.Cos(t), d * float.Sin(t));
        info.Velocity = v * Utils.RandomVelocity(in pe.ParticleInfo);
        return info;
    }

    public static class Utils
    {
        /// <summary>
        /// Each axis is uniform in [-AngularVelocity, +AngularVelocity] and is drawn on its own.
        /// </summary>
        public static float3 RandomAngularVelocity<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            return new float3(
                (rand.NextSingle() * 2f - 1f) * info.AngularVelocity.X,
                (rand.NextSingle() * 2f - 1f) * info.AngularVelocity.Y,
                (rand.NextSingle() * 2f - 1f) * info.AngularVelocity.Z
            );
        }

        public static float ColorShift<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            // Uniform between +ColorVariation.X and -ColorVariation.X.
            return float.Lerp(info.ColorVariation.X, -info.ColorVariation.X, rand.NextSingle());
        }

        public static float3 ColorValueShift<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            // One value taken from ±ColorVariation.Y is copied into all three channels. CreateBase
            // adds it to RGB with alpha 0, so only brightness changes.
            return new float3(float.Lerp(info.ColorVariation.Y, -info.ColorVariation.Y, rand.NextSingle()));
        }

        public static float3 RandomVelocity<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            // All axes share one random t, so the result lies on the line between Velocity+var and
            // Velocity-var. For example, Velocity (0,5,0), variation 1 and t = 0.25 give
            // (0.5,5.5,0.5).
            return float3.Lerp(info.Velocity + new float3(info.VelocityVariation),
                info.Velocity - new float3(info.VelocityVariation), rand.NextSingle());
        }

        public static float RandomSize<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            // Uniform between Size.X and Size.Y; which one is larger does not matter.
            return float.Lerp(info.Size.X, info.Size.Y, rand.NextSingle());
        }

        public static float RandomLifespan<TUpdate, TRender>(
            in ParticleEmitter<TUpdate, TRender>.ParticleSpawnInfo info)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            var rand = Random.Shared;
            return float.Lerp(info.Lifespan.X, info.Lifespan.Y, rand.NextSingle());
        }

        public static float3 GetSpawnRotation(float4x4 m)
        {
            // q and -q stand for the same rotation. Flipping to W ≥ 0 means the dropped W has a
            // known sign.
            var q = floatQuat.CreateFromRotationMatrix(m);

            if (q.W < 0f)
            {
                q = new floatQuat(-q.X, -q.Y, -q.Z, -q.W);
            }

            return new float3(q.X, q.Y, q.Z);
        }

        public static float3 RandomRotation()
        {
            var axis = Random.Shared.NextSingleUnit3();
            var angle = Random.Shared.NextSingle() * float.Pi * 2f;
            // Built in double precision and then packed down to a float quaternion.
            var dq = QuaternionEx.CreateFromAxisAngle(double3.Unpack(ref axis), angle);
            var q = floatQuat.Pack(ref dq);

            if (q.W < 0f)
            {
                q = new floatQuat(-q.X, -q.Y, -q.Z, -q.W);
            }

            return new float3(q.X, q.Y, q.Z);
        }

        public static float3 FacingRotation(float3 direction)
        {
            // direction should be unit length; otherwise cos is not the cosine of the angle from
            // +Z.
            var axis = float3.Cross(float3.UnitZ, direction);
            var cos = float3.Dot(float3.UnitZ, direction);
            floatQuat q;

            // A near-zero cross product means direction is parallel to +Z. Facing along +Z gives
            // identity, and facing opposite gives (1,0,0,0), a half turn about X whose W is 0.
            if (float3.Dot(axis, axis) < 1e-12f)
            {
                q = cos > 0f ? floatQuat.Identity : new floatQuat(1f, 0f, 0f, 0f);
            }
            else
            {
                // The clamp keeps Acos valid when rounding pushes the dot product just past ±1.
                var angle = Math.Acos(Math.Clamp((double)cos, -1d, 1d));
                var n = float3.Normalize(axis);
                var dq = QuaternionEx.CreateFromAxisAngle(double3.Unpack(ref n), angle);
                q = floatQuat.Pack(ref dq);
            }

            if (q.W < 0f)
            {
                q = new floatQuat(-q.X, -q.Y, -q.Z, -q.W);
            }

            return new float3(q.X, q.Y, q.Z);
        }

        /// <summary>
        /// Returns null when the emitter's spawn logic returns no transform. Otherwise it returns
        /// the partly filled data together with the transform, so presets can read its translation
        /// and rows.
        /// </summary>
        public static (ParticleUpdateData info, float4x4 m)? CreateBase<TUpdate, TRender>(
            ParticleEmitter<TUpdate, TRender> pe)
            where TUpdate : unmanaged, IParticleUpdateData
            where TRender : unmanaged, IParticleRenderData
        {
            if (pe.EmitterSpawnInfo.EmitterSpawnLogic(pe) is not { } m)
            {
                return null;
            }

            var info = ParticleUpdateData.Create(
                m.Translation,
                RandomLifespan(in pe.ParticleInfo),
                RandomSize(in pe.ParticleInfo)
            );

            // Only RGB is shifted; alpha stays as set in the emitter's Color.
            info.Color = pe.ParticleInfo.Color + new float4(ColorValueShift(in pe.ParticleInfo), 0f);
            info.ColorShift = ColorShift(in pe.ParticleInfo);
            info.AngularVelocity = RandomAngularVelocity(in pe.ParticleInfo);
            info.PackedRotation = GetSpawnRotation(m);
            // Copies the emitter's Extra unchanged onto each particle.
            info.Extra = pe.Extra;

            return (info, m);
        }
    }
}
