using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

// Per-light CPU culling of part model instances. Each draw source's instances are tested against each light's range;
// visible instances are merged into contiguous runs, each run written as one indirect draw command. The commands are
// uploaded into a device vector per light and frame in flight and drawn indirectly per light.
public sealed class PartModelShadowCull : IDisposable
{
    /// <summary>
    /// Extra margin on the cull range, so instances right at the edge are kept.
    /// </summary>
    private const float LIGHT_CULL_PAD = 0.1f;

    // One per draw command to cull
    private struct SourceEntry
    {
        public VkDrawIndexedIndirectCommand BaseCommand; // Original draw command
        /// <summary>
        /// Index of this source's first instance in _bounds. Its instance i sits at BoundsOffset +
        /// i, so exactly InstanceCount bounds must follow BeginSource.
        /// </summary>
        public int BoundsOffset;
    }

    // One per instance to cull
    private struct InstanceBounds
    {
        public float3 Position;
        public float Radius; // Template bound scaled by the instance's max basis vector magnitude, so scaled parts stay culled
    }

    private readonly List<SourceEntry> _sources = []; // One per draw
    private readonly List<InstanceBounds> _bounds = [];
    private readonly List<VkDrawIndexedIndirectCommand> _commands = []; // Scratch staging

    private readonly int _framesInFlight;

    // Sized to light capacity, one vector per frame in flight for each light.
    private DeviceVector[][] _commandVectors = [];
    private bool[] _lightHasDraws = [];

    public PartModelShadowCull()
    {
        _framesInFlight = Program.GetRenderer().MaxFramesInFlight;
    }

    // True when any light has draws this frame
    public bool HasDraws { get; private set; }

    public void ClearFrameData()
    {
        // Only per-frame inputs are cleared. Without this, bounds offsets would keep growing
        // across frames.
        _sources.Clear();
        _bounds.Clear();
        HasDraws = false;
    }

    // Starts a draw source; the following instance bounds belong to it.
    public void BeginSource(in VkDrawIndexedIndirectCommand inBaseCommand)
    {
        _sources.Add(new SourceEntry
        {
            BaseCommand = inBaseCommand,
            BoundsOffset = _bounds.Count
        });
    }

    // Basis vector lengths recover the per-instance scale.
    public void AddInstanceBounds(in float4x4 inModelMatrix, float inTemplateRadius)
    {
        // The largest axis covers non-uniform scale. For example, scales (2, 3, 1) with template
        // radius 0.5 give radius 1.5.
        float x = new float3(inModelMatrix.M11, inModelMatrix.M12, inModelMatrix.M13).Length();
        float y = new float3(inModelMatrix.M21, inModelMatrix.M22, inModelMatrix.M23).Length();
        float z = new float3(inModelMatrix.M31, inModelMatrix.M32, inModelMatrix.M33).Length();

        _bounds.Add(new InstanceBounds
        {
            Position = inModelMatrix.Translation,
            Radius = inTemplateRadius * float.Max(x, float.Max(y, z))
        });
    }

