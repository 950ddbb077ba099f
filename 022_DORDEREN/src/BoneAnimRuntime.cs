/*
 * Drives the local pose of every bone in a skeleton from one animation at a time, crossfading from
 * the old pose when a new animation starts. PlayAnimation snapshots the current pose and estimates
 * each bone's linear and angular velocity from the last two frames. Update advances time, wraps it
 * within the loop period and samples the animation into Transforms. While inside the blend window,
 * it pushes the snapshot forward with those velocities and lerps it toward the sampled pose. All
 * five native lists are sized to BoneCount, are shared by these methods, and are released by
 * Dispose.
 */
using RenderCore;
using RenderCore.Animation;
using Ellatix.Collections;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class BoneAnimRuntime : IDisposable
    {
        public readonly NativeList<TransformTRS> Transforms;
        public readonly NativeList<float3> AngularVelocities;
        public readonly NativeList<float3> LinearVelocities;
        protected readonly NativeList<TransformTRS> PrevTransforms;
        protected readonly NativeList<TransformTRS> PreTransitionTransforms;
        /// <summary>
        /// Stays zero until the first Update with an animation, so a switch before any frame gets
        /// zero velocities.
        /// </summary>
        protected float PrevDt = 0;

        protected Skeleton Skeleton;

        protected IAnimation? CurrentAnimation;
        public bool IsBlending => CurrentAnimation != null && TimeSinceTransition <= BlendTime;
        protected float TimeSinceTransition = 0;
        protected float BlendTime = 0;

        public BoneAnimRuntime(Skeleton skeleton)
        {
            Skeleton = skeleton;
            Transforms = new NativeList<TransformTRS>(skeleton.BoneCount);
            // Setting Count makes the lists indexable up to BoneCount without appending elements.
            Transforms.Count = skeleton.BoneCount;
            AngularVelocities = new NativeList<float3>(skeleton.BoneCount);
            AngularVelocities.Count = skeleton.BoneCount;
            LinearVelocities = new NativeList<float3>(skeleton.BoneCount);
            LinearVelocities.Count = skeleton.BoneCount;
            PrevTransforms = new NativeList<TransformTRS>(skeleton.BoneCount);
            PrevTransforms.Count = skeleton.BoneCount;
            PreTransitionTransforms = new NativeList<TransformTRS>(skeleton.BoneCount);
            PreTransitionTransforms.Count = skeleton.BoneCount;
            if (Skeleton.DefaultLocalPose != null)
            {
                for (int i = 0; i < Transforms.Count; i++)
                    Transforms[i] = TransformTRS.FromMatrix(Skeleton.DefaultLocalPose[i]);
            }
            else
            {
                for (int i = 0; i < Transforms.Count; i++)
                    Transforms[i] = new TransformTRS();
            }
            // Seeding PrevTransforms with the start pose means the first velocity estimate
            // measures no motion.
            Transforms.AsSpan().CopyTo(PrevTransforms.AsSpan());
        }

        public void PlayAnimation(IAnimation animation, float blendTime = 0f)
        {
            // No blend if first animation
            if (CurrentAnimation == null)
                blendTime = 0f;

            CurrentAnimation = animation;
            TimeSinceTransition = 0;
            BlendTime = blendTime;

            // Capture current (mid-transition) pose so blending can stay continuous
            Transforms.AsSpan().CopyTo(PreTransitionTransforms.AsSpan());

            int boneCount = Skeleton.BoneCount;

            // Guards the division by PrevDt. For example, a bone that moved 0.1 units during a
            // 0.05 second frame gets a linear velocity of 2.
            if (PrevDt > 0f)
            {
                for (int i = 0; i < boneCount; i++)
                {
                    AngularVelocities[i] = AnimationUtils.QuatDiffAngularVelocity(
                        PrevTransforms[i].Rotation, Transforms[i].Rotation, PrevDt);

                    LinearVelocities[i] = (Transforms[i].Translation - PrevTransforms[i].Translation) / PrevDt;
                }
            }
            else
            {
                for (int i = 0; i < boneCount; i++)
                {
                    AngularVelocities[i] = float3.Zero;
                    LinearVelocities[i] = float3.Zero;
                }
            }

        }

        public void SetAnimation(IAnimation animation, float blendTime = 0)
        {
            // Compares by reference, so calling this every frame with the same animation does not
            // restart it or its blend.
            if (CurrentAnimation != animation)
                PlayAnimation(animation, blendTime);
        }

        public void SampleCurrentAnimation()
        {
            // Requires a current animation; a non-positive LoopPeriod samples time zero. Update calls
            // this only after its null check.
            var period = CurrentAnimation!.LoopPeriod;
            var animTime = TimeSinceTransition / period;
            // With a period of 2 and a time of 5, animTime is 2.5, its fractional part is 0.5, and
            // the sample time is 1.0.
            var looped = period > 0f ? (animTime - MathF.Floor(animTime)) * period : 0f;
            CurrentAnimation.Sample(looped, Transforms.AsSpan());
        }

        public void Update(float deltaTime)
        {
            // Time advances even without an animation, but it is reset by PlayAnimation.
            TimeSinceTransition += deltaTime;

            if (CurrentAnimation == null)
                return;

            float loopPeriod = CurrentAnimation.LoopPeriod;
            if (loopPeriod > 0f)
            {
                // Wrap into [BlendTime, BlendTime+period) if we ever drift
                if (TimeSinceTransition >= BlendTime + loopPeriod)
                    TimeSinceTransition = BlendTime + (TimeSinceTransition - BlendTime) % loopPeriod;
            }

            // Store previous transform BEFORE updating current
            Transforms.AsSpan().CopyTo(PrevTransforms.AsSpan());

            // Sample current animation
            SampleCurrentAnimation();

            // Handle blending if we're still within blend period
            if (TimeSinceTransition < BlendTime)
            {
                int boneCount = Skeleton.BoneCount;

                // Apply velocity integration to position the "previous" transforms forward in time
                // This gives us a smooth velocity-based estimate of where the previous animation
                // would have been at the current moment
                for (int i = 0; i < boneCount; i++)
                {
                    // The snapshot is advanced in place, so its extrapolated motion accumulates
                    // frame by frame.
                    var t = PreTransitionTransforms[i];
                    t.Translation += deltaTime * LinearVelocities[i];
                    t.Rotation = AnimationUtils.QuatIntegrateAngularVelocity(t.Rotation, AngularVelocities[i], deltaTime);
                    PreTransitionTransforms[i] = t;
                }

                // Blend between integrated previous transforms and current animation
                var blendFactor = TimeSinceTransition / BlendTime;
                for (int i = 0; i < boneCount; i++)
                {
                    var t = Transforms[i];
                    t.Rotation = floatQuat.Lerp(PreTransitionTransforms[i].Rotation, t.Rotation, blendFactor);
                    t.Translation = float3.Lerp(PreTransitionTransforms[i].Translation, t.Translation, blendFactor);
                    t.Scale = float3.Lerp(PreTransitionTransforms[i].Scale, t.Scale, blendFactor);
                    Transforms[i] = t;
                }
            }

            // Store dt for velocity calculations
            PrevDt = deltaTime;
        }

        public void Dispose()
        {
            Transforms.Dispose();
            AngularVelocities.Dispose();
            LinearVelocities.Dispose();
            PrevTransforms.Dispose();
            PreTransitionTransforms.Dispose();
        }
    }
}
