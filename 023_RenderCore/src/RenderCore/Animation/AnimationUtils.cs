/*
 * Provides stateless animation math: exponential dampers and closed-form spring-dampers for
 * floats, vectors and quaternions, a two-bone IK solve, quaternion exponent and log conversions,
 * and pose blending. The dampers share fast_negexp and halflife_to_damping, and the quaternion
 * spring works in scaled axis-angle space through QuatToScaledAxisAngle and
 * QuatFromScaledAxisAngle. Each blend method overwrites one field of every caller-supplied
 * TransformTRS and leaves the other fields alone.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace RenderCore.Animation;

public static class AnimationUtils
{
    /// <summary>
    /// Moves x toward g by 1 - fast_negexp(0.69314718056·dt/halfLife). With dt equal to halfLife,
    /// fast_negexp returns about 0.4996, so x covers about half the gap. eps keeps a zero halfLife
    /// finite, and x then snaps almost onto g.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float DampingExact(float x, float g, float halfLife, float dt, float eps = 1e-5f)
        => float.Lerp(x, g, 1f - fast_negexp(0.69314718056f * dt / (halfLife + eps)));

    /// <summary>
    /// Advances the spring in closed form, branching on the sign of s - d²/4 into critically,
    /// under- and over-damped solutions. If that value is NaN, no branch runs and current and
    /// velocity are left unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SpringDamperExact(ref float current, ref float velocity, float target,
        float targetVelocity,
        float frequency, float halflife, float dt,
        float eps = 1e-5f)
    {
        float g = target;
        float q = targetVelocity;
        float s = frequency_to_stiffness(frequency);
        float d = halflife_to_damping(halflife, 1e-5f);
        // c is the point the spring settles to, shifted by d·q/s for a moving target; with q zero
        // it equals g.
        float c = g + (d * q) / (s + eps);
        float y = d / 2.0f;

        // Values within eps of zero take the critical solution, where w would be zero and the
        // over-damped branch would divide by y1 - y0 = 0.
        if (MathF.Abs(s - (d * d) / 4) < eps)
        {
            float j0 = current - c;
            float j1 = velocity + j0 * y;
            float eydt = fast_negexp(y * dt);

            current = j0 * eydt + dt * j1 * eydt + c;
            velocity = -y * j0 * eydt - y * dt * j1 * eydt + j1 * eydt;
        }
        else if (s - (d * d) / 4 > 0.0f)
        {
            float w = MathF.Sqrt(s - (d * d) / 4);
            float j = MathF.Sqrt(Square(velocity + y * (current - c)) / (w * w + eps) + Square(current - c));
            float p = MathF.Atan((velocity + (current - c) * y) / (-(current - c) * w + eps));

            // Atan only returns angles in -π/2..π/2, so giving j the sign of current - c restores
            // the lost half turn.
            j = (current - c > 0.0f) ? j : -j;

            float eydt = fast_negexp(y * dt);

            current = j * eydt * MathF.Cos(w * dt + p) + c;
            velocity = -y * j * eydt * MathF.Cos(w * dt + p) - w * j * eydt * MathF.Sin(w * dt + p);
        }
        else if (s - (d * d) / 4 < 0.0f)
        {
            float y0 = (d + MathF.Sqrt((d * d) - 4.0f * s)) / 2.0f;
            float y1 = (d - MathF.Sqrt((d * d) - 4.0f * s)) / 2.0f;
            float j1 = (c * y0 - current * y0 - velocity) / (y1 - y0);
            float j0 = current - j1 - c;

            float ey0dt = fast_negexp(y0 * dt);
            float ey1dt = fast_negexp(y1 * dt);

            current = j0 * ey0dt + j1 * ey1dt + c;
            velocity = -y0 * j0 * ey0dt - y1 * j1 * ey1dt;
        }
    }

    /// Discrete damper spring implementation.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SimpleSpringDamperExact(ref float current, ref float velocity, in float target,
        float halflife, float dt)
    {
        var x = current;
        var v = velocity;
        float g = target;

        // Critically damped spring toward a still target. The rate is half the damping, so
        // halflife 1 gives s of about 1.386, and the update matches the critical branch above with
        // c equal to g.
        float s = halflife_to_damping(halflife, 1e-5f) / 2.0f;
        float j0 = x - g;
        float j1 = v + j0 * s;
        float eydt = fast_negexp(s * dt);

        current = eydt * (j0 + j1 * dt) + g;
        velocity = eydt * (v - j1 * s * dt);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DoubleSpringDamperExact(ref float current, ref float velocity,
        ref float current2, ref float velocity2,
        in float target, float halflife, float dt)
    {
        var hlz = 0.5f * halflife;
        // current2 chases target first, and its updated value becomes the target for current, so
        // the outer pair follows the inner one within the same step. Both stages use half the
        // halflife.
        SimpleSpringDamperExact(ref current2, ref velocity2, in target, hlz, dt);
        SimpleSpringDamperExact(ref current, ref velocity, in current2, hlz, dt);
    }

    // Fast approximation to the exponential function
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float fast_negexp(float x)
    {
        // Rational approximation of e^-x: x = 0 gives 1, and x = 1 gives 1/2.715, about 0.3683
        // against 0.3679.
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float halflife_to_damping(float halflife, float eps = 1e-5f)
    {
        return 2.7725887f / (halflife + eps);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float damping_to_halflife(float damping, float eps = 1e-5f)
    {
        return 2.7725887f / (damping + eps);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Square(float x)
    {
        return x * x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float frequency_to_stiffness(float frequency)
    {
        return Square(2 * MathF.PI * frequency);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float stiffness_to_frequency(float stiffness)
    {
        return MathF.Sqrt(stiffness) / (2 * MathF.PI);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 DampingExact(float3 current, float3 target, float halfLife, float dt, float eps = 1e-5f)
    {
        return new float3(
            DampingExact(current.X, target.X, halfLife, dt, eps),
            DampingExact(current.Y, target.Y, halfLife, dt, eps),
            DampingExact(current.Z, target.Z, halfLife, dt, eps)
        );
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SpringDamperExact(ref float3 current, ref float3 velocity, float3 target, float3 targetVelocity,
        float frequency, float halfLife, float dt, float eps = 1e-5f)
    {
        SpringDamperExact(ref current.X, ref velocity.X, target.X, targetVelocity.X, frequency, halfLife, dt, eps);
        SpringDamperExact(ref current.Y, ref velocity.Y, target.Y, targetVelocity.Y, frequency, halfLife, dt, eps);
        SpringDamperExact(ref current.Z, ref velocity.Z, target.Z, targetVelocity.Z, frequency, halfLife, dt, eps);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 SolveIkTwoBone(float3 direction, float lengthA, float lengthB, float3 pole)
    {
        // Places the middle joint relative to start by the law of cosines. a is the foot of the
        // perpendicular along direction, and d is the squared perpendicular offset, clamped to
        // zero when the target is out of reach so the joint lies on the line. Example: direction
        // (1,0,0), both lengths 1 and pole (0,1,0) give a = (0.5,0,0), d = 0.75 and offset
        // direction (0,0,1), so the joint sits at (0.5,0,0.866).
        float3 a = direction * (0.5f + 0.5f * (lengthA * lengthA - lengthB * lengthB) / float3.Dot(direction, direction));
        float d = lengthA * lengthA - float3.Dot(a, a);
        d = float.Max(d, 0f);
        a += MathF.Sqrt(d) * float3.NormalizeOrZero(float3.Cross(direction, pole));

        return a;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 SolveIkTwoBone(float3 start, float3 end, float lengthA, float lengthB, float3 pole)
    {
        return start + SolveIkTwoBone(end - start, lengthA, lengthB, pole);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat QuatExponent(float3 v, float eps = 1e-8f)
    {
        // Below eps, the first-order form (v, 1) is normalized instead of computing sin(l)/l at
        // zero; otherwise the result is (sin l·v/l, cos l).
        float l = v.Length();

        if (l < eps)
        {
            return floatQuat.NormalizeOrZero(new floatQuat(v.X, v.Y, v.Z, 1.0f));
        }
        else
        {
            float co = float.Cos(l);
            float si = float.Sin(l) / l;
            return new floatQuat(si * v.X, si * v.Y, si * v.Z, co);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 QuatLog(floatQuat q, float eps = 1e-8f)
    {
        float length = new float3(q.X, q.Y, q.Z).Length();

        if (length < eps)
        {
            return new float3(q.X, q.Y, q.Z);
        }
        else
        {
            // Atan2 of the imaginary length and W gives the half angle, so the result is the axis
            // times half the rotation angle; QuatToScaledAxisAngle doubles it.
            float halfangle = float.Atan2(length, q.W);
            return halfangle * (new float3(q.X, q.Y, q.Z) / length);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat QuatAbs(floatQuat x) => x.W < 0f ? -x : x;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat QuatFromScaledAxisAngle(float3 aa, float eps = 1e-8f) => QuatExponent(aa / 2f, eps);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 QuatToScaledAxisAngle(floatQuat q, float eps = 1e-8f) => 2.0f * QuatLog(q, eps);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 QuatDiffAngularVelocity(floatQuat prev, floatQuat next, float dt, float eps = 1e-8f)
    {
        // Uses prev⁻¹·next, the step in prev's local frame, so QuatIntegrateAngularVelocity's
        // right-multiplication undoes it. A quarter turn about Z over dt 0.5 gives (0,0,π).
        return QuatToScaledAxisAngle(QuatAbs(floatQuat.Inverse(prev) * next), eps) / dt;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat QuatIntegrateAngularVelocity(floatQuat prev, float3 velocity, float dt, float eps = 1e-8f)
    {
        return prev * QuatFromScaledAxisAngle(velocity * dt, eps);
    }

    /// Discrete damper spring implementation.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SimpleSpringDamperExact(ref floatQuat current, ref float3 velocity, in floatQuat target,
        float halflife, float dt)
    {
        var x = current;
        var v = velocity;
        var g = target;

        float s = halflife_to_damping(halflife, 1e-5f) / 2.0f;
        // Same scheme as the float version, except that the offset j0 is the scaled axis-angle of
        // g⁻¹·x and the decayed offset is turned back into a rotation applied after g.
        float3 j0 = QuatToScaledAxisAngle(QuatAbs(floatQuat.Inverse(g) * x));
        float3 j1 = v + j0 * s;
        float eydt = fast_negexp(s * dt);

        current = g * QuatFromScaledAxisAngle(eydt * (j0 + j1 * dt));
        velocity = eydt * (v - j1 * s * dt);
    }

    /// <summary>
    /// Power iteration for the dominant eigenvector. The eigenvalue estimate is the Rayleigh
    /// quotient v·Mv / v·v. If v0 makes it non-finite, v0 is returned unchanged. On early exit the
    /// previous v is returned.
    /// </summary>
    public static float4 mat4_svd_dominant_eigen(float4x4 matrix, float4 v0, int iterations, float eps)
    {
        float4 v = v0;
        float currentEigenvalue = float4.Dot(float4x4.Transform(matrix, v), v) / float4.Dot(v, v);
        if (!float.IsFinite(currentEigenvalue)) return v;

        for (int i = 0; i < iterations; i++)
        {
            var oldEigenvalue = currentEigenvalue;
            // Normalizing keeps only the direction, so the vector neither grows nor vanishes, and
            // the Rayleigh quotient on the next line needs no division.
            float4 currentV = float4.Normalize(float4x4.Transform(matrix, v));
            currentEigenvalue = float4.Dot(float4x4.Transform(matrix, currentV), currentV);

            if (float.Abs(oldEigenvalue - currentEigenvalue) < eps)
                break;

            v = currentV;
        }

        return v;
    }

    // mul(v, matrix) is equivalent to mul(transpose(matrix), v);
    // if M ~ [a, b, c, d], mul(v, M) will result into: [v·a, v·b, v·c, v·d]
    public static float4 TransposedTransform(in float4x4 matrix, in float4 vector)
    {
        return new float4
        {
            X = float4.Dot(new float4(matrix.X.X, matrix.Y.X, matrix.Z.X, matrix.W.X), vector),
            Y = float4.Dot(new float4(matrix.X.Y, matrix.Y.Y, matrix.Z.Y, matrix.W.Y), vector),
            Z = float4.Dot(new float4(matrix.X.Z, matrix.Y.Z, matrix.Z.Z, matrix.W.Z), vector),
            W = float4.Dot(new float4(matrix.X.W, matrix.Y.W, matrix.Z.W, matrix.W.W), vector)
        };
    }

    //Avg positions
    public static void weighted_average_positions(Span<TransformTRS> outTransforms,
        Ellatix.Collections.NativeList<TransformTRS>[] animSamples, Span<float> blendWeights
    )
    {
        for (int i = 0; i < outTransforms.Length; i++)
        {
            outTransforms[i].Translation = float3.Zero;
        }

        // Weights are applied as given, not normalized: weights 0.25 and 0.75 on translations
        // (0,0,0) and (4,0,0) give (3,0,0). Each sample list must be no longer than outTransforms.
        for (int i = 0; i < blendWeights.Length; i++)
        {
            var samples = animSamples[i].AsSpan();
            for (var j = 0; j < samples.Length; j++)
            {
                outTransforms[j].Translation += blendWeights[i] * samples[j].Translation;
            }
        }
    }

    public static void weighted_average_rotations_ref(Span<TransformTRS> outTransforms,
        Span<TransformTRS> reference_rotations,
        Span<TransformTRS> animSamples,
        Span<float> blendWeights)
    {
        for (int i = 0; i < outTransforms.Length; i++)
        {
            outTransforms[i].Rotation = floatQuat.Zero;
        }

        for (int i = 0; i < blendWeights.Length; i++)
        {
            if (blendWeights[i] == 0) continue;
            // animSamples is one flat span: set i holds one transform per output, starting at
            // offset i·outTransforms.Length. Zero-weight sets are skipped.
            var samples = animSamples.Slice(i * outTransforms.Length, outTransforms.Length);
            for (int j = 0; j < samples.Length; j++)
            {
                var rot = samples[j].Rotation;
                // Expressing each rotation relative to the reference and forcing W ≥ 0 keeps every
                // term on the same side of the double cover, so q and -q cannot cancel in the sum.
                outTransforms[j].Rotation +=
                    QuatAbs(floatQuat.Inverse(reference_rotations[j].Rotation) * rot) * blendWeights[i];
            }
        }

        for (int i = 0; i < outTransforms.Length; i++)
        {
            // Turns the normalized sum back into an absolute rotation. If all weights are zero,
            // the sum stays zero and so does the result.
            outTransforms[i].Rotation =
                QuatAbs(reference_rotations[i].Rotation * floatQuat.NormalizeOrZero(outTransforms[i].Rotation));
        }
    }
    
    public static void weighted_average_rotations(Span<TransformTRS> outTransforms,
        Span<float4x4> accumRotations,
        Span<TransformTRS[]> animSamples,
        Span<float> blendWeights)
    {
        for (int i = 0; i < outTransforms.Length; i++)
        {
            outTransforms[i].Rotation = floatQuat.Zero;
        }

        for (int i = 0; i < animSamples.Length; i++)
        {
            var samples = animSamples[i].AsSpan().Slice(0, outTransforms.Length);
            for (int j = 0; j < samples.Length; j++)
            {
                var rot = samples[j].Rotation;
                // Adds the weighted outer product q·qᵀ, which is identical for q and -q, so no
                // sign alignment is needed. Whatever accumRotations holds on entry stays in the
                // sum.
                accumRotations[j] += new float4x4(
                     rot.X * rot.X, rot.X * rot.Y, rot.X * rot.Z, rot.X * rot.W,
                     rot.Y * rot.X, rot.Y * rot.Y, rot.Y * rot.Z, rot.Y * rot.W,
                     rot.Z * rot.X, rot.Z * rot.Y, rot.Z * rot.Z, rot.Z * rot.W,
                     rot.W * rot.X, rot.W * rot.Y, rot.W * rot.Z, rot.W * rot.W) * blendWeights[i];
            }
        }

        for (int j = 0; j < outTransforms.Length; j++)
        {
            float4
                v0 = new float4
                    (0,
                        0,
                        0,
                        1);
            // Power iteration starts from (0,0,0,1), the identity, for at most 64 steps. Because
            // each added outer product is symmetric, the transposed transform that follows equals
            // the plain one.
            var v = mat4_svd_dominant_eigen(accumRotations[j], v0, 64, 1e-8f);
            var q = float4.NormalizeOrZero(TransposedTransform(accumRotations[j], v));
            floatQuat rotation = QuatAbs(new floatQuat(q.X, q.Y, q.Z, q.W));
            outTransforms[j].Rotation = rotation;
        }
    }
}
