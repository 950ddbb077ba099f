/*
 * Post-animation processor that overlays a blink clip on the face bones and aims both eyes at a
 * target with a wandering gaze. UpdateLocalPose works on the local pose: it times random blinks,
 * samples BlinkAnim into a reusable buffer and mixes it into the expression-center and eye bones.
 * UpdateSkeleton runs once world transforms exist. It moves LookTarget into model space and limits
 * each eye's direction to MaxLookAtAngle around a forward axis. UpdateEyeDirections then switches
 * between camera and random gaze, adds small saccade offsets and rewrites the eye world
 * transforms. Timers and gaze state live in instance fields and carry over between calls.
 */
using System;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

public class CatEyeAnim : CatPostAnim
{
    /// <summary>
    /// This bone index is collapsed to zero scale after aiming, and a negative value turns that
    /// off.
    /// </summary>
    public int HideBone = -1;
    public required AnimationAssetRef BlinkAnim;
    /// <summary>
    /// This is a scene-space point, and UpdateSkeleton converts it with the inverse instance
    /// transform.
    /// </summary>
    public float3 LookTarget = float3.Zero;
    /// <summary>
    /// This is the limit in degrees between the look forward axis and an eye direction.
    /// </summary>
    public float MaxLookAtAngle = 30.0f;
    public float LookPitchOffsetDeg = 0.0f;
    public const float MIN_SACCADE_TIME = 0.5f;
    public const float MAX_SACCADE_TIME = 1.5f;
    public const float SACCADE_RADIUS = 0.1f;

    /// <summary>
    /// The bone keeps its translation and scale but loses its rotation. Orientation is rebuilt from
    /// the direction to target with UnitY as up, and the CreateLookTo view matrix is inverted to
    /// turn it into a bone placement.
    /// </summary>
    float4x4 LookAtTransform(float4x4 mat, float3 target)
    {
        float4x4.Decompose(mat, out float3 scale, out _, out float3 translation);
        var delta = target - translation;
        var lookAt = float4x4.CreateLookTo(translation, -delta,
            float3.UnitY);
        float4x4.Invert(lookAt, out lookAt);
        return float4x4.CreateScale(scale) * lookAt;
    }

