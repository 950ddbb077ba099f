/*
 * Loads the first animation of a glTF file once per template into a shared cache, then poses named
 * static parts by walking up their animated ancestors. DoLoad rebuilds the node parent table and
 * samples each node's translation, rotation and scale channels into Animation records linked by
 * parent. It then records as an AnimatedPart every named node that has no channels of its own but
 * does have an animated ancestor. EvaluateWorldMatrix composes a part's rest transform with the
 * local matrices of its ancestor chain at a given time, and returns the cached start or end
 * matrices for times at or outside the clip. Keyframe lookup is a binary search followed by step,
 * linear or spherical blending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public class KeyframeAnimationData
{
    /// <summary>
    /// A node without channels that moves only because an ancestor is animated; stored in
    /// PartLookup under the node's name.
    /// </summary>
    public class AnimatedPart
    {
        /// <summary>
        /// Animation record of the node's direct parent, or null for a root. The chain from here up
        /// through Animation.Parent is what moves the part.
        /// </summary>
        public Animation ParentAnimation;
        // Default local transform of node
        public float3 Translation;
        public floatQuat Rotation;
        public float3 Scale;
        /// <summary>
        /// World matrices at time 0 and at Duration. They are filled at the end of DoLoad and
        /// returned by EvaluateWorldMatrix for times at or beyond the clip ends.
        /// </summary>
        public float4x4 WorldMatrixStart;
        public float4x4 WorldMatrixEnd;
    }
    
    /// <summary>
    /// Sampled channels for one node. One record is built for every node, animated or not, so the
    /// Parent links follow the node hierarchy without gaps.
    /// </summary>
    public class Animation
    {
        /// <summary>
        /// Record of the parent node, or null at a root; EvaluateWorldMatrix walks these links
        /// upward.
        /// </summary>
        public Animation Parent;
        
        // Sampled keyframe buffers (null = use default)
        public float[] PositionTimes;
        public float3[] Positions;
        public SampleType PositionSampleType;
        
        public float[] RotationTimes;
        public floatQuat[] Rotations;
        public SampleType RotationSampleType;
        
        public float[] ScaleTimes;
        public float3[] Scales;
        public SampleType ScaleSampleType;
        
        // Defaults from the node (used when a channel is absent)
        public float3 DefaultTranslation;
        public floatQuat DefaultRotation = floatQuat.Identity;
        public float3 DefaultScale = float3.One;
    }

    public class Template : FileReference
    {
        internal override void DoLoad()
        {
            KeyframeAnimationData data = new KeyframeAnimationData();
            // The still-empty instance is registered before it is filled, so a repeated load of
            // the same template finds the key and returns at once.
            bool added = InstanceLookup.TryAdd(this, data);
            
            if (!added)
            {
                // Cache hit
                return;
            }
            
            using GltfLoader loader = new GltfLoader(this.ModPath);
            Gltf gltfJson = loader.GltfJson;
            
            // Build parent lookup from node.Children 
            // https://stackoverflow.com/questions/72422765/how-to-regenerate-parent-relationship-gltf-containing-node-childrens-after-loadi
            int[] parents = new int[gltfJson.Nodes.Length];
            // An entry left at -1 marks a node that no other node lists as a child, that is, a
            // root.
            Array.Fill(parents, -1);
            for (int i = 0; i < gltfJson.Nodes.Length; i++)
            {
                if (gltfJson.Nodes[i].Children == null)
                {
                    continue;
                }
                foreach (int child in gltfJson.Nodes[i].Children)
                {
                    parents[child] = i;
                }
            }
            // Find root node
            int rootNode = -1;
            // rootNode serves only the check below. A file with no root or no animations stops
            // there, leaving Duration at 0 and PartLookup empty.
            for (int i = 0; i < parents.Length; i++)
            {
                if (parents[i] == -1)
                {
                    rootNode = i;
                    break;
                }
            }
            
            if (rootNode == -1 || gltfJson.Animations == null || gltfJson.Animations.Length == 0)
            {
                return;
            }
            
            // Find the first animation and index its channels by target node
            Ellatix.GltfApi.Animation animation = gltfJson.Animations[0];
            // Groups channels by target node so the node loop can fetch all of a node's channels
            // with one lookup. Channels without a target node are skipped.
            Dictionary<int, List<(AnimationChannel channel, AnimationSampler sampler)>> channelsByNode = new Dictionary<int, List<(AnimationChannel channel, AnimationSampler sampler)>>();
            foreach (AnimationChannel channel in animation.Channels)
            {
                if (!channel.Target.Node.HasValue)
                {
                    continue;
                }
                int nodeIdx = channel.Target.Node.Value;
                if (!channelsByNode.TryGetValue(nodeIdx, out List<(AnimationChannel, AnimationSampler)> list))
                {
                    list = new List<(AnimationChannel, AnimationSampler)>();
                    channelsByNode[nodeIdx] = list;
                }
                list.Add((channel, animation.Samplers[channel.Sampler]));
            }
            
            Dictionary<int, KeyframeAnimationData.Animation> animationsByNode = new Dictionary<int, KeyframeAnimationData.Animation>();
            // The clip length is the largest final timestamp over all channels; for example,
            // channels ending at 1.5 and 2.0 give 2.0.
            float duration = 0.0f;
            
            // Load the keyframes and build the data
            for (int i = 0; i < gltfJson.Nodes.Length; i++)
            {
                Node node = gltfJson.Nodes[i];
                
                // The node's rest transform stands in for any channel the node lacks.
                KeyframeAnimationData.Animation anim = new KeyframeAnimationData.Animation
                {
                    DefaultTranslation = node.Translation,
                    DefaultRotation = node.Rotation,
                    DefaultScale = node.Scale,
                };
                
                if(channelsByNode.TryGetValue(i, out List<(AnimationChannel channel, AnimationSampler sampler)> animationChannels))
                {
                    foreach ((AnimationChannel channel, AnimationSampler sampler) in animationChannels)
                    {
                        // Timestamps
                        ReadOnlySpan<float> inputValues = loader.GetAccessorBufferSpan(sampler.Input).Cast<byte, float>();
                        // The raw output bytes are reinterpreted per path below: as float3 for
                        // translation and scale, and as a quaternion for rotation.
                        ReadOnlySpan<byte> outputValues = loader.GetAccessorBufferSpan(sampler.Output);
                        SampleType sampleType = ParseInterpolation(sampler.Interpolation);
                        
                        float[] times = inputValues.ToArray();
                        if (times.Length > 0 && times[times.Length - 1] > duration)
                        {
                            duration = times[times.Length - 1];
                        }
                        
                        // A later channel on the same path replaces an earlier one, and paths
                        // other than these three are ignored.
                        if (channel.Target.Path == AnimationChannelTarget.PathEnum.Translation)
                        {
                            anim.PositionTimes = times;
                            anim.Positions = SplineValues(outputValues.Cast<byte, float3>().ToArray(), sampleType);
                            anim.PositionSampleType = sampleType;
                        }
                        else if (channel.Target.Path == AnimationChannelTarget.PathEnum.Rotation)
                        {
                            anim.RotationTimes = times;
                            anim.Rotations = SplineValues(outputValues.Cast<byte, floatQuat>().ToArray(), sampleType);
                            anim.RotationSampleType = sampleType;
                        }
                        else if (channel.Target.Path == AnimationChannelTarget.PathEnum.Scale)
                        {
                            anim.ScaleTimes = times;
                            anim.Scales = SplineValues(outputValues.Cast<byte, float3>().ToArray(), sampleType);
                            anim.ScaleSampleType = sampleType;
                        }
                    }
                }
                
                // Every node gets an entry, even one with no channels, so the parent links below
                // never skip a level.
                animationsByNode[i] = anim;
            }
            
            data.Duration = duration;
            // Link animation nodes via the parent lookup
            foreach (var (nodeIndex, anim) in animationsByNode)
            {
                int parentIndex = parents[nodeIndex];
                if (parentIndex != -1 && animationsByNode.TryGetValue(parentIndex, out Animation parentAnim))
                {
                    anim.Parent = parentAnim;
                }
            }
            
            // Create the part lookup from named nodes without channels
            for (int i = 0; i < gltfJson.Nodes.Length; i++)
            {
                // Nodes with their own channels are represented only through Animation records,
                // never as parts.
                if (channelsByNode.ContainsKey(i))
                {
                    continue;
                }
                Node node = gltfJson.Nodes[i];
                if (string.IsNullOrEmpty(node.Name))
                {
                    continue;
                }
                
                // Check that an ancestor does have a channel
                bool add = false;
                int parent = parents[i];
                // Walks up to the root. For example, node 5 under node 3 under animated node 1 is
                // added, while a node with no animated ancestor is left out because it never
                // moves.
                while (parent != -1)
                {
                    if (channelsByNode.ContainsKey(parent))
                    {
                        add = true;
                        break;
                    }
                    parent = parents[parent];
                }
                if (!add)
                {
                    continue;
                }
                
                int parentNode = parents[i];
                // Every node has an Animation record, so this is null only for a root node.
                Animation parentAnimation = parentNode != -1 && animationsByNode.TryGetValue(parentNode, out Animation pa) ? pa : null;
                
                // If two nodes share a name, the one with the higher index overwrites the earlier
                // one.
                data.PartLookup[node.Name] = new KeyframeAnimationData.AnimatedPart
                {
                    ParentAnimation = parentAnimation,
                    Translation = node.Translation,
                    Rotation = node.Rotation,
                    Scale = node.Scale,
                };
            }
            
            // Calculate world transforms from parts at start and end times
            foreach (KeyframeAnimationData.AnimatedPart part in data.PartLookup.Values)
            {
                // noCache is required here, because the cached path would return the very fields
                // being filled.
                part.WorldMatrixStart = data.EvaluateWorldMatrix(part, 0.0, true);
                part.WorldMatrixEnd = data.EvaluateWorldMatrix(part, duration, true);
            }
        }

        public KeyframeAnimationData GetInstance()
        {
            // The data is only present once DoLoad has run for the template found by this Hash.
            return KeyframeAnimationData.InstanceLookup[ModLibrary.AllFiles.Find(Hash) as Template];
        }
    }
    
    /// <summary>
    /// Keyed by template, so each file's data is built once and shared by every user of that
    /// template.
    /// </summary>
    public static ConcurrentDictionary<Template, KeyframeAnimationData> InstanceLookup = new ConcurrentDictionary<Template, KeyframeAnimationData>();
    
    /// <summary>
    /// Multiplies the part's rest transform, in scale, rotation, translation order, by each
    /// ancestor's local matrix from the direct parent upward.
    /// </summary>
    public float4x4 EvaluateWorldMatrix(AnimatedPart part, double time, bool noCache = false)
    {
        if (!noCache)
        {
            // Without noCache, times at or before 0 and at or past Duration return the cached
            // poses instead of sampling.
            if (time <= 0.0)
            {
                return part.WorldMatrixStart;
            }
            if (time >= this.Duration)
            {
                return part.WorldMatrixEnd;
            }
        }

        float4x4 current = 
            float4x4.CreateScale(part.Scale) *
            float4x4.CreateFromQuaternion(part.Rotation) * 
            float4x4.CreateTranslation(part.Translation);

        for (var anim = part.ParentAnimation; anim != null; anim = anim.Parent)
        {
            current *= EvaluateLocalMatrix(anim, time);
        }
        return current;
    }

    private static float4x4 EvaluateLocalMatrix(Animation anim, double time)
    {
        // A channel is used only when it has samples, and the node default is used otherwise. For
        // example, a node with only rotation keys keeps its rest translation and scale.
        float3 position = anim.Positions?.Length > 0
            ? InterpolateFloat3(anim.PositionTimes, anim.Positions, (float)time, anim.PositionSampleType)
            : anim.DefaultTranslation;

        floatQuat rotation = anim.Rotations?.Length > 0
            ? InterpolateQuat(anim.RotationTimes, anim.Rotations, (float)time, anim.RotationSampleType)
            : anim.DefaultRotation;

        float3 scale = anim.Scales?.Length > 0
            ? InterpolateFloat3(anim.ScaleTimes, anim.Scales, (float)time, anim.ScaleSampleType)
            : anim.DefaultScale;

        return 
            float4x4.CreateScale(scale) *
            float4x4.CreateFromQuaternion(rotation) *
            float4x4.CreateTranslation(position);
    }

    /// <summary>
    /// Returns the index i of the segment from times[i] to times[i+1] that contains t: 0 before the
    /// first key and Length-2 at or after the last. The search keeps times[low] &lt;= t &lt;
    /// times[high] and assumes ascending times. For example, times {0,1,2,3} with t 1.5 ends with
    /// low 1 and high 2.
    /// </summary>
    private static int FindKeyframeIndex(float[] times, float t)
    {
        if (t <= times[0])
        {
            return 0;
        }
        if (t >= times[times.Length - 1])
        {
            return times.Length - 2;
        }

        int low = 0, high = times.Length - 1;
        while (low < high - 1)
        {
            int mid = (low + high) >> 1;
            if (times[mid] <= t)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return low;
    }

    private static float3 InterpolateFloat3(float[] times, float3[] values, float t, SampleType sampleType)
    {
        // If one keyframe, skip maths
        if (values.Length == 1)
        {
            return values[0];
        }
        
        int i = FindKeyframeIndex(times, t);
        if (sampleType == SampleType.Step)
        {
            // Step holds the earlier key across each segment. At or past the last time it returns
            // the last key, because the segment index there points one key earlier.
            return t >= times[times.Length - 1] ? values[values.Length - 1] : values[i];
        }
        int j = i + 1;
        // Covers a times array that is longer than the values array.
        if (j >= values.Length)
        {
            return values[i];
        }
        float interval = times[j] - times[i];
        // A zero-length segment gives fraction 0. Clamping pins times before the first key to
        // values[0] and times after the last key to the final value. For example, keys at 1 and 3
        // with t 2 give 0.5.
        float fraction = interval > 0f ? (t - times[i]) / interval : 0f;
        fraction = float.Clamp(fraction, 0f, 1f);
        return float3.Lerp(values[i], values[j], fraction);
    }

    /// <summary>
    /// Same steps as InterpolateFloat3, except that rotations are blended with spherical
    /// interpolation.
    /// </summary>
    private static floatQuat InterpolateQuat(float[] times, floatQuat[] values, float t, SampleType sampleType)
    {
        // If one keyframe, skip maths
        if (values.Length == 1)
        {
            return values[0];
        }
        
        int i = FindKeyframeIndex(times, t);
        if (sampleType == SampleType.Step)
        {
            return t >= times[times.Length - 1] ? values[values.Length - 1] : values[i];
        }
        int j = i + 1;
        if (j >= values.Length)
        {
            return values[i];
        }
        float interval = times[j] - times[i];
        float fraction = interval > 0f ? (t - times[i]) / interval : 0f;
        fraction = float.Clamp(fraction, 0f, 1f);
        return floatQuat.Slerp(values[i], values[j], fraction);
    }

    public enum SampleType
    {
        Linear,
        Step,
        CubicSpline,
    }
    /// <summary>
    /// Any interpolation other than step or cubic spline is treated as linear.
    /// </summary>
    private static SampleType ParseInterpolation(AnimationSampler.InterpolationEnum interpolation) => interpolation switch
    {
        AnimationSampler.InterpolationEnum.Step => SampleType.Step,
        AnimationSampler.InterpolationEnum.CubicSpline => SampleType.CubicSpline,
        _ => SampleType.Linear,
    };

    /// <summary>
    /// Cubic-spline output stores in-tangent, value, out-tangent per key; this keeps only the values.
    /// </summary>
    private static T[] SplineValues<T>(T[] output, SampleType sampleType)
    {
        // For example, 9 cubic-spline outputs give 3 values taken from indices 1, 4 and 7. The
        // interpolation methods then blend these values without the tangents.
        if (sampleType != SampleType.CubicSpline)
        {
            return output;
        }
        T[] values = new T[output.Length / 3];
        for (int k = 0; k < values.Length; k++)
        {
            values[k] = output[k * 3 + 1];
        }
        return values;
    }

    /// <summary>
    /// Largest keyframe time in the first animation; set by DoLoad and used to clamp playback
    /// goals.
    /// </summary>
    public float Duration = 0.0f;
    
    /// <summary>
    /// Keyed by node name; holds only named static nodes that have an animated ancestor.
    /// </summary>
    public Dictionary<string, AnimatedPart> PartLookup = new Dictionary<string, KeyframeAnimationData.AnimatedPart>();
}
