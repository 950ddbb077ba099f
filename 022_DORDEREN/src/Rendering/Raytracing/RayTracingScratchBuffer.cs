/*
 * Pairs a scratch buffer with a 64-bit device address.
 */
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Raytracing;

public struct RayTracingScratchBuffer
{
    public ulong DeviceAddress;
    public BufferEx Buffer;
}
