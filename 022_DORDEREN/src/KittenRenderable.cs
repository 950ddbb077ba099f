/*
 * Animates and draws one kitten character each frame. The constructor loads the character's
 * optional ground, ladder, jump, swim and seated clips, pairs some of them into blend samplers,
 * builds a directional blend for MMU flight, and registers expression, eye and ear processors on
 * the model. UpdateRenderData is the per frame entry point: it sets fur and animation detail from
 * distance, picks clips through either the seated idle schedule or the locomotion state and jump
 * chain, then advances the model and draws the body, fur, helmet, MMU and cosmetics on their bone
 * sockets. Jump chain stage, countdown, playback rate and idle schedule persist between calls.
 * Once a call in a frame has run with the model updating, later calls in that frame run with zero
 * dt.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using RenderCore.Animation;

namespace DORDEREN
{
    /// <summary>
    /// Each instance constructs its own CharacterAvatar and adds its processors and samplers to
    /// that avatar's model, so none of the animation state below is shared between kittens.
    /// </summary>
    public class KittenRenderable
    {
        
        /// <summary>
        /// characterId serves both as the avatar's asset name and as the ModLibrary key for the
        /// character reference. Every ground clip is optional: when the ground animations reference
        /// or one of its entries is absent, LoadGroundAnim yields null, and each later use checks
        /// for that. The seated flag is fixed for the lifetime of the instance and chooses between
        /// the seated path and the locomotion path in UpdateRenderData.
        /// </summary>
        public KittenRenderable(string characterId, bool seated = false)
        {
            _seated = seated;
            _characterAvatar = new CharacterAvatar((Core.AssetName)characterId);
            var characterReference = ModLibrary.Get<CharacterReference>(characterId);
            var groundAnimations = characterReference.CharacterGroundAnimations?.Get();
            _groundIdleAnim = LoadGroundAnim(groundAnimations?.AnimIdle);
            _groundWalkAnim = LoadGroundAnim(groundAnimations?.AnimWalk);
            _groundRunAnim = LoadGroundAnim(groundAnimations?.AnimRun);
            _ladderAnim = LoadGroundAnim(groundAnimations?.AnimLadder);
            _jumpIntroAnim = LoadGroundAnim(groundAnimations?.AnimJump);
            _flailAnim = LoadGroundAnim(groundAnimations?.AnimTumble);
            _jumpLandAnim = LoadGroundAnim(groundAnimations?.AnimJumpLand);
            _moonWalkAnim = LoadGroundAnim(groundAnimations?.AnimMoonWalk);
            _moonRunAnim = LoadGroundAnim(groundAnimations?.AnimMoonRun);
            _swimAnim = LoadGroundAnim(groundAnimations?.AnimSwim);
            _swimIdleAnim = LoadGroundAnim(groundAnimations?.AnimSwimIdle);
            // The swim pair is built only when both swim clips load; without it the swimming
            // branch plays a single clip instead. The idle clip is passed first, and
            // _swimBlendWeight is written to the pair's Weight on each swimming tick.
            if (_swimIdleAnim != null && _swimAnim != null)
                _swimPairSampler = new AnimationPairBlendSampler(_swimIdleAnim, _swimAnim);
            // The walk pair crossfades ground walk with moonwalk by the gravity based weight in
            // UpdateGroundedClipSelection; without a moonwalk clip the plain walk clip plays.
            if (_moonWalkAnim != null && _groundWalkAnim != null)
                _walkPairSampler = new AnimationPairBlendSampler(_groundWalkAnim, _moonWalkAnim);
            // The run pair falls back to the moonwalk clip when no moon run clip exists, so a
            // character with only a moonwalk still gets a low gravity blend while sprinting.
            var moonRunAnim = _moonRunAnim ?? _moonWalkAnim;
            if (moonRunAnim != null && _groundRunAnim != null)
                _runPairSampler = new AnimationPairBlendSampler(_groundRunAnim, moonRunAnim);
            // Seated clips load only here, so for a kitten built unseated the seated clip fields
            // stay null.
            if (seated) LoadSeatedAnims(groundAnimations);

            // Every sclera mesh is drawn with the shared eye renderer material, and the fur sub
            // mesh is excluded from SSAO.
            foreach (var scleraMeshIndex in _characterAvatar.Core.ScleraMeshIndices)
                _characterAvatar.Core.CharacterModel.OverrideMaterial(scleraMeshIndex, Program.Instance.CharacterRenderResources.EyeRenderer, false);
            _characterAvatar.Core.CharacterModel.SsaoIgnoreMeshIndices.Add(_characterAvatar.Fur.FurSubMesh);

            // The first clip is the MMU idle. A seated kitten prefers its seated idle, then the
            // ground idle, and keeps the MMU idle only when both are missing.
            var initialIdle = _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim;
            if (seated) initialIdle = _seatedIdleAnim ?? _groundIdleAnim ?? initialIdle;
            _characterAvatar.Core.CharacterModel.SetAnimation(initialIdle, 0.2f);

            // The reactive default is the first Scared clip. Personalities matched below replace
            // it with a random clip from their own list, and any personality without a case keeps
            // the Scared clip.
            AnimationAssetRef? catExpressionAnim = _characterAvatar.Expressions.Scared?[0];
            switch (_characterAvatar.Personality)
            {
                case CharacterAvatar.CharacterPersonality.Cheerful:
                    // Random.Shared.Next(Count) returns an index from 0 to Count minus 1, so each
                    // clip in the list is equally likely.
                    catExpressionAnim = _characterAvatar.Expressions.Happy?[Random.Shared.Next(_characterAvatar.Expressions.Happy.Count)];
                    break;
                case CharacterAvatar.CharacterPersonality.Curious:
                    catExpressionAnim = _characterAvatar.Expressions.Awe?[Random.Shared.Next(_characterAvatar.Expressions.Awe.Count)];
                    break;
                case  CharacterAvatar.CharacterPersonality.Gruff:
                    catExpressionAnim = _characterAvatar.Expressions.Angry?[Random.Shared.Next(_characterAvatar.Expressions.Angry.Count)];
                    break;
                case CharacterAvatar.CharacterPersonality.Woeful:
                    catExpressionAnim = _characterAvatar.Expressions.Sad?[Random.Shared.Next(_characterAvatar.Expressions.Sad.Count)];
                    break;
            }

            InitializeAnimationDirectionalBlend();
            // A Neutral kitten gets no personality processor. When one is added, it comes before
            // the reactive expression in AnimProcessors, and both have priority 1.0.
            if (_characterAvatar.Personality != CharacterAvatar.CharacterPersonality.Neutral)
            {
                _catPersonalityExpressionAnim = new CatExpressionAnim
                {
                    ExpressionAnim = catExpressionAnim,
                    CharacterAvatar = _characterAvatar,
                    ExpressionWeight = 1.0f,
                    Priority = 1.0f
                };
                _characterAvatar.Core.CharacterModel.AnimProcessors.Add(_catPersonalityExpressionAnim);
            }
            
            // This reactive processor always uses the first Scared clip. Its ExpressionWeight
            // starts at 1.0 and is pulled each frame in UpdateRenderData toward an intensity
            // derived from acceleration.
            _catExpressionAnim = new CatExpressionAnim
            {
                ExpressionAnim = _characterAvatar.Expressions.Scared?[0],
                CharacterAvatar = _characterAvatar,
                ExpressionWeight = 1.0f,
                Priority = 1.0f
            };
            _characterAvatar.Core.CharacterModel.AnimProcessors.Add(_catExpressionAnim);

            // The eye processor receives its pitch offset on each locomotion tick in
            // UpdateLocomotionAnimationState. With priority 0.8 it is culled at 0.8 times the cull
            // distance in UpdateAnimationLod, which is 36 for the default of 45.
            _catEyeAnim = new CatEyeAnim
            {
                CharacterAvatar = _characterAvatar,
                BlinkAnim = _characterAvatar.Animations.BlinkAnim,
                MaxLookAtAngle = 30.0f,
                Priority = 0.8f,
            };
            _characterAvatar.Core.CharacterModel.AnimProcessors.Add(_catEyeAnim);
            
            // The ear processor plays the helmet mask clip on the ear bones at full weight when
            // standing and at zero weight when seated, the same case in which the helmet is
            // disabled below. Its priority of 2 doubles its cull distance in UpdateAnimationLod to
            // 90 for the default of 45.
            _catEarAnim = new CatEarAnim
            {
                ExpressionAnim = _characterAvatar.Animations.HelmetMaskAnim,
                ExpressionWeight = seated ? 0.0f : 1.0f,
                EarBones = _characterAvatar.Animations.AnimationMasks.EarsMask,
                CharacterAvatar = _characterAvatar,
                Priority = 2f
            };
            _characterAvatar.Core.CharacterModel.AnimProcessors.Add(_catEarAnim);

            // The gear would only block the camera's view of the cat's face.
            if (seated)
            {
                _characterAvatar.Attachments.Mmu.Enabled = false;
                _characterAvatar.Attachments.Helmet.Enabled = false;
                // The first seated idle action is due between 45 and 75 on the seated clock, which
                // starts at zero; a random draw of 0.5 gives 60.
                _nextIdleActionTime = float.Lerp(IDLE_ACTION_MIN_INTERVAL, IDLE_ACTION_MAX_INTERVAL, Random.Shared.NextSingle());
            }
        }

        /// <summary>
        /// Seven candidates sit at the six unit axis positions plus the origin, which holds the MMU
        /// idle, so a zero sample position lands on the idle. Left is at positive X and right at
        /// negative X. Compile runs after every candidate has been added and before the sampler is
        /// created. UpdateMmuBodyAnimationAsset later moves the sample position inside the unit
        /// cube.
        /// </summary>
        private void InitializeAnimationDirectionalBlend()
        {
            var animationDirectionalBlend = new AnimationDirectionalBlend();
            animationDirectionalBlend.Skeleton = _characterAvatar.Core.CharacterModel.Skeleton;
            
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveBackwardLoopAnim,
                Position = new float3(0, 0, -1),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveForwardLoopAnim,
                Position = new float3(0, 0, 1),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveUpLoopAnim,
                Position = new float3(0, 1, 0),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveDownLoopAnim,
                Position = new float3(0, -1, 0),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveLeftLoopAnim,
                Position = new float3(1, 0, 0),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuMoveRightLoopAnim,
                Position = new float3(-1, 0, 0),
            });
            animationDirectionalBlend.BlendCandidates.Add(new AnimationDirectionalBlend.BlendCandidate()
            {
                Animation =  _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim,
                Position = new float3(0, 0, 0),
            });

            animationDirectionalBlend.Compile();
            _blendSampler = new AnimationDirectionalBlendSampler(animationDirectionalBlend);
        }

        /// <summary>
        /// The steps run in a fixed order. Distance detail comes first so ShouldUpdate is current,
        /// then the jump countdown, clip selection, the reactive expression weight and the body
        /// transform. The model's animation step and draw follow, then the fur, and finally each
        /// attachment placed on its bone socket. Attachment bone transforms are read after the
        /// model's UpdateAnimation call.
        /// </summary>
        public void UpdateRenderData(
            Viewport viewport,
            int inFrameIndex,
            double dt,
            float4x4 transform,
            double3 acceleration,
            double3 angularAcceleration,
            in LocomotionState locomotionState,
            in KittenAnimInputs animInputs)
        {
            // The guard on FrameNumber keeps the animation to a single advance per frame,
            // however many renderable passes share that frame.
            bool firstOfFrame = Program.FrameNumber != _lastAnimAdvanceFrameNumber;
            // On a repeated call, every later step that scales by dt sees zero, including the
            // countdown, the damping and the arm scrub.
            if (!firstOfFrame) dt = 0d;

            var translation = transform.Translation;
            UpdateFurShellCount(translation);
            UpdateAnimationLod(_characterAvatar.Core.CharacterModel, translation);
            // The frame is recorded only while the model updates, so a kitten beyond its cull
            // distance gets the real dt on every call in the frame.
            if (firstOfFrame && _characterAvatar.Core.CharacterModel.ShouldUpdate)
                _lastAnimAdvanceFrameNumber = Program.FrameNumber;

            // The jump chain's countdown runs in simulation time, so it stops when the simulation does.
            if (_jumpChainCountdown > 0f && _characterAvatar.Core.CharacterModel.ShouldUpdate)
            {
                // The countdown advances in clip time. With dt 0.016, simulation speed 1, achieved
                // fraction 1 and a playback rate of 2, it drops by 0.032. The rate read here is
                // the one chosen on the previous frame, because the locomotion update runs below.
                double stepDt = dt * Universe.GetSimulationSpeed() * Universe.GetAchivedSpeedFraction()
                    * _groundAnimPlaybackRate;
                // Clamped at zero, so the stage checks in AdvanceJumpChain can test for less than
                // or equal to zero.
                _jumpChainCountdown = float.Max(0f, _jumpChainCountdown - (float)stepDt);
            }

            // A seated kitten only plays its seated idle; otherwise the locomotion state picks the clips.
            if (_seated)
            {
                UpdateSeatedAnimationState(dt);
            }
            else
            {
                // simDt is scaled by simulation speed but not by the playback rate; here it drives
                // the swim blend damping.
                UpdateLocomotionAnimationState(in locomotionState, in animInputs,
                    (float)(dt * Universe.GetSimulationSpeed() * Universe.GetAchivedSpeedFraction()));

                // The Mmu state tested here is written by the locomotion update just above, so a
                // switch into MMU mode drives the body blend on the same frame.
                if (_characterAvatar.Core.State == CharacterAvatar.CharacterState.Mmu && _characterAvatar.Attachments.Mmu.HasAttachment)
                {
                    UpdateMmuBodyAnimationAsset(dt, acceleration, angularAcceleration);
                }
            }

            // Intensity ranges from 0 to 1. For an acceleration length of 0.0005 and an angular
            // acceleration length of 0.02, the terms are 0.5 and 1 after clamping, giving 0.75.
            // The damping uses the frame dt rather than simulation time.
            float intensity = float.Clamp((float)acceleration.Length() * 1000.0f, 0.0f, 1.0f);
            intensity += float.Clamp((float)angularAcceleration.Length() * 100.0f, 0.0f, 1.0f);
            intensity /= 2.0f;
            _catExpressionAnim.ExpressionWeight = AnimationUtils.DampingExact(_catExpressionAnim.ExpressionWeight, intensity, 0.2f, (float)dt);

            // On a ladder the body is pushed out by the difference between the physical and the visual standoff.
            var bodyOffset = ModelToBodyMatrix();
            // Worked example: a LadderStandoff of 0.3 and a LadderVisualStandoff of 0.1 shift the
            // body 0.2 along X. A visual standoff larger than the physical one gives no shift.
            if (locomotionState.Mode == LocomotionMode.Ladder)
            {
                var tuning = KittenLocomotionTuning.Current;
                float standoff = float.Max(0f, tuning.LadderStandoff - tuning.LadderVisualStandoff);
                bodyOffset *= float4x4.CreateTranslation(new float3(standoff, 0f, 0f));
            }
            // The body matrix, including any ladder shift, is applied before the caller's
            // transform.
            _characterAvatar.Core.CharacterModel.Transform = bodyOffset * transform;
            // modelDt includes _groundAnimPlaybackRate, so the rate and FreezeAnimation chosen
            // during clip selection take effect in this UpdateAnimation call.
            double modelDt = dt * Universe.GetSimulationSpeed() * Universe.GetAchivedSpeedFraction() * _groundAnimPlaybackRate;
            _characterAvatar.Core.CharacterModel.UpdateAnimation(modelDt);
            _characterAvatar.Core.CharacterModel.Draw();

            // The fur is drawn after the body, with the shell count set earlier by
            // UpdateFurShellCount.
            _characterAvatar.Fur.CatFurRenderable.Draw();

            #region Helmet
            
            if (_characterAvatar.Attachments.Helmet.HasAttachment)
            {
                float4x4 bone = _characterAvatar.Core.CharacterModel.GetBoneTransform(_characterAvatar.Attachments.Helmet.SocketIndex);
                // This conversion rotates about Z and then X, the reverse order of the rotations
                // in ModelToBodyMatrix. Each attachment's final transform is its own offset, then
                // the conversion, then the bone; the MMU and cosmetics below repeat the same
                // composition.
                float4x4 transformToCharacterSpace = float4x4.CreateRotationZ(-MathF.PI / 2.0f) * float4x4.CreateRotationX(-MathF.PI / 2.0f);
                _characterAvatar.Attachments.Helmet.HelmetMesh.Transform = 
                    _characterAvatar.Attachments.Helmet.HelmetTransform * (transformToCharacterSpace * bone);
                _characterAvatar.Attachments.Helmet.VisorMesh.Transform = 
                    _characterAvatar.Attachments.Helmet.VisorTransform * (transformToCharacterSpace * bone);
                
                _characterAvatar.Attachments.Helmet.HelmetMesh.Draw();
                _characterAvatar.Attachments.Helmet.VisorMesh.Draw();
            }

            #endregion
            
            #region Mmu

            if (_characterAvatar.Attachments.Mmu.HasAttachment)
            {
                float4x4 bone = _characterAvatar.Core.CharacterModel.GetBoneTransform(_characterAvatar.Attachments.Mmu.SocketIndex);
                float4x4 transformToCharacterSpace = float4x4.CreateRotationZ(-MathF.PI / 2.0f) * float4x4.CreateRotationX(-MathF.PI / 2.0f);

                // The arm scrub moves toward the start of its clip while RCS is enabled and toward its
                // end otherwise, at simulation speed. The first update snaps straight to the target.
                AnimationScrubSampler? armScrub = _characterAvatar.Attachments.Mmu.ArmScrub;
                if (armScrub != null)
                {
                    // Worked example: with an AnimLength of 1, RCS off and Time at 0.2, a step of
                    // 0.016 moves Time to 0.216. Min and Max keep it from passing the target.
                    float targetTime = animInputs.RcsEnabled ? 0f : armScrub.AnimLength;
                    float scrubSpeed = (float)(dt * Universe.GetSimulationSpeed() * Universe.GetAchivedSpeedFraction());
                    // _mmuArmScrubInitialized is per instance, so the snap happens on the first
                    // update that finds an arm scrub.
                    if (!_mmuArmScrubInitialized)
                    {
                        armScrub.Time = targetTime;
                        _mmuArmScrubInitialized = true;
                    }
                    else if (armScrub.Time < targetTime)
                    {
                        armScrub.Time = float.Min(armScrub.Time + scrubSpeed, targetTime);
                    }
                    else
                    {
                        armScrub.Time = float.Max(armScrub.Time - scrubSpeed, targetTime);
                    }
                }

                // The MMU mesh animates with the frame dt, which is not scaled by simulation speed
                // or playback rate as the body's modelDt is.
                _characterAvatar.Attachments.Mmu.MmuMesh.UpdateAnimation(dt);
                _characterAvatar.Attachments.Mmu.MmuMesh.Transform = 
                    _characterAvatar.Attachments.Mmu.Transform * (transformToCharacterSpace * bone);
                
                _characterAvatar.Attachments.Mmu.MmuMesh.Draw();
            }
            #endregion
            
            // Cosmetics are placed and drawn every frame, whatever the locomotion mode or seating.
            foreach (CharacterAvatar.CosmeticAttachment cosmeticAttachment in _characterAvatar.Attachments.CosmeticAttachments)
            {
                float4x4 bone = _characterAvatar.Core.CharacterModel.GetBoneTransform(cosmeticAttachment.SocketIndex);
                float4x4 transformToCharacterSpace = float4x4.CreateRotationZ(-MathF.PI / 2.0f) * float4x4.CreateRotationX(-MathF.PI / 2.0f);
                cosmeticAttachment.Mesh.Transform = cosmeticAttachment.Transform * (transformToCharacterSpace * bone);
                cosmeticAttachment.Mesh.Draw();
            }
        }

        /// <summary>
        /// Applies the avatar scale, then a rotation about X, then one about Z, each by minus a
        /// quarter turn. Both UpdateRenderData and GetBoneAsmbOffset use it.
        /// </summary>
        private float4x4 ModelToBodyMatrix() => 
            float4x4.CreateScale(_characterAvatar.Core.Scale) * 
            float4x4.CreateRotationX(-MathF.PI / 2.0f) * float4x4.CreateRotationZ(-MathF.PI / 2.0f);

        /// <summary>
        /// Passes the bone's local position through the body matrix only, without the caller's
        /// transform or the ladder shift, so the result is in the frame of the transform given to
        /// UpdateRenderData.
        /// </summary>
        public float3 GetBoneAsmbOffset(int boneIdx) => 
            float3.Transform(_characterAvatar.Core.CharacterModel.GetBoneLocalPosition(boneIdx), ModelToBodyMatrix());

        /// <summary>
        /// Scans the skeleton's bone names in order with an invariant, case insensitive comparison,
        /// so when names are duplicated the first index wins. Returns false with index -1 when the
        /// name list is null or nothing matches.
        /// </summary>
        public bool TryFindBoneIndex(string boneName, out int boneIndex)
        {
            var boneNames = _characterAvatar.Core.CharacterModel.Skeleton.BoneNames;
            boneIndex = -1;

            if (boneNames == null)
            {
                return false;
            }

            for (int i = 0; i < boneNames.Count; i++)
            {
                if (string.Equals(boneNames[i], boneName, StringComparison.InvariantCultureIgnoreCase))
                {
                    boneIndex = i;
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Read only views of the playback rate and jump chain state computed during
        /// UpdateRenderData.
        /// </summary>
        public float GroundAnimPlaybackRate => _groundAnimPlaybackRate;
        public JumpChainStage JumpChainStage => _jumpChainStage;
        public float JumpChainCountdown => _jumpChainCountdown;

        private DORDEREN.CharacterAvatar _characterAvatar;

        /// <summary>
        /// Damped MMU accelerations kept between frames, so the directional blend eases toward new
        /// input.
        /// </summary>
        private float3 _smoothAccel = float3.Zero;
        private float3 _smoothAngleAccel = float3.Zero;
        private int _animationIdleIndex;
        /// <summary>
        /// Simulation scaled seconds since the last MMU input above threshold; reset to zero
        /// whenever the directional blend plays.
        /// </summary>
        private float _timeSinceLastInput;
        private bool _previouslyRendered = false;
        /// <summary>
        /// _isPlayingIdleAction, _nextIdleActionTime and _idleActionEndTime hold the single idle
        /// schedule. A seated kitten drives it with the seated clock and others with player time;
        /// since _seated never changes, each instance uses only one of these time bases.
        /// </summary>
        private bool _isPlayingIdleAction;
        private bool _mmuArmScrubInitialized;
        /// <summary>
        /// Bounds of the random wait between idle actions, in the units of the time passed to
        /// AdvanceIdleActionSchedule.
        /// </summary>
        private const float IDLE_ACTION_MIN_INTERVAL = 45.0f;
        private const float IDLE_ACTION_MAX_INTERVAL = 75.0f;
        private double _nextIdleActionTime;
        private double _idleActionEndTime;
        private CatEarAnim _catEarAnim;
        private CatExpressionAnim _catPersonalityExpressionAnim;
        /// <summary>
        /// Reactive expression whose weight follows acceleration, separate from the personality
        /// processor above.
        /// </summary>
        private CatExpressionAnim _catExpressionAnim;
        private CatEyeAnim _catEyeAnim;
        
        /// <summary>
        /// Samples the MMU directional blend built in InitializeAnimationDirectionalBlend.
        /// </summary>
        private AnimationDirectionalBlendSampler _blendSampler;
        /// <summary>
        /// Any clip below may be null when the character lacks it.
        /// </summary>
        private AnimationAssetRef? _groundIdleAnim;
        private AnimationAssetRef? _groundWalkAnim;
        private AnimationAssetRef? _groundRunAnim;
        private AnimationAssetRef? _ladderAnim;
        private AnimationAssetRef? _jumpIntroAnim;
        private AnimationAssetRef? _flailAnim;
        private AnimationAssetRef? _jumpLandAnim;
        private AnimationAssetRef? _seatedIdleAnim;
        private List<AnimationAssetRef>? _seatedIdleActionAnims;
        private AnimationAssetRef? _moonWalkAnim;
        private AnimationAssetRef? _moonRunAnim;
        private AnimationAssetRef? _swimAnim;
        private AnimationAssetRef? _swimIdleAnim;
        // Crossfades between paired clips; set up in the constructor.
        private AnimationPairBlendSampler? _swimPairSampler;
        private AnimationPairBlendSampler? _walkPairSampler;
        private AnimationPairBlendSampler? _runPairSampler;
        /// <summary>
        /// Fixed at construction; selects the seated or the locomotion path each frame.
        /// </summary>
        private readonly bool _seated;
        // Simulation time driving the seated idle schedule.
        private double _seatedClock;
        /// <summary>
        /// The current jump chain stage and the time left in it, in clip time. Flail and None carry
        /// a zero countdown.
        /// </summary>
        private JumpChainStage _jumpChainStage;
        private float _jumpChainCountdown;
        /// <summary>
        /// Set on entering any stage other than None and cleared once the clip is restarted, so a
        /// stage restarts its clip only once.
        /// </summary>
        private bool _jumpChainRestart;
        /// <summary>
        /// NaN means no fire time has been seen yet, so the first tick only records the value and
        /// never opens a chain.
        /// </summary>
        private double _lastJumpFiredTime = double.NaN;
        /// <summary>
        /// Rail position from the previous tick, compared for exact equality to detect a kitten
        /// standing still on a ladder.
        /// </summary>
        private float _lastLadderRailT;
        private float _swimBlendWeight;
        /// <summary>
        /// Reset to 1 on each locomotion tick and scaled by the mode. It multiplies both the
        /// model's animation step and the jump countdown.
        /// </summary>
        private float _groundAnimPlaybackRate = 1.0f;
        // Keeps the animation from advancing more than once per frame.
        private ulong _lastAnimAdvanceFrameNumber = ulong.MaxValue;
        
        #region Idle Animation

        /// <summary>
        /// The action list is created at the first clip that loads, so an empty list, or one in
        /// which no entry loads, leaves it null. AdvanceIdleActionSchedule treats null and empty
        /// alike.
        /// </summary>
        private void LoadSeatedAnims(DORDEREN.CharacterGroundAnimationsReference? groundAnimations)
        {
            _seatedIdleAnim = LoadGroundAnim(groundAnimations?.AnimSeatedIdle);
            var actionAnims = groundAnimations?.AnimSeatedIdleActions;
            if (actionAnims == null) return;
            foreach (var actionAnim in actionAnims)
            {
                var clip = LoadGroundAnim(actionAnim);
                if (clip == null) continue;
                _seatedIdleActionAnims ??= new List<AnimationAssetRef>(actionAnims.Count);
                _seatedIdleActionAnims.Add(clip);
            }
        }
        
        /// <summary>
        /// Sets the Cockpit state every tick. Without a seated idle the kitten holds the ground
        /// idle and never runs idle actions, even if some loaded.
        /// </summary>
        private void UpdateSeatedAnimationState(double dt)
        {
            _characterAvatar.Core.State = CharacterAvatar.CharacterState.Cockpit;
            var animatedRenderable = _characterAvatar.Core.CharacterModel;
            float blend = KittenLocomotionTuning.Current.AnimBlendTime;
            if (_seatedIdleAnim == null)
            {
                if (_groundIdleAnim != null) animatedRenderable.SetAnimation(_groundIdleAnim, blend);
                return;
            }
            // Advance a separate clock rather than reusing the playback time of whichever clip
            // happens to be playing. It only runs while the model updates and follows the simulation speed.
            if (animatedRenderable.ShouldUpdate)
                _seatedClock += dt * Universe.GetSimulationSpeed() * Universe.GetAchivedSpeedFraction();

            // The seated idle plays whenever no idle action is running.
            if (!_isPlayingIdleAction) animatedRenderable.SetAnimation(_seatedIdleAnim, blend);
            // Seated actions start purely on schedule, with no input gate. The seated clock grows
            // only while the model updates, so a distant kitten's schedule pauses.
            AdvanceIdleActionSchedule(animatedRenderable, _seatedClock, _seatedIdleAnim, _seatedIdleActionAnims, canStartAction: true);
        }

        /// <summary>
        /// Picks the clip and playback rate for the current locomotion mode: the jump chain first, then the
        /// grounded, airborne, tumbling, ladder and swimming clips.
        /// </summary>
        private void UpdateLocomotionAnimationState(in LocomotionState locomotionState,
            in KittenAnimInputs animInputs, float simDt)
        {
            // Order matters here. The swim blend, rail position, freeze flag, playback rate and
            // eye pitch are refreshed first; then the jump chain may claim the clip, and only when
            // it does not does the mode switch pick one. FreezeAnimation and the playback rate are
            // reset on each tick, so a freeze or rate from an earlier mode does not linger.
            var tuning = KittenLocomotionTuning.Current;
            var animatedRenderable = _characterAvatar.Core.CharacterModel;

            // Out of the water the swim blend eases back toward the swim idle.
            float targetSwimWeight =
                locomotionState.Mode == LocomotionMode.Swimming
                    ? KittenLocomotion.ResolveSwimBlend(locomotionState.GroundSpeed, tuning)
                    : 0f;
            // The half life is clamped to non negative before damping by simDt.
            _swimBlendWeight = AnimationUtils.DampingExact(
                _swimBlendWeight, targetSwimWeight, float.Max(tuning.SwimBlendHalfLife, 0f), simDt);

            // The previous rail position is captured before it is overwritten, for the ladder
            // freeze test below.
            float previousRailT = _lastLadderRailT;
            _lastLadderRailT = locomotionState.LadderRailT;

            // Without a flail clip a tumbling kitten holds its current pose.
            animatedRenderable.FreezeAnimation =
                locomotionState.Mode == LocomotionMode.Tumbling && _flailAnim == null;
            _groundAnimPlaybackRate = 1.0f;
            // Worked example for swimming: an UprightAlignment of 0.5 gives an acos of 60 degrees,
            // and a SwimEyePitchFactor of 0.5 makes the offset 30. The clamp keeps acos inside its
            // domain.
            _catEyeAnim.LookPitchOffsetDeg = locomotionState.Mode switch
            {
                LocomotionMode.Ladder => tuning.LadderEyePitchDeg,
                LocomotionMode.Swimming => float.RadiansToDegrees(
                    float.Acos(float.Clamp(locomotionState.UprightAlignment, -1f, 1f))) * tuning.SwimEyePitchFactor,
                _ => 0f
            };

            // Consecutive jumps restart the intro from its first frame instead of letting the flight
            // or landing poses carry over.
            AdvanceJumpChain(in locomotionState, animInputs.MoveHeld, in tuning);
            // When a jump chain clip plays, it also sets the state and returns, so none of the
            // mode cases below run on that tick.
            if (TryPlayJumpChainClip(animatedRenderable, in tuning)) return;

            switch (locomotionState.Mode)
            {
                // MMU mode only sets the state; UpdateRenderData then chooses the body clip
                // through UpdateMmuBodyAnimationAsset.
                case LocomotionMode.Mmu:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Mmu;
                    break;

                case LocomotionMode.Grounded:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    UpdateGroundedClipSelection(in locomotionState, animInputs, tuning, animatedRenderable);
                    break;

                case LocomotionMode.Airborne:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    // Without a jump chain clip an airborne kitten falls back to the MMU idle.
                    var fallbackClip = _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim;
                    if (fallbackClip != null)
                        animatedRenderable.SetAnimation(fallbackClip, tuning.AnimBlendTime);
                    break;

                // Rightening shares the grounded clip choice.
                case LocomotionMode.Rightening:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    UpdateGroundedClipSelection(in locomotionState, animInputs, tuning, animatedRenderable);
                    break;

                // Without a flail clip, the freeze set above holds the pose while the rate still
                // follows TumbleNominalSpeed.
                case LocomotionMode.Tumbling:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    if (_flailAnim != null)
                        animatedRenderable.SetAnimation(_flailAnim, tuning.AnimBlendTime);
                    // The tuned tumble nominal speed is used directly as the playback rate.
                    if (tuning.TumbleNominalSpeed > 0f)
                        _groundAnimPlaybackRate = tuning.TumbleNominalSpeed;
                    break;

                // Worked example: a LadderClimbSpeed of 0.5 over a LadderNominalSpeed of 0.25
                // plays the clip at 2. The freeze needs the real ladder clip, so a fallback idle
                // is never frozen.
                case LocomotionMode.Ladder:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    // The ladder clip falls back to the ground idle, then to the MMU idle.
                    var ladderClip = _ladderAnim ?? _groundIdleAnim
                        ?? _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim;
                    if (ladderClip != null)
                        animatedRenderable.SetAnimation(ladderClip, tuning.AnimBlendTime);
                    // The climb clip holds still while the kitten stays put on the rail and no blend is
                    // running; otherwise it plays at the climb pace.
                    if (_ladderAnim != null
                        && locomotionState.LadderRailT == previousRailT && !animatedRenderable.IsAnimationBlending)
                        animatedRenderable.FreezeAnimation = true;
                    else if (tuning.LadderNominalSpeed > 0f)
                        _groundAnimPlaybackRate = tuning.LadderClimbSpeed / tuning.LadderNominalSpeed;
                    break;

                // Worked example: a GroundSpeed of 3 over a NominalSwimAnimSpeed of 1.5 gives a
                // rate of 2. The lower clamp of 1 keeps slow swimming from playing the stroke
                // below normal speed.
                case LocomotionMode.Swimming:
                    _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
                    // With the pair sampler, the crossfade weight is the damped _swimBlendWeight;
                    // otherwise the swim stroke, swim idle or ground idle plays alone.
                    if (_swimPairSampler != null)
                    {
                        _swimPairSampler.Weight = _swimBlendWeight;
                        animatedRenderable.SetAnimation(_swimPairSampler, tuning.AnimBlendTime);
                    }
                    else
                    {
                        var swimClip = _swimAnim ?? _swimIdleAnim ?? _groundIdleAnim;
                        if (swimClip != null)
                            animatedRenderable.SetAnimation(swimClip, tuning.AnimBlendTime);
                    }
                    // Matching the stroke rate to the push keeps the clip from skating on its
                    // feet.
                    if (tuning.NominalSwimAnimSpeed > 0f)
                        _groundAnimPlaybackRate = float.Clamp(
                            locomotionState.GroundSpeed / tuning.NominalSwimAnimSpeed, 1f, float.Max(1f, tuning.PlaybackRateMax));
                    break;
            }
        }

        /// <summary>
        /// Finishes the current one shot stage and, when a jump has just fired, carries straight
        /// over into the jump introduction clip.
        /// </summary>
        private void AdvanceJumpChain(in LocomotionState locomotionState, bool moveHeld,
            in KittenLocomotionTuning tuning)
        {
            // Swimming ends any jump chain that was still playing when the cat went in.
            if (locomotionState.Mode == LocomotionMode.Swimming)
            {
                // Entering the water resets the stage to None, which also clears the restart flag
                // and the countdown.
                if (_jumpChainStage != JumpChainStage.None)
                    EnterJumpChainStage(JumpChainStage.None);
                // Carried straight over in case a jump was already in flight as the water was reached.
                _lastJumpFiredTime = locomotionState.JumpFiredTime;
                return;
            }

            // A jump opens the chain only when its fire time changed since the last tick and the
            // kitten is airborne.
            bool jumpJustFired = !double.IsNaN(_lastJumpFiredTime)
                && locomotionState.JumpFiredTime != _lastJumpFiredTime;
            // The new fire time is stored on every tick, so a change seen while the kitten is
            // grounded is consumed and will not open a chain later.
            _lastJumpFiredTime = locomotionState.JumpFiredTime;
            bool airborne = locomotionState.Mode == LocomotionMode.Airborne;

            // A fresh airborne jump restarts the chain from Intro whatever stage is current,
            // including Flail or Land.
            if (jumpJustFired && airborne)
            {
                EnterJumpChainStage(JumpChainStage.Intro);
                return;
            }

            switch (_jumpChainStage)
            {
                // Without an intro clip the countdown starts at zero, so the next airborne tick
                // moves on to Flail.
                case JumpChainStage.Intro:
                    // Touching down before the intro ends goes straight to the landing.
                    if (!airborne)
                        EnterJumpChainStage(JumpChainStage.Land);
                    else if (_jumpChainCountdown <= 0f)
                        EnterJumpChainStage(JumpChainStage.Flail);
                    break;

                case JumpChainStage.Flail:
                    // The landing clip starts once the kitten is back on the ground.
                    if (!airborne)
                        EnterJumpChainStage(JumpChainStage.Land);
                    break;

                // elapsed counts from the start of the current locomotion mode. Going airborne
                // again within JumpLandBounceIgnoreTime keeps the Land stage. On the ground,
                // holding move ends the landing early; otherwise it ends when the countdown runs
                // out.
                case JumpChainStage.Land:
                    double elapsed = Universe.GetElapsedSeconds() - locomotionState.ModeStartTime;
                    if (airborne && elapsed >= tuning.JumpLandBounceIgnoreTime)
                        EnterJumpChainStage(JumpChainStage.Flail);
                    else if (!airborne && (_jumpChainCountdown <= 0f || moveHeld))
                        EnterJumpChainStage(JumpChainStage.None);
                    break;
            }
        }

        /// <summary>
        /// Every stage other than None sets the restart flag, so TryPlayJumpChainClip replays its
        /// clip from the start. Intro counts down the intro clip's length and Land uses
        /// JumpLandCountdown. Flail and None get zero, and Flail ends only on touching down.
        /// </summary>
        private void EnterJumpChainStage(JumpChainStage stage)
        {
            _jumpChainStage = stage;
            _jumpChainRestart = stage != JumpChainStage.None;
            _jumpChainCountdown = stage switch
            {
                JumpChainStage.Intro => _jumpIntroAnim?.AnimLength ?? 0f,
                JumpChainStage.Land => JumpLandCountdown(_jumpLandAnim),
                _ => 0f
            };
        }

        /// <summary>
        /// The countdown a landing clip contributes, which spans the whole clip unless a shorter
        /// landing duration is tuned.
        /// </summary>
        private static float JumpLandCountdown(AnimationAssetRef? clip)
        {
            // Worked example: a JumpLandDuration of 0.3 with a 0.8 clip gives 0.3. A duration of 0
            // or less gives the full 0.8, and a duration longer than the clip is capped at 0.8.
            if (clip == null) return 0f;
            float duration = KittenLocomotionTuning.Current.JumpLandDuration;
            return duration > 0f ? float.Min(duration, clip.AnimLength) : clip.AnimLength;
        }

        /// <summary>
        /// Returns false for None or when the stage's clip is missing, leaving the choice to the
        /// mode switch. PlayAnimation is used once per stage entry to restart the clip; later ticks
        /// use SetAnimation.
        /// </summary>
        private bool TryPlayJumpChainClip(AnimatedRenderable model, in KittenLocomotionTuning tuning)
        {
            AnimationAssetRef? clip = _jumpChainStage switch
            {
                JumpChainStage.Intro => _jumpIntroAnim,
                JumpChainStage.Flail => _flailAnim,
                JumpChainStage.Land => _jumpLandAnim,
                _ => null
            };
            if (clip == null) return false;

            if (_jumpChainRestart)
            {
                model.PlayAnimation(clip, tuning.AnimBlendTime);
                _jumpChainRestart = false;
            }
            else
            {
                model.SetAnimation(clip, tuning.AnimBlendTime);
            }
            if (_jumpChainStage == JumpChainStage.Flail && tuning.TumbleNominalSpeed > 0f)
                _groundAnimPlaybackRate = tuning.TumbleNominalSpeed;
            // AdvanceJumpChain leaves Land as soon as its countdown ends on the ground, so the
            // freeze below applies only while the kitten is airborne again within the bounce
            // ignore time.
            _characterAvatar.Core.State = CharacterAvatar.CharacterState.Walking;
            // The landing clip holds its pose once its countdown has run out.
            model.FreezeAnimation = _jumpChainStage == JumpChainStage.Land
                && _jumpChainCountdown <= 0f;
            return true;
        }

        /// <summary>
        /// Chooses among idle, walk, run and the low gravity moonwalk variants of those two strokes,
        /// and scales the playback rate to the ground speed.
        /// </summary>
        private void UpdateGroundedClipSelection(in LocomotionState locomotionState,
            in KittenAnimInputs animInputs, in KittenLocomotionTuning tuning, AnimatedRenderable model)
        {
            // Below IdleSpeedThreshold the ground idle plays, and the playback rate stays at the 1
            // set by the caller.
            if (locomotionState.GroundSpeed < tuning.IdleSpeedThreshold)
            {
                if (_groundIdleAnim != null)
                    model.SetAnimation(_groundIdleAnim, tuning.AnimBlendTime);
                return;
            }

            // Holding sprint selects the run clip, the run pair and the run nominal speeds;
            // otherwise the walk ones are used.
            var gaitClip = animInputs.SprintHeld ? _groundRunAnim : _groundWalkAnim;
            float nominalSpeed = animInputs.SprintHeld
                ? tuning.RunClipNominalSpeed
                : tuning.WalkClipNominalSpeed;
            // The moonwalk weight follows the gravity magnitude.
            float moonwalkWeight = KittenLocomotion.ComputeMoonwalkWeight(
                locomotionState.GravityMagnitude, tuning);
            var pairSampler = animInputs.SprintHeld ? _runPairSampler : _walkPairSampler;
            if (pairSampler != null)
            {
                // Worked example: a walk nominal of 1.0, a moonwalk walk nominal of 0.6 and a
                // weight of 0.5 give a nominal speed of 0.8. Without a pair sampler the nominal
                // speed keeps its ground value.
                pairSampler.Weight = moonwalkWeight;
                nominalSpeed = float.Lerp(nominalSpeed, animInputs.SprintHeld
                    ? tuning.MoonwalkRunNominalSpeed
                    : tuning.MoonwalkWalkNominalSpeed, moonwalkWeight);
                model.SetAnimation(pairSampler, tuning.AnimBlendTime);
            }
            else if (gaitClip != null)
            {
                model.SetAnimation(gaitClip, tuning.AnimBlendTime);
            }

            // Playback follows the ground speed over the clip's nominal speed, clamped, and is
            // scaled toward the moonwalk playback scale in low gravity.
            if (nominalSpeed > 0f)
            {
                // Continuing the example: a GroundSpeed of 1.2 over 0.8 gives 1.5 before clamping
                // to PlaybackRateMin and PlaybackRateMax. A MoonwalkPlaybackScale of 0.8 at weight
                // 0.5 multiplies that by 0.9, for 1.35. The scale applies with the moonwalk weight
                // even when no pair sampler exists.
                float paceScale = float.Clamp(
                    locomotionState.GroundSpeed / nominalSpeed,
                    tuning.PlaybackRateMin, tuning.PlaybackRateMax);
                _groundAnimPlaybackRate = paceScale * float.Lerp(
                    1f, tuning.MoonwalkPlaybackScale, moonwalkWeight);
            }
        }

        /// <summary>
        /// Returns null for a null reference; otherwise returns the clip from the shared animation
        /// clip system, looked up or loaded by the reference's Id.
        /// </summary>
        private static AnimationAssetRef? LoadGroundAnim(Gltf2Reference? gltf)
        {
            if (gltf == null) return null;
            return Program.Instance.CharacterRenderSystem._meshRenderSystem.AnimationClipSystem
                .GetOrLoad(new Core.AssetName(gltf.Id));
        }

        /// <summary>
        /// Worked example: if the quality setting casts to 16 and FurLodSpeed is 10, a translation
        /// length of 20 gives a fraction of 2 and 8 shells, while a length of 5 gives 32, clamped
        /// to 16.
        /// </summary>
        private void UpdateFurShellCount(float3 translation)
        {
            // The shell count falls off with distance, up to the maximum set by the fur quality setting.
            var maxShellCount = (int)GameSettings.Current.Graphics.KittenFurQuality;
            var fraction = translation.Length() / _characterAvatar.Fur.FurLodSpeed;
            _characterAvatar.Fur.CatFurRenderable.ShellCount =
                int.Clamp((int)(maxShellCount / fraction), 0, maxShellCount);
        }

        /// <summary>
        /// The model is culled at the cull distance argument times its Priority. Beyond that it
        /// stops updating, and the processor flags keep their last values. Within it, each
        /// processor is culled at the cull distance times its own Priority. Worked example with the
        /// default of 45 and a model Priority of 1: the eye processor at 0.8 stops beyond 36, the
        /// expressions at 1 beyond 45, and the ears at 2 keep going until the whole model stops at
        /// 45.
        /// </summary>
        private void UpdateAnimationLod(
            AnimatedRenderable animatedRenderable, float3 translation, float animationCullDistance = 45f)
        {
            float squaredDistance = translation.LengthSquared();
            float squaredMaxCullDistance = animationCullDistance * animatedRenderable.Priority;
            if (squaredDistance > squaredMaxCullDistance * squaredMaxCullDistance)
            {
                animatedRenderable.ShouldUpdate = false;
                return;
            }

            animatedRenderable.ShouldUpdate = true;
            foreach (var animProcessor in animatedRenderable.AnimProcessors)
            {
                float cullDistance = animationCullDistance * animProcessor.Priority;
                if (squaredDistance > cullDistance * cullDistance)
                {
                    animProcessor.ShouldUpdate = false;
                    continue;
                }
                animProcessor.ShouldUpdate = true;
            }
        }

        /// <summary>
        /// Both accelerations are damped at rate 0.15 over the frame dt and then mixed across axes
        /// into a sample position, with acceleration weighted ten times the rotation terms. Worked
        /// example: a smoothed acceleration with Y at 0.05 and nothing else gives a sample X of
        /// 0.5, halfway toward the candidate at positive X. Components beyond 1 in either direction
        /// are clamped.
        /// </summary>
        private void UpdateMmuBodyAnimationAsset(double dt, double3 acceleration, double3 angularAcceleration)
        {
            float smoothingRate = 0.15f;
            _smoothAccel = AnimationUtils.DampingExact(_smoothAccel, float3.Pack(acceleration), smoothingRate, (float)dt);
            _smoothAngleAccel = AnimationUtils.DampingExact(_smoothAngleAccel, float3.Pack(angularAcceleration), smoothingRate, (float)dt);
            
            // Acceleration based anims start here
            float3 rotationInput = new float3()
            {
                X = _smoothAngleAccel.X * 2f + _smoothAngleAccel.Z,
                Y = _smoothAngleAccel.Y + _smoothAngleAccel.X * 2,
                Z = 0
            };
            float3 accelerationInput = new float3()
            {
                X = _smoothAccel.Y,
                Y = _smoothAccel.Z * -2f,
                Z = _smoothAccel.X * 2f
            };
            _blendSampler.BlendSamplePosition = float3.Clamp(rotationInput + accelerationInput * 10f, new float3(-1f), new float3(1f));
            // A sample position longer than 0.001 counts as input: the directional blend plays and
            // the idle timer resets. Otherwise simulation scaled time accumulates and the idle
            // schedule runs.
            if (_blendSampler.BlendSamplePosition.Length() > 0.001f)
            {
                _characterAvatar.Core.CharacterModel.SetAnimation(_blendSampler, 0.2f);
                _timeSinceLastInput = 0;
                return;
            }

            _timeSinceLastInput += (
                (float)dt * (float)Universe.GetSimulationSpeed() * 
                (float)Universe.GetAchivedSpeedFraction());
            UpdateIdleAnimation(_characterAvatar.Core.CharacterModel);
        }

        // Plays the MMU idle actions once no input has arrived for five seconds.
        private void UpdateIdleAnimation(AnimatedRenderable animatedRenderable)
        {
            // A kitten built unseated starts with _nextIdleActionTime at zero, so its first action
            // may begin as soon as the five second gate opens.
            CharacterAvatar.AnimationsMmu animations = _characterAvatar.Animations.MmuAnimations;
            // Player time scaled by the simulation speed, offset per instance.
            float time = (float)Program.GetPlayerTime() * (float)Universe.GetSimulationSpeed() + GetHashCode() % 200;
            // The gate only blocks starting an action. One already playing still ends on schedule,
            // because AdvanceIdleActionSchedule checks the playing case before the gate.
            bool canStartAction = _timeSinceLastInput >= 5f;
            AdvanceIdleActionSchedule(animatedRenderable, time, animations.MmuIdleDefaultAnim, animations.MmuIdleActionsAnim, canStartAction);
        }

        /// <summary>
        /// Runs a two state schedule on the caller's time base. While an action plays, it waits for
        /// the end time, then returns to defaultAnim and schedules the next action 45 to 75 later.
        /// While idle, it starts a random action once allowed and due. Worked example: an action of
        /// length 3 started at 100 ends at 103, and a random draw of 0.5 makes the next one due at
        /// 163. It changes the clip only when an action starts or ends.
        /// </summary>
        private void AdvanceIdleActionSchedule(
            AnimatedRenderable model, double time, AnimationAssetRef? defaultAnim, 
            List<AnimationAssetRef>? actions, bool canStartAction)
        {
            // With no actions nothing runs, including the return to defaultAnim.
            if (actions == null || actions.Count == 0) return;
            if (_isPlayingIdleAction)
            {
                if (time < _idleActionEndTime) return;

                _isPlayingIdleAction = false;
                _nextIdleActionTime = time + float.Lerp(IDLE_ACTION_MIN_INTERVAL, IDLE_ACTION_MAX_INTERVAL, Random.Shared.NextSingle());
                if (defaultAnim != null) model.SetAnimation(defaultAnim, 0.2f);
                return;
            }

            if (!canStartAction || time < _nextIdleActionTime) return;
            // Each action is equally likely, and the same one can repeat.
            _animationIdleIndex = Random.Shared.Next(0, actions.Count);
            AnimationAssetRef clip = actions[_animationIdleIndex];
            _isPlayingIdleAction = true;
            _idleActionEndTime = time + clip.AnimLength;
            model.SetAnimation(clip, 0.2f);
        }
        #endregion
    }
}
