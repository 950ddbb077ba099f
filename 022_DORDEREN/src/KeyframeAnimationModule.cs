/*
 * Attaches keyframe animations to parts and plays them. Each module holds a time goal, its
 * per-frame state holds the current time, and each update moves that time toward the goal at
 * real-time speed. When the time changed, or while an extension is animating, every subpart is
 * reposed from the shared animation data, optionally turned by the extension's rotation, and the
 * part's bounds and colliders are refreshed. Save data carries the goal and current time and lets
 * the extension store its own fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class KeyframeAnimationModule : ModuleStateful<KeyframeAnimationModule, KeyframeAnimationModule.State, EmptyStruct, EmptyStruct>, IDisposable
{
    [XmlType("KeyframeAnimationModule")]
    public class Template : ModuleBase.TemplateDataBase
    {
        [XmlElement("KeyframeAnimation")]
        public KeyframeAnimationData.Template KeyframeAnimationTemplate;
        
        [XmlAttribute("ShowDeployRetract")]
        public bool ShowDeployRetract;
        
        [XmlElement("SolarTracking")]
        public SolarTrackingTemplate SolarTracking;
        
        public override void OnDataLoad(Mod mod)
        {
            // Passes the data load on to the animation reference; CreateComponents later reads the
            // cached instance through GetInstance.
            KeyframeAnimationTemplate.OnDataLoad(mod);
        }
    }
    
    public class SolarTrackingTemplate
    {
        [XmlAttribute("DegreesPerSecond")]
        public float DegreesPerSecond;
        
        [XmlAttribute("SubPart")]
        public string SubPart;
        
        /// <summary>
        /// Subpart ids that the extension's supplemental rotation must not move.
        /// </summary>
        [XmlElement("ExcludeSubPart")]
        public List<string> ExcludeSubPartIds = new List<string>();
    }
    
    /// <summary>
    /// Cached data shared by every module built from the same template; no module owns it.
    /// </summary>
    public required KeyframeAnimationData Shared;
    
    /// <summary>
    /// Clip time to play toward; Advance clamps it to the range from 0 to Shared.Duration before
    /// use.
    /// </summary>
    public float TimeGoal = 0.0f;
    /// <summary>
    /// Null unless solar tracking lists exclusions; ApplyAnimationTransforms treats null and empty
    /// the same way.
    /// </summary>
    public HashSet<string> ExcludeSubPartIds;

    public bool ShowDeployRetract;
    
    public IKeyframeAnimationExtension Extension;

    /// <summary>
    /// Builds one module for each component template of this type and poses its subparts right away
    /// at the initial goal of 0, which gives the clip's start pose.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (ModuleBase.TemplateDataBase compTemplate in template.Components)
        {
            if (compTemplate is not Template typedTemplate)
            {
                continue;
            }
            KeyframeAnimationModule module = new KeyframeAnimationModule(typedTemplate.Id)
            {
                Parent = part,
                Shared = typedTemplate.KeyframeAnimationTemplate.GetInstance(),
                ShowDeployRetract = typedTemplate.ShowDeployRetract
            };
            if (typedTemplate.SolarTracking is { } solarTracking)
            {
                module.Extension = new SolarTrackingExtension(new Degrees(solarTracking.DegreesPerSecond), solarTracking.SubPart);
                if (solarTracking.ExcludeSubPartIds.Count > 0)
                {
                    HashSet<string> idSet = new HashSet<string>();
                    foreach (string subPartId in solarTracking.ExcludeSubPartIds)
                    {
                        idSet.Add(subPartId);
                    }
                    module.ExcludeSubPartIds = idSet;
                }
            }
            part.Modules.Add(module);
            module.ApplyAnimationTransforms(module.TimeGoal);
        }
    }
    /// <summary>
    /// Derives the direction of travel from goal versus current time. When the two match, time 0
    /// counts as retracted and any other time as deployed; for example, goal 2 and current 2 give
    /// Deployed.
    /// </summary>
    public static DeploymentState DeriveDeploymentState(float timeGoal, float timeCurrent)
    {
        if (timeGoal < timeCurrent)
        {
            return DeploymentState.Retracting;
        }
        else if (timeGoal > timeCurrent)
        {
            return DeploymentState.Deploying;
        }
        else
        {
            return timeCurrent <= 0.0f ? DeploymentState.Retracted : DeploymentState.Deployed;
        }
    }
    /// <summary>
    /// Starts true so the first update poses the subparts. Advance sets it when the time moves, and
    /// ApplyIfDirty clears it.
    /// </summary>
    private bool _transformsDirty = true;

    /// <summary>
    /// Plays every animation toward its goal at real speed, lets its extension follow, and poses
    /// the subparts while anything moved.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        if (!TryGetOrCreateFrom(context.Updaters, out var animations))
            return;

        var parent = context.States.Environment.ClosestParent;
        foreach (var module in animations.Modules)
        {
            ref var state = ref animations.GetNewState(module);
            // The order matters: the extension reads the time that was just advanced, and
            // ApplyIfDirty then poses with the extension's updated rotation.
            module.Advance(ref state, (float)context.DeltaTime);
            module.Extension?.Update(module, state.TimeCurrent, parent, context.States, context.DeltaTime);
            module.ApplyIfDirty(state.TimeCurrent);
        }
    }

    /// <summary>
    /// The editor's own stepping of the animations of a part tree, outside any flight update.
    /// </summary>
    public static void EditorUpdateModules(PartTree tree, double deltaTime)
    {
        if (!TryGetFrom(tree.States, out var animations))
            return;

        foreach (var module in animations.Modules)
        {
            ref var state = ref animations.GetModuleAndAllMutableStatesForInitialization(module).State;
            module.Advance(ref state, (float)deltaTime);
            module.ApplyIfDirty(state.TimeCurrent);
        }
    }

    /// <summary>
    /// Moves the time toward the goal by at most dt, within the clip.
    /// </summary>
    private void Advance(ref State state, float dt)
    {
        // Clamping here pulls an out-of-range goal set elsewhere into the clip before the step is
        // taken.
        TimeGoal = Math.Clamp(TimeGoal, 0f, Shared.Duration);
        // The step is limited to plus or minus dt, so playback runs at one clip second per second.
        // For example, current 0.5, goal 2 and dt 0.1 give 0.6, while goal 0.55 gives exactly
        // 0.55.
        var time = state.TimeCurrent + Math.Clamp(TimeGoal - state.TimeCurrent, -dt, dt);
        if (time != state.TimeCurrent)
            _transformsDirty = true;
        state.TimeCurrent = time;
        state.DeploymentState = DeriveDeploymentState(TimeGoal, time);
    }

    private void ApplyIfDirty(float time)
    {
        // Skips posing when the time did not move, unless the extension is animating, because its
        // rotation can change while the time stays put.
        if (!_transformsDirty && Extension is not { IsAnimating: true })
            return;

        _transformsDirty = false;
        ApplyAnimationTransforms(time, Extension?.Rotation);
    }

    public KeyframeAnimationModule(string templateId) : base(templateId) {}

    public enum DeploymentState
    {
        Deployed,
        Retracted,
        Deploying,
        Retracting,
        Broken
    }

    public struct State
    {
        public float TimeCurrent;
        public DeploymentState DeploymentState;
    }

    public override void CreateStates(out State state, out EmptyStruct fxState)
    {
        state = default;
        fxState = default;
        // New states start at time 0 and Retracted, which matches DeriveDeploymentState for a goal
        // and current time of 0.
        state.DeploymentState = DeploymentState.Retracted;
    }
    
    [XmlType(TypeName = "KeyframeAnimationData")]
    public class SaveData : ModuleBase.SaveDataBase
    {
        [XmlAttribute("TimeGoal")]
        public float TimeGoal;
        
        [XmlAttribute("TimeCurrent")]
        public float TimeCurrent;
        
        /// <summary>
        /// GetSaveData itself sets only the two times; this field gets a value only if the
        /// extension's OnSave writes it.
        /// </summary>
        [XmlAttribute("SolarCurrentAngle")]
        public double SolarCurrentAngle;
        
        public override void OnDataLoad(Mod mod) {}
    }

    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        if (!TryGetFrom(states, out StateList moduleStates))
        {
            // Without a state list, nothing is saved for this module.
            return null;
        }
        State state = moduleStates.States[this.StatesIdx];

        SaveData save = new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,

            TimeGoal = TimeGoal,
            TimeCurrent = state.TimeCurrent,
        };

        this.Extension?.OnSave(save);
        
        return save;
    }

    public override void ApplySaveData(ModuleBase.SaveDataBase saveData, ModuleStateList states)
    {
        // The cast throws if the record is of another save type.
        SaveData save = (SaveData)saveData;
        TimeGoal = save.TimeGoal;
        if (TryGetFrom(states, out StateList moduleStates))
            moduleStates.GetModuleAndAllMutableStatesForInitialization(this).State.TimeCurrent = save.TimeCurrent;

        // The extension reads back its own fields, such as the solar angle, from the same record.
        this.Extension?.OnLoad(save, this);
    }
    
    /// <summary>
    /// Poses every subpart: animated ones from the shared world matrix at the given time, and all
    /// others back to their stored safe placement. The optional extra rotation is then applied to
    /// every id that is not excluded.
    /// </summary>
    public void ApplyAnimationTransforms(float time, doubleQuat? supplementalRotation = null)
    {
        // Just do the whole thing at once, the overhead of finding edited parts is enough to make it pointless
        HashSet<string> exclude = this.ExcludeSubPartIds;
        bool hasSupplemental = supplementalRotation.HasValue;
        doubleQuat supplementalRot = supplementalRotation.GetValueOrDefault();
        
        foreach (Part part in this.Parent.SubParts)
        {
            bool excluded = exclude != null && exclude.Count > 0 && exclude.Contains(part.Id);
            bool applySupplemental = hasSupplemental && !excluded;
            // Parts not in the lookup are reset from their safe fields on each call, so a
            // supplemental rotation applied earlier does not accumulate.
            if (!this.Shared.PartLookup.TryGetValue(part.Id, out KeyframeAnimationData.AnimatedPart animatedPart))
            {
                if (applySupplemental)
                {
                    part.PositionParentAsmb = part.PositionParentAsmbSafe.Transform(supplementalRot);
                    part.Asmb2ParentAsmb = doubleQuat.Concatenate(part.Asmb2ParentAsmbSafe, supplementalRot);
                }
                else
                {
                    part.PositionParentAsmb = part.PositionParentAsmbSafe;
                    part.Asmb2ParentAsmb = part.Asmb2ParentAsmbSafe;
                }
                continue;
            }
            float4x4 world = Shared.EvaluateWorldMatrix(animatedPart, time);
            // Decomposing splits the matrix into position, rotation and scale, which are then
            // widened into the part's double-precision fields.
            float4x4.Decompose(world, out float3 worldScale, out floatQuat worldRot, out float3 worldPos);
            double3 positionParentAsmb = worldPos.Unpack();
            doubleQuat asmb2ParentAsmb = worldRot.Unpack();
            if (applySupplemental)
            {
                part.PositionParentAsmb = positionParentAsmb.Transform(supplementalRot);
                part.Asmb2ParentAsmb = doubleQuat.Concatenate(asmb2ParentAsmb, supplementalRot);
            }
            else
            {
                part.PositionParentAsmb = positionParentAsmb;
                part.Asmb2ParentAsmb = asmb2ParentAsmb;
            }
            // Scale is set only for animated parts; static parts keep the scale they have.
            part.Scale = worldScale.Unpack();
        }
        Parent.UpdateBounds();
        
        // Force a colliders update
        foreach (ColliderModule module in this.Parent.FullPart.SubtreeModules.Get<ColliderModule>())
        {
            // Moved subparts change collider shapes anywhere in the part's subtree, so every
            // collider module there is flagged.
            module.NeedsColliderUpdate = true;
        }
    }
}