    public void Build(ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
    {
        HasDraws = false;
        // Grown before the loop so that indexing by lightIdx below stays in range.
        EnsureLightCapacity(inCastingLights.Length); // Check buffer sizing by light

        for (int lightIdx = 0; lightIdx < inCastingLights.Length; lightIdx++)
        {
            Light light = inCastingLights[lightIdx];

            // The scratch list is reused for each light, so it must be emptied before that light's
            // runs are appended.
            _commands.Clear();
            foreach (SourceEntry source in _sources)
            {
                AppendVisibleRuns(source, in light);
            }

            // Visible instances of each source collapse into contiguous runs, one indirect command per run.
            _lightHasDraws[lightIdx] = _commands.Count > 0;
            if (_commands.Count == 0)
            {
                continue;
            }

            HasDraws = true;
            DeviceVector target = _commandVectors[lightIdx][inFrameIndex];
            // Only this frame's slot is rewritten. The other frames in flight keep their own
            // vectors.
            target.Clear();

            target.Add(CollectionsMarshal.AsSpan(_commands).AsBytes());
        }

        // Lights past this frame's caster count draw nothing; stale entries must not rebind their old draws.
        for (int lightIdx = inCastingLights.Length; lightIdx < _lightHasDraws.Length; lightIdx++)
        {
            _lightHasDraws[lightIdx] = false;
        }
    }

    private void AppendVisibleRuns(in SourceEntry inSource, in Light inLight)
    {
        int bucketCount = inSource.BaseCommand.InstanceCount;
        int runStart = -1;
        // The extra pass at i == bucketCount counts as not visible, which closes a run that
        // reaches the last instance. For example, visibility [1,1,0,1] with FirstInstance 10 gives
        // runs (10,2) and (13,1).
        for (int i = 0; i <= bucketCount; i++)
        {
            bool visible = i < bucketCount &&
                           IsVisibleToLight(_bounds[inSource.BoundsOffset + i], inLight);
            if (visible)
            {
                if (runStart < 0)
                {
                    runStart = i;
                }

                continue;
            }

            if (runStart < 0)
            {
                continue;
            }

            VkDrawIndexedIndirectCommand command = inSource.BaseCommand;
            command.FirstInstance = inSource.BaseCommand.FirstInstance + runStart;
            command.InstanceCount = i - runStart;
            _commands.Add(command);
            runStart = -1;
        }
    }

    private static bool IsVisibleToLight(in InstanceBounds inBounds, in Light inLight)
    {
        // Sphere overlap test. For example, range 10 and radius 2 give a cull range of 12.1.
        float cullRange = inLight.Range + inBounds.Radius + LIGHT_CULL_PAD;
        // Light positions are double precision, so the difference and the squared comparison are
        // done in double, with no square root.
        double3 delta = inLight.Position - double3.Unpack(inBounds.Position);
        return delta.LengthSquared() <= (double)cullRange * cullRange;
    }

    // Use command vector per light
    private void EnsureLightCapacity(int inLightCount)
    {
        // Capacity only ever grows, and existing vectors are kept.
        if (_commandVectors.Length >= inLightCount)
        {
            return;
        }

        // Sized to at least MaxShadowCasters, so growth rarely repeats.
        int lightCapacity = int.Max(inLightCount, Program.LightSystem.MaxShadowCasters);
        DeviceVector[][] vectors = new DeviceVector[lightCapacity][];
        Array.Copy(_commandVectors, vectors, _commandVectors.Length);
        for (int i = _commandVectors.Length; i < lightCapacity; i++)
        {
            vectors[i] = new DeviceVector[_framesInFlight];
            for (int f = 0; f < _framesInFlight; f++)
            {
                vectors[i][f] = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 2);
            }
        }

        _commandVectors = vectors;
        // Existing flags are preserved, and new slots start false.
        Array.Resize(ref _lightHasDraws, lightCapacity);
    }

    public bool LightHasDraws(int inLightIndex) =>
        inLightIndex < _lightHasDraws.Length && _lightHasDraws[inLightIndex];

    // No draw can occur if this light has no draws
    public void Draw(CommandBuffer inCmdBuffer, int inFrameIndex, int inLightIndex)
    {
        if (!LightHasDraws(inLightIndex))
        {
            return;
        }

        DeviceVector commands = _commandVectors[inLightIndex][inFrameIndex];
        inCmdBuffer.DrawIndexedIndirect(commands.VkBuffer, commands.Offset, (int)commands.ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
    }

    public void Dispose()
    {
        foreach (DeviceVector[] perLight in _commandVectors)
        {
            if (perLight == null)
            {
                continue;
            }

            foreach (DeviceVector vector in perLight)
            {
                vector.Dispose();
            }
        }

        // Emptied so that a second Dispose call disposes nothing again.
        _commandVectors = [];
    }
}