    /// <summary>
    /// _blinkT counts seconds since the last blink started, and _nextBlinkTime (1 to 6 s) is when
    /// the next one starts. Starting at 0 makes the very first update begin a blink.
    /// </summary>
    float _blinkT = 0f;
    TransformTRS[]? _blinkPoseBuffer;
    /// <summary>
    /// This records that the buffer already holds the clip's final frame, so holding the end pose
    /// needs no more sampling.
    /// </summary>
    bool _blinkPoseAtClipEnd;
    float _nextBlinkTime = 0;
    Random _blinkRand = new(Environment.TickCount);
    public override void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt)
    {
        if (BlinkAnim == null) return;
        int boneCount = skeleton.WorldTransforms.Length;
        if (_blinkPoseBuffer == null || _blinkPoseBuffer.Length < boneCount)
        {
            _blinkPoseBuffer = new TransformTRS[boneCount];
            // A fresh buffer is empty, so the end pose has to be sampled again.
            _blinkPoseAtClipEnd = false;
        }

        // advance one real-time pass; between blinks keep holding the last completed eye pose
        _blinkT += dt;
        // For example, with _nextBlinkTime at 3.4, once _blinkT reaches 3.4 a new gap is drawn and
        // the clock restarts at 0.2, which makes animT start at 0.3.
        if (_blinkT >= _nextBlinkTime)
        {
            _nextBlinkTime = 1 + _blinkRand.NextSingle() * 5;
            _blinkT = 0.2f;
        }

        var eyeDelta = _blinkPoseBuffer.AsSpan(0, boneCount);
        // Clip time is _blinkT scaled by MAX_SACCADE_TIME, which is 1.5.
        var animT = _blinkT * MAX_SACCADE_TIME;
        var blinkDur = BlinkAnim.AnimLength;
        // Inside the clip the current frame is sampled, and past its end the final frame is
        // sampled once and then held.
        if (animT < blinkDur)
        {
            BlinkAnim.AnimationData.Sample(animT, eyeDelta);
            _blinkPoseAtClipEnd = false;
        }
        else if (!_blinkPoseAtClipEnd)
        {
            BlinkAnim.AnimationData.Sample(blinkDur, eyeDelta);
            _blinkPoseAtClipEnd = true;
        }

        // The same sampled buffer is mixed into three bones, and each call names the bone index.
        MixPoseLocal(skeleton, localPose, eyeDelta, CharacterAvatar.Expressions.ExpressionCenterIndex);
        MixPoseLocal(skeleton, localPose, eyeDelta, CharacterAvatar.Core.LeftEyeIndex);
        MixPoseLocal(skeleton, localPose, eyeDelta, CharacterAvatar.Core.RightEyeIndex);
    }

    /// <summary>
    /// This is saccade state: the small offset added to both eye targets, and the timer that picks
    /// a new one.
    /// </summary>
    float3 _currentSaccadeTarget = float3.Zero;
    float _saccadeTimer = 0f;
    float _nextSaccadeTime = 0f;
    Random _saccadeRand = new Random(Environment.TickCount);

    enum LookTargetMode
    {
        Camera,
        Random,
    }

    /// <summary>
    /// _eyeLookatT counts time in the current gaze mode until _nextLookatTime. _lastLookTarget is
    /// the model-space target kept while the simulation is paused.
    /// </summary>
    LookTargetMode _currentLookMode = LookTargetMode.Camera;
    float3 _randomLookDirection = float3.UnitZ;
    float _eyeLookatT = 0f;
    float _nextLookatTime = 0f;
    float3 _lastLookTarget = float3.UnitZ;

    /// <summary>
    /// Calculates direction needed to point z+ forward to target direction with some max angle in deg
    /// </summary>
    private float3 ClampDirection(float3 forward, float3 targetDir, float maxAngleDeg)
    {
        forward = float3.Normalize(forward);
        targetDir = float3.Normalize(targetDir);

        // Clamping keeps Acos defined when rounding pushes the dot product slightly outside -1 to
        // 1.
        float dot = float3.Dot(forward, targetDir);
        dot = Math.Clamp(dot, -1f, 1f);

        float angle = MathF.Acos(dot);
        float angleDeg = 180 / MathF.PI * angle;
        if (angleDeg <= maxAngleDeg)
        {
            // already within the max angle
            return targetDir;
        }

        // The ratio of allowed to actual angle becomes the slerp fraction. For example, a dot of
        // 0.5 gives 60 degrees, and with 30 allowed the fraction is 0.5, which turns halfway to
        // about 30 degrees off forward.
        float maxAngleRad = maxAngleDeg / angleDeg;

        floatQuat rotation = LookRotationSafe(forward, float3.UnitY);
        floatQuat targetRotation = LookRotationSafe(targetDir, float3.UnitY);

        floatQuat clampedRotation = floatQuat.Slerp(rotation, targetRotation, maxAngleRad);

        // Rotating +Z by the blended rotation gives the clamped direction, because
        // LookRotationSafe maps +Z to its forward.
        return float3.Transform(float3.UnitZ, clampedRotation);
    }

    /// <summary>
    /// The rotation matrix rows are right, up and forward, so +Z maps to forward. A near-zero
    /// forward yields identity, and a near-zero up falls back to UnitY.
    /// </summary>
    floatQuat LookRotationSafe(float3 forward, float3 up)
    {
        float fLenSq = forward.LengthSquared();
        if (fLenSq < 1e-6f)
            return floatQuat.Identity;

        // normalize forward
        forward /= MathF.Sqrt(fLenSq);

        float uLenSq = up.LengthSquared();
        if (uLenSq < 1e-6f)
            up = float3.UnitY;
        else
            up /= MathF.Sqrt(uLenSq);

        // if forward and up are nearly colinear, nudge up
        float dot = float3.Dot(up, forward);
        // Within about 2.6 degrees of parallel the cross product becomes unstable. In that case
        // UnitY is used as up, or UnitX if forward itself is nearly vertical.
        if (MathF.Abs(dot) > 0.999f)
        {
            up = MathF.Abs(forward.Y) < 0.99f ? float3.UnitY : float3.UnitX;
        }

        // build orthonormal basis
        float3 right = float3.Normalize(float3.Cross(up, forward));
        float3 newUp = float3.Cross(forward, right);

        // convert to quaternion
        float m00 = right.X, m01 = right.Y, m02 = right.Z;
        float m10 = newUp.X, m11 = newUp.Y, m12 = newUp.Z;
        float m20 = forward.X, m21 = forward.Y, m22 = forward.Z;

        var rotMat = new float4x4(
            m00, m01, m02, 0,
            m10, m11, m12, 0,
            m20, m21, m22, 0,
            0, 0, 0, 1);

        return floatQuat.CreateFromRotationMatrix(rotMat);
    }

    public override void UpdateSkeleton(float4x4 transform, Skeleton skeleton, float dt)
    {
        // Eye bone transforms are in model space, so the scene-space LookTarget is brought into
        // the same space.
        float4x4.Invert(transform, out var invCatMat);

        float3 target;
        // While the simulation speed is near zero, LookTarget is not re-read and the last
        // converted target is reused.
        if (Universe.SimulationSpeed > 0.0001)
        {
            target = float3.Transform(LookTarget, invCatMat);
            _lastLookTarget = target;
        }
        else
        {
            target = _lastLookTarget;
        }

        // Both eyes are clamped around the same forward axis but toward their own directions, so
        // they converge on near targets.
        var forward = LookForwardBasis();
        // to left eye
        var eyePosL = skeleton.WorldTransforms[CharacterAvatar.Core.LeftEyeIndex].Translation;
        var dirL = float3.Normalize(target - eyePosL);
        var clampedDirL = ClampDirection(forward, dirL, MaxLookAtAngle);

        //to right eye
        var eyePosR = skeleton.WorldTransforms[CharacterAvatar.Core.RightEyeIndex].Translation;
        var dirR = float3.Normalize(target - eyePosR);
        var clampedDirR = ClampDirection(forward, dirR, MaxLookAtAngle);

        UpdateEyeDirections(skeleton, target, eyePosL, clampedDirL, eyePosR, clampedDirR, dt);

        // This runs last, so it overrides any transform written for that bone above.
        if (HideBone >= 0)
        {
            skeleton.WorldTransforms[HideBone] = float4x4.CreateScale(0);
        }
    }

    /// <summary>
    /// This is unit +Z tilted by LookPitchOffsetDeg about X; for example, 30 degrees gives (0, 0.5,
    /// 0.866).
    /// </summary>
    float3 LookForwardBasis()
    {
        if (LookPitchOffsetDeg == 0.0f)
        {
            return new float3(0.0f, 0.0f, 1.0f);
        }

        // Bone-local: pitch about body X.
        float pitch = System.MathF.PI / 180.0f * LookPitchOffsetDeg;
        return new float3(0.0f, System.MathF.Sin(pitch), System.MathF.Cos(pitch));
    }

    /// <summary>
    /// Random mode ignores the per-eye direction, so both eyes share one direction.
    /// </summary>
    private float3 GetLookDirection(float3 clampedDirCamera)
    {
        switch (_currentLookMode)
        {
            case LookTargetMode.Camera:
                return clampedDirCamera;
            case LookTargetMode.Random:
                return _randomLookDirection;
            default:
                return clampedDirCamera;
        }
    }

    private void UpdateLookTargetMode()
    {
        // A Next(100) result below 60 picks the camera, so about 60 percent of switches look at
        // the camera.
        int randomChoice = _saccadeRand.Next(100);

        if (randomChoice < 60)
        {
            // look at camera
            _currentLookMode = LookTargetMode.Camera;
            // Camera gaze lasts 3 to 7 seconds.
            _nextLookatTime = 3f + (float)_saccadeRand.NextDouble() * 4f;
        }
        else
        {
            // look in random direction
            _currentLookMode = LookTargetMode.Random;

            // add some yaw (left right)
            var yawRad = (float)_saccadeRand.NextDouble() * MathF.PI * 2f;

            // add pitch, between -45 and 45 degrees
            var pitchRand = ((float)_saccadeRand.NextDouble() * 0.5f) - 0.25f;
            // pitchRand lies in -0.25 to 0.25, and multiplying by pi gives -45 to 45 degrees.
            var pitchRad = pitchRand * MathF.PI;

            // convert to direction
            var randomDir = new float3(
                MathF.Cos(pitchRad) * MathF.Sin(yawRad),
                MathF.Sin(pitchRad),
                MathF.Cos(pitchRad) * MathF.Cos(yawRad)
            );

            // Random directions are clamped to a quarter of MaxLookAtAngle, which is 7.5 degrees
            // with the default 30.
            _randomLookDirection = ClampDirection(LookForwardBasis(), randomDir, MaxLookAtAngle / 4);

            // Random gaze lasts 2 to 5 seconds.
            _nextLookatTime = 2f + (float)_saccadeRand.NextDouble() * 3f;
        }

        // Restarting the mode timer here starts the new interval.
        _eyeLookatT = 0f;
    }

    /// <summary>
    /// This picks an offset within plus or minus SACCADE_RADIUS on X and Y and half that on Z, plus
    /// a next saccade delay of 0.5 to 1.5 seconds.
    /// </summary>
    private void UpdateSaccades()
    {
        // pick a random offset within a box of SACCADE_RADIUS
        var offsetDirX = ((float)_saccadeRand.NextDouble() * 2f - 1f) * SACCADE_RADIUS;
        var offsetDirY = ((float)_saccadeRand.NextDouble() * 2f - 1f) * SACCADE_RADIUS;
        var offsetDirZ = ((float)_saccadeRand.NextDouble() * 2f - 1f) * SACCADE_RADIUS * 0.5f;

        _currentSaccadeTarget = new float3(offsetDirX, offsetDirY, offsetDirZ);

        _nextSaccadeTime = (float)_saccadeRand.NextDouble() * 1.0f + MIN_SACCADE_TIME;
        _saccadeTimer = 0f;
    }

    private void UpdateEyeDirections(Skeleton skeleton, float3 target, float3 eyePosL, float3 clampedDirL, float3 eyePosR,
        float3 clampedDirR, float dt)
    {
        _eyeLookatT += dt;
        _saccadeTimer += dt;

        // if target gets too far away, look in a random direction
        if ((target - eyePosL).LengthSquared() >= 1e6f)
        {
            // A target 1000 units or more from the left eye (squared distance 1e6) forces random
            // mode without resetting the mode timer. Once the target is back in range, a new mode
            // is picked as soon as that timer has run out.
            _currentLookMode = LookTargetMode.Random;
        }
        else if (_eyeLookatT >= _nextLookatTime)
        {
            UpdateLookTargetMode();
        }

        if (_saccadeTimer >= _nextSaccadeTime)
        {
            UpdateSaccades();
        }

        var lookDirL = GetLookDirection(clampedDirL);
        // Each eye's target is its position plus a unit step along the chosen direction, plus the
        // shared saccade offset.
        var targetL = eyePosL + lookDirL + _currentSaccadeTarget;

        var lookDirR = GetLookDirection(clampedDirR);
        var targetR = eyePosR + lookDirR + _currentSaccadeTarget;

        // The eye world transforms are written directly, after the skeleton's world pass has
        // produced them.
        skeleton.SetWorldTransform(CharacterAvatar.Core.LeftEyeIndex,
            LookAtTransform(skeleton.WorldTransforms[CharacterAvatar.Core.LeftEyeIndex], targetL));

        skeleton.SetWorldTransform(CharacterAvatar.Core.RightEyeIndex,
            LookAtTransform(skeleton.WorldTransforms[CharacterAvatar.Core.RightEyeIndex], targetR));
    }
}
