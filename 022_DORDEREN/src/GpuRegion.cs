using System;
using System.Diagnostics;

using Ellatix.Numerics;
using Ellatix.Text;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// Profiles a region of GPU work. Commands recorded inside this region get a debug util tag
/// by <see cref="ProfilerTag"/> (and any provided detail).
/// </summary>
/// <remarks>
/// Tag info:
/// <see href="https://docs.vulkan.org/spec/latest/chapters/debugging.html">Debug Util</see>
/// <para>
/// We use <see cref="CommandBuffer.BeginDebugUtilsLabelEXT(in VkDebugUtilsLabelEXT)"/> which
/// animates the timeline to show which commands happened when.
/// </para>
/// <para>
/// Pass messages for validation layers:
/// <see href="https://www.khronos.org/blog/understanding-vulkan-synchronization">Understanding Vulkan Synchro&shy;nization</see>
/// </para>
/// </remarks>
public readonly struct GpuRegion : IDisposable
{
	/// <summary>
	/// Dispose ends the region on this same buffer. Copies of the struct share the buffer, so only
	/// one copy may be disposed, exactly once.
	/// </summary>
	private readonly CommandBuffer _commandBuffer;

	/// <summary>
	/// Begins a tagged GPU region for the given command buffer.
	/// </summary>
	/// <param name="commandBuffer">the command buffer the region is recorded into</param>
	/// <param name="tag">the tag of the region</param>
	public GpuRegion(CommandBuffer commandBuffer, ProfilerTag tag)
	{
		_commandBuffer = commandBuffer;
		// Paired with Profiler.Gpu.End in Dispose. Nested regions must end in reverse order, which
		// a using declaration gives.
		Profiler.Gpu.Begin(tag, commandBuffer);
		BeginDebugLabel(commandBuffer, tag.RawBytes, tag.ColorF4);
	}

	/// <summary>
	/// Begins a tagged GPU region for the given command buffer, with a detail.
	/// </summary>
	/// <param name="commandBuffer">the command buffer the region is recorded into</param>
	/// <param name="tag">the tag of the region</param>
	/// <param name="detail">additional context for the region</param>
	public GpuRegion(CommandBuffer commandBuffer, ProfilerTag tag, ReadOnlySpan<char> detail)
	{
		_commandBuffer = commandBuffer;
		Profiler.Gpu.Begin(tag, commandBuffer);
		BeginDebugLabelWithDetail(commandBuffer, tag.RawBytes, detail, tag.ColorF4);
	}

	/// <summary>
	/// Debug util label as areas around command execution.
	/// </summary>
	/// <param name="commandBuffer">command buffer to profile name</param>
	/// <param name="utf8Label">utf-8 encoded string label</param>
	/// <param name="color">color of region label</param>
	[Conditional("DEBUG")]
	private static unsafe void BeginDebugLabel(CommandBuffer commandBuffer, ReadOnlySpan<byte> utf8Label, float4 color)
	{
		// The buffer is one byte longer than the label, for the terminator that the label name
		// requires. A 5-byte label needs 6 bytes.
		Span<byte> buffer = stackalloc byte[utf8Label.Length + 1];
		unsafe
		{
			Write.TerminatedUnsafe(utf8Label, buffer);
			// The pointer is valid only inside the fixed block, so the label must be begun here.
			fixed (byte* ptr = buffer)
			{
				var lbl = new VkDebugUtilsLabelEXT {
					LabelName = ptr,
					Color = color
				};
				commandBuffer.BeginDebugUtilsLabelEXT(lbl);
			}
		}
	}

	/// <summary>
	/// Debug util label as areas around command execution.
	/// </summary>
	/// <param name="commandBuffer">command buffer to profile name</param>
	/// <param name="utf8Label">utf-8 encoded string label</param>
	/// <param name="detail">additional context appended after the label</param>
	/// <param name="color">color of region label</param>
	[Conditional("DEBUG")]
	private static unsafe void BeginDebugLabelWithDetail(CommandBuffer commandBuffer, ReadOnlySpan<byte> utf8Label, ReadOnlySpan<char> detail, float4 color)
	{
		const int maxDetailLength = 128;
		// Label, then ": ", then up to 128 detail bytes, then the terminator. A 10-byte label
		// gives 141 bytes.
		Span<byte> buffer = stackalloc byte[utf8Label.Length + 2 + maxDetailLength + 1];
		unsafe
		{
			fixed (byte* ptr = buffer)
			{
				utf8Label.CopyTo(buffer);

				buffer[utf8Label.Length] = (byte)':';
				buffer[utf8Label.Length + 1] = (byte)' ';

				var detailDest = buffer.Slice(utf8Label.Length + 2, maxDetailLength);
				// The destination is capped at 128 bytes, so longer detail is cut short. The
				// operation status is ignored and only the written length is used.
				System.Text.Unicode.Utf8.FromUtf16(detail, detailDest, out var _,
					out int detailBytesWritten);

				// The terminator goes directly after the written bytes, into space the buffer size
				// reserves.
				buffer[utf8Label.Length + 2 + detailBytesWritten] = 0;

				var lbl = new VkDebugUtilsLabelEXT {
					LabelName = ptr,
					Color = color
				};
				commandBuffer.BeginDebugUtilsLabelEXT(lbl);
			}
		}
	}

	/// <summary>
	/// Like the Begin helpers, calls are compiled out unless DEBUG is defined.
	/// </summary>
	[Conditional("DEBUG")]
	private static void EndDebugLabel(CommandBuffer commandBuffer)
		=> commandBuffer.EndDebugUtilsLabelEXT();

	/// <summary>
	/// Stops tagging GPU commands.
	/// </summary>
	public void Dispose()
	{
		// Ends the region opened by the constructor on the stored buffer.
		EndDebugLabel(_commandBuffer);
		Profiler.Gpu.End(_commandBuffer);
	}
}

