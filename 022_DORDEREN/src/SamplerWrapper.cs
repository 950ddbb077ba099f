/*
 * Creates a VkSampler from the given info and registers it with the texture system's bindless
 * library, keeping its index. Dispose destroys the sampler through the same allocator's device.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN
{
	public partial struct SamplerWrapper : IDisposable
	{
		public SamplerWrapper(GpuTextureSystem system, VkSamplerCreateInfo createInfo, string name)
		{
			var device = system.Allocator.GetDevice();
			Sampler = device.CreateSampler(ref createInfo);
			BindlessIndex = system.AddSampler(Sampler);
			_system = system;
		}

		public void Dispose()
		{
			var device = _system.Allocator.GetDevice();
			device.DestroySampler(Sampler);
		}
	}
}
