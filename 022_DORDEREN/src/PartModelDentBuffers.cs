using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;
using DORDEREN.Deformation;

namespace DORDEREN;

/// <summary>
/// Per-frame dent geometry for FX part-model instances: one instance buffer and one dent buffer for each frame in flight.
/// </summary>
public sealed unsafe class PartModelDentBuffers : IDisposable
{
    public const int InstanceBinding = 1;
    public const int DentBinding = 2;

    private readonly DeviceVector[] _instances;
    private readonly DeviceVector[] _dents;

    public PartModelDentBuffers()
    {
        // One buffer pair per frame in flight lets a frame's data be rewritten while the GPU still
        // reads the others.
        var framesInFlight = Program.GetRenderer().MaxFramesInFlight;
        _instances = new DeviceVector[framesInFlight];
        _dents = new DeviceVector[framesInFlight];
        for (var i = 0; i < framesInFlight; i++)
        {
            // The initial capacities of 2 and 10 elements are only starting sizes; the buffers
            // grow on add.
            _instances[i] = new DeviceVector(ByteSize.Of<PerInstanceDent>(), (ElementCount) 2);
            _dents[i] = new DeviceVector(ByteSize.Of<Dent>(), (ElementCount) 10);
        }
    }

    public VkDescriptorBufferInfo InstanceBufferInfo(int frameIndex) => _instances[frameIndex].VkDescriptorBufferInfo;

    public VkDescriptorBufferInfo DentBufferInfo(int frameIndex) => _dents[frameIndex].VkDescriptorBufferInfo;

    /// <summary>The later of the two buffers' last move, for a frame.</summary>
    public ulong FullLastFrameMoved(int frameIndex) =>
        Math.Max(_instances[frameIndex].FullLastFrameMoved, _dents[frameIndex].FullLastFrameMoved);

    /// <summary>Appends an instance's dents and returns its record; an undented record when it has none.</summary>
    public PerInstanceDent AddDents(int frameIndex, ReadOnlySpan<Dent> dents)
    {
        // Dents beyond the deformation maximum are dropped silently.
        var count = Math.Min(dents.Length, FxDeformation.MaxDents);
        if (count <= 0)
        {
            return PerInstanceDent.Undented;
        }

        var buffer = _dents[frameIndex];
        // The record's first index is the buffer's element count before appending, so dents must
        // be added before the frame's instance records that refer to them.
        var firstDent = (int) buffer.ElementCount;
        buffer.Add(dents[..count].AsBytes());
        return PerInstanceDent.For(firstDent, count);
    }

    public void AddInstances(int frameIndex, ReadOnlySpan<PerInstanceDent> records)
    {
        _instances[frameIndex].Add(records.AsBytes());
    }

    public void ClearFrameData(int frameIndex)
    {
        _instances[frameIndex].Clear();
        _dents[frameIndex].Clear();
    }

    public void Dispose()
    {
        _instances.Dispose();
        _dents.Dispose();
    }
}