/// <summary>
/// Convenience methods for command buffers.
/// </summary>
public static class GpuRegionExtensions
{
	/// <summary>
	/// Profiles a region of GPU work. Commands recorded inside this region get a debug util tag
	/// by <see cref="ProfilerTag"/> (and any provided detail). This method is most intended for use with a using statement
	/// at the start of a render region.
	/// </summary>
	/// <example>
	/// <code language="csharp"><![CDATA[
	/// public void OnRender(CommandBuffer primary)
	/// {
	///     using var _ = primary.TagRegion(profilerTag);
	/// 
	///     var submit = new SubmitInfo2() { CommandBuffers = _list };
	///     PhysicalRenderSurface.Submit(submit);
	/// }
	/// ]]></code>
	/// </example>
	/// <param name="commandBuffer">the command buffer the region is recorded into</param>
	/// <param name="tag">the tag of the region</param>
	[JetBrains.Annotations.MustUseReturnValue]
	public static GpuRegion TagRegion(this CommandBuffer commandBuffer, ProfilerTag tag)
		=> new(commandBuffer, tag);

	/// <summary>
	/// Profiles a region of GPU work. Commands recorded inside this region get a debug util tag
	/// by <see cref="ProfilerTag"/> (and any provided detail). This method is most intended for use with a using statement
	/// at the start of a render region.
	/// </summary>
	/// <example>
	/// <code language="csharp"><![CDATA[
	/// public void OnRender(CommandBuffer primary)
	/// {
	///     using var _ = primary.TagRegion(profilerTag, "detail.");
	/// 
	///     var submit = new SubmitInfo2() { CommandBuffers = _list };
	///     PhysicalRenderSurface.Submit(submit);
	/// }
	/// ]]></code>
	/// </example>
	/// <param name="commandBuffer">the command buffer the region is recorded into</param>
	/// <param name="tag">the tag of the region</param>
	/// <param name="detail">additional context for the region</param>
	[JetBrains.Annotations.MustUseReturnValue]
	public static GpuRegion TagRegion(this CommandBuffer commandBuffer, ProfilerTag tag, ReadOnlySpan<char> detail)
		=> new(commandBuffer, tag, detail);
}
