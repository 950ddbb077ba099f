/*
 * Exposes one process-wide pipeline cache handle that only this assembly may assign.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Vma;

namespace Core;

public static class PipelineCaches {
	public static VkPipelineCache Shared { get; internal set; }
}
