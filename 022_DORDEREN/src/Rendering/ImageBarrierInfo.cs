/*
 * Describes one side of an image memory barrier as a layout plus the access and stage masks that
 * belong with it, and supplies named presets for common image states. ImageTransition pairs a
 * source value with a destination value to build a synchronization2 barrier. As the source, a
 * preset's masks name the work that must finish. As the destination, they name the work that must
 * wait.
 */
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering
{
/// <summary>
/// Access and stage masks default to zero. As a source that waits on nothing, and as a destination
/// it blocks nothing, so only the layout changes.
/// </summary>
public readonly struct ImageBarrierInfo(VkImageLayout layout, VkAccessFlags2 accessMask = default, VkPipelineStageFlags2 stageMask = default)
{
	public readonly VkImageLayout Layout = layout;

	public readonly VkAccessFlags2 AccessMask = accessMask;
	public readonly VkPipelineStageFlags2 StageMask = stageMask;

	/// <summary>
	/// Preset names end in the shader stages their masks cover: V vertex, F fragment, C compute, Fc
	/// fragment and compute, Vfc all three.
	/// </summary>
	public static class Presets
	{
		// layout, accessMask, stageMask
		public static readonly ImageBarrierInfo Undefined =
			new(VkImageLayout.Undefined, accessMask: VkAccessFlags2.None, stageMask: VkPipelineStageFlags2.TopOfPipe);

		public static readonly ImageBarrierInfo TransferDst =
			new(VkImageLayout.TransferDstOptimal, accessMask: VkAccessFlags2.TransferWrite, stageMask: VkPipelineStageFlags2.Transfer);

		public static readonly ImageBarrierInfo TransferSrc =
			new(VkImageLayout.TransferSrcOptimal, accessMask: VkAccessFlags2.TransferRead, stageMask: VkPipelineStageFlags2.Transfer);

		/// <summary>
		/// The three colour presets share a layout and a stage and differ only in access. A barrier
		/// between two of them therefore orders memory without changing the layout.
		/// </summary>
		public static readonly ImageBarrierInfo ColorAttachmentWrite =
			new(VkImageLayout.ColorAttachmentOptimal, accessMask: VkAccessFlags2.ColorAttachmentWrite, stageMask: VkPipelineStageFlags2.ColorAttachmentOutput);

		public static readonly ImageBarrierInfo ColorAttachmentRead =
			new(VkImageLayout.ColorAttachmentOptimal, accessMask: VkAccessFlags2.ColorAttachmentRead, stageMask: VkPipelineStageFlags2.ColorAttachmentOutput);

		public static readonly ImageBarrierInfo ColorAttachmentReadWrite =
			new(VkImageLayout.ColorAttachmentOptimal, accessMask: VkAccessFlags2.ColorAttachmentRead | VkAccessFlags2.ColorAttachmentWrite,
				stageMask: VkPipelineStageFlags2.ColorAttachmentOutput);

		/// <summary>
		/// Depth writes can happen in either fragment test stage, so the stage mask holds both
		/// early and late tests.
		/// </summary>
		public static readonly ImageBarrierInfo DepthStencilAttachmentWrite =
			new(VkImageLayout.DepthStencilAttachmentOptimal, accessMask: VkAccessFlags2.DepthStencilAttachmentWrite,
				stageMask: VkPipelineStageFlags2.EarlyFragmentTests | VkPipelineStageFlags2.LateFragmentTests);

		/// <summary>
		/// Adds colour-attachment write access and the ColorAttachmentOutput stage to the depth
		/// write masks, while keeping the depth-stencil attachment layout.
		/// </summary>
		public static readonly ImageBarrierInfo DepthStencilAttachmentWriteWithResolve =
			new(VkImageLayout.DepthStencilAttachmentOptimal, accessMask: VkAccessFlags2.DepthStencilAttachmentWrite | VkAccessFlags2.ColorAttachmentWrite,
				stageMask: VkPipelineStageFlags2.LateFragmentTests | VkPipelineStageFlags2.EarlyFragmentTests | VkPipelineStageFlags2.ColorAttachmentOutput);

		/// <summary>
		/// Uses the read-only depth layout, so the image cannot be written as an attachment while
		/// it is in this state.
		/// </summary>
		public static readonly ImageBarrierInfo DepthStencilAttachmentRead =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.DepthStencilAttachmentRead,
				stageMask: VkPipelineStageFlags2.EarlyFragmentTests | VkPipelineStageFlags2.LateFragmentTests);

		public static readonly ImageBarrierInfo DepthStencilAttachmentReadWrite =
			new(VkImageLayout.DepthStencilAttachmentOptimal, accessMask: VkAccessFlags2.DepthStencilAttachmentRead | VkAccessFlags2.DepthStencilAttachmentWrite,
				stageMask: VkPipelineStageFlags2.EarlyFragmentTests | VkPipelineStageFlags2.LateFragmentTests);

		/// <summary>
		/// Combines read-only depth testing with fragment-shader reads in a single layout, so one
		/// image can be tested against and sampled without a layout change.
		/// </summary>
		public static readonly ImageBarrierInfo DepthStencilAttachmentReadF =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.DepthStencilAttachmentRead | VkAccessFlags2.ShaderRead,
				stageMask: VkPipelineStageFlags2.LateFragmentTests | VkPipelineStageFlags2.EarlyFragmentTests | VkPipelineStageFlags2.FragmentShader);

		/// <summary>
		/// Sampled presets all use ShaderReadOnlyOptimal and differ only in stage mask. Choosing a
		/// wider set makes the barrier wait for more stages.
		/// </summary>
		public static readonly ImageBarrierInfo SampledReadV =
			new(VkImageLayout.ShaderReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.VertexShader);

		public static readonly ImageBarrierInfo SampledReadF =
			new(VkImageLayout.ShaderReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.FragmentShader);

		public static readonly ImageBarrierInfo SampledReadC =
			new(VkImageLayout.ShaderReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo SampledReadVfc =
			new(VkImageLayout.ShaderReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead,
				stageMask: VkPipelineStageFlags2.VertexShader | VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.ComputeShader);

		/// <summary>
		/// Depth variants keep DepthStencilReadOnlyOptimal instead of ShaderReadOnlyOptimal, so
		/// moving between depth testing and sampling needs no layout change.
		/// </summary>
		public static readonly ImageBarrierInfo DepthSampledReadV =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.VertexShader);

		public static readonly ImageBarrierInfo DepthSampledReadF =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.FragmentShader);

		public static readonly ImageBarrierInfo DepthSampledReadC =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo DepthSampledReadVfc =
			new(VkImageLayout.DepthStencilReadOnlyOptimal, accessMask: VkAccessFlags2.ShaderRead,
				stageMask: VkPipelineStageFlags2.VertexShader | VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.ComputeShader);

		/// <summary>
		/// Storage presets use General, the layout that storage image access requires. The read,
		/// write and read-write variants differ only in their access mask.
		/// </summary>
		public static readonly ImageBarrierInfo StorageReadC =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo StorageWriteC =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderWrite, stageMask: VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo StorageReadWriteC =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite, stageMask: VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo StorageReadF =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.FragmentShader);

		public static readonly ImageBarrierInfo StorageWriteF =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderWrite, stageMask: VkPipelineStageFlags2.FragmentShader);

		public static readonly ImageBarrierInfo StorageReadFc =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.ComputeShader);

		public static readonly ImageBarrierInfo StorageReadWriteFc =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite,
				stageMask: VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.ComputeShader);

		/// <summary>
		/// Uses the KHR ray-tracing shader stage, which exists only when that extension is enabled
		/// on the device.
		/// </summary>
		public static readonly ImageBarrierInfo StorageRayTracingWrite =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderWrite, stageMask: VkPipelineStageFlags2.RayTracingShaderKHR);

		public static readonly ImageBarrierInfo StorageRayTracingRead =
			new(VkImageLayout.General, accessMask: VkAccessFlags2.ShaderRead, stageMask: VkPipelineStageFlags2.RayTracingShaderKHR);

		/// <summary>
		/// As a destination, this leaves a swapchain image in PresentSrcKHR with no access and
		/// BottomOfPipe, so no later pipeline work waits on it.
		/// </summary>
		public static readonly ImageBarrierInfo Present =
			new(VkImageLayout.PresentSrcKHR, accessMask: VkAccessFlags2.None, stageMask: VkPipelineStageFlags2.BottomOfPipe);
	}
}
}
