/*
 * Streams texture mip ranges to GPU images in size-capped batches, with a bounded number in
 * flight. Enqueue marks a request Pending. Each Update retires finished batches, waits on the
 * oldest batch if the cap is reached, then records one batch from the priority-ordered pending
 * list into a fresh staging pool and submits it. A request moves from Pending to InFlight to
 * Completed; it becomes Failed if recording it throws, or Cancelled if Dispose drops it while
 * still pending. Complete is where a pool is disposed and the byte counters move, so every
 * submitted batch must pass through it exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Copies texture mip levels to the GPU in the background. Update, once a frame, finishes the
/// batches the GPU is done with (running their requests' completions), then starts one batch of
/// the highest-priority pending requests through a staging buffer on the graphics queue. Each
/// copied level range leaves the transfer in ShaderReadOnlyOptimal.
/// </summary>
public sealed class StreamingUploader : IDisposable
{
    /// <summary>
    /// Staging bytes one batch takes; a single larger request still goes alone.
    /// </summary>
    private static readonly long MaxBatchBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Batches allowed on the GPU at once; past this Update waits for the oldest.
    /// </summary>
    private const int MaxInFlightBatches = 3;

    /// <summary>
    /// Bytes starts at zero and is set to the sum of the recorded sizes just before the batch joins
    /// the in-flight list.
    /// </summary>
    private sealed record Batch(StagingPool Pool, List<TextureStreamRequest> Requests, long Bytes);

    private readonly Core.Renderer _renderer;
    private readonly List<TextureStreamRequest> _pending = [];
    private readonly List<Batch> _inFlight = [];

    public StreamingUploader(Core.Renderer inRenderer)
    {
        _renderer = inRenderer;
    }

    public int PendingCount => _pending.Count;

    public int InFlightBatchCount => _inFlight.Count;

    public long InFlightByteCount { get; private set; }

    public long TotalBytesUploaded { get; private set; }

    public long TotalBatchesSubmitted { get; private set; }

    /// <summary>
    /// Time Update spent waiting for the GPU because too many batches were in flight.
    /// </summary>
    public long TotalStallMilliseconds { get; private set; }

    public void Enqueue(TextureStreamRequest inRequest)
    {
        // No duplicate check is made, and any earlier status is overwritten.
        inRequest.Status = StreamRequestStatus.Pending;
        _pending.Add(inRequest);
    }

    public void Update()
    {
        // A zero timeout makes this a poll only. The i-- keeps the index on the element that
        // shifts into the removed slot.
        for (var i = 0; i < _inFlight.Count; i++)
        {
            if (_inFlight[i].Pool.WaitFor(0))
            {
                Complete(_inFlight[i]);
                _inFlight.RemoveAt(i--);
            }
        }

        // With nothing new to send, the wait below never happens for an idle queue.
        if (_pending.Count == 0)
        {
            return;
        }

        // Only the oldest batch is waited for, which frees exactly one place for the batch about
        // to be built.
        if (_inFlight.Count >= MaxInFlightBatches)
        {
            var stall = Stopwatch.StartNew();
            _inFlight[0].Pool.Wait();
            TotalStallMilliseconds += stall.ElapsedMilliseconds;
            Complete(_inFlight[0]);
            _inFlight.RemoveAt(0);
        }

        // Highest priority first; equal priorities keep their order of arrival.
        var ordered = new List<TextureStreamRequest>(_pending);
        ordered.Sort((a, b) => b.Priority.CompareTo(a.Priority));

        // Each batch gets its own staging pool with one command buffer, disposed in Complete once
        // the GPU is done with it.
        var pool = _renderer.Allocator.CreateStagingPool(_renderer.Graphics, 1);
        var commandBuffer = pool.NextCommandBuffer();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        var batch = new Batch(pool, [], 0);
        long bytes = 0;
        foreach (var request in ordered)
        {
            long size = SourceBytes(request);
            // The first request is always taken, even when it is larger than MaxBatchBytes; after
            // that the loop stops at the first request that would go over. For example, with sizes
            // 40, 30 and 10 MiB in that order, only the 40 MiB request goes, and the 10 MiB one
            // waits even though it would fit.
            if (batch.Requests.Count > 0 && bytes + size > MaxBatchBytes)
            {
                break;
            }

            // Removed before recording, so a request that fails is not picked up again by a later
            // Update.
            _pending.Remove(request);
            try
            {
                Record(pool, commandBuffer, request, size);
                request.Status = StreamRequestStatus.InFlight;
                batch.Requests.Add(request);
                bytes += size;
            }
            catch (Exception e)
            {
                // A failed request is left out of the batch and its size is not counted; the loop
                // carries on with the next request.
                DefaultCategory.Log.Error($"Texture stream upload failed: {e.Message}");
                request.Status = StreamRequestStatus.Failed;
            }
        }

        // The batch is submitted and tracked even if every request in it failed, so Complete still
        // releases its pool.
        commandBuffer.End();
        pool.Submit();
        // Records are immutable, so the byte total is applied through a copy.
        batch = batch with { Bytes = bytes };
        _inFlight.Add(batch);
        InFlightByteCount += bytes;
        TotalBatchesSubmitted++;
    }

    public void Dispose()
    {
        // Blocks on each batch in turn, so their completions run before the uploader goes away.
        foreach (var batch in _inFlight)
        {
            batch.Pool.Wait();
            Complete(batch);
        }

        _inFlight.Clear();
        foreach (var request in _pending)
        {
            request.Status = StreamRequestStatus.Cancelled;
        }

        _pending.Clear();
    }

    private void Complete(Batch inBatch)
    {
        // The pool is released first; completion callbacks then see their request already marked
        // Completed.
        inBatch.Pool.Dispose();
        InFlightByteCount -= inBatch.Bytes;
        TotalBytesUploaded += inBatch.Bytes;
        foreach (var request in inBatch.Requests)
        {
            request.Status = StreamRequestStatus.Completed;
            request.OnCompleted?.Invoke(request);
        }
    }

    private static long SourceBytes(TextureStreamRequest inRequest)
    {
        var texture = inRequest.Source.Texture;
        long bytes = 0;
        // Walks every layer and face of each source level in the same order Record fills the
        // staging buffer, so the total is exactly the staging size needed.
        for (var level = inRequest.SourceFirstLevel; level < inRequest.SourceFirstLevel + inRequest.LevelCount; level++)
        {
            for (var layer = 0; layer < texture.LayerCount; layer++)
            {
                for (var face = 0; face < texture.FaceCount; face++)
                {
                    bytes += texture.ImageData(level, layer, face).Length;
                }
            }
        }

        return bytes;
    }

    /// <summary>
    /// Stages every image of the level range and records the copy, with barriers taking the target
    /// levels to TransferDstOptimal and back to ShaderReadOnlyOptimal.
    /// </summary>
    private static void Record(StagingPool inPool, CommandBuffer inCommandBuffer, TextureStreamRequest inRequest, long inBytes)
    {
        var texture = inRequest.Source.Texture;
        var target = inRequest.TargetImage;
        // Sized from SourceBytes, so the packed images fill it exactly. The mapping is released
        // when the method returns.
        var staging = inPool.AddStagingBuffer(ByteSize.Of(inBytes));
        using var mapped = staging.Map();
        var stagingBytes = mapped.AsSpan();

        // Covers every array layer of the target across the requested levels.
        var range = new VkImageSubresourceRange
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseMipLevel = inRequest.TargetFirstLevel,
            LevelCount = inRequest.LevelCount,
            BaseArrayLayer = 0,
            LayerCount = target.ArrayLayers,
        };
        // An Undefined old layout lets the previous contents of those levels be discarded. Every
        // layer and face in the range is then overwritten below.
        inCommandBuffer.PipelineBarrier(VkPipelineStageFlags.TopOfPipe, VkPipelineStageFlags.Transfer, 0, default, default, new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.None,
            DstAccessMask = VkAccessFlags.TransferWrite,
            OldLayout = VkImageLayout.Undefined,
            NewLayout = VkImageLayout.TransferDstOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = target.VkImage,
            SubresourceRange = range,
        });

        long offset = 0;
        var baseExtent = texture.Extent;
        for (var i = 0; i < inRequest.LevelCount; i++)
        {
            var level = inRequest.SourceFirstLevel + i;
            for (var layer = 0; layer < texture.LayerCount; layer++)
            {
                for (var face = 0; face < texture.FaceCount; face++)
                {
                    var image = texture.ImageData(level, layer, face);
                    // Images are packed back to back, and offset serves both as the write position
                    // and as the copy's BufferOffset.
                    image.CopyTo(stagingBytes[(int)offset..]);
                    // Layers and faces are flattened into array layers: layer 1, face 2 of a
                    // six-face texture lands in array layer 8. The extent follows the source
                    // level: a base of 1024 at level 3 gives 128, and a base of 4 at level 3
                    // clamps to 1.
                    inCommandBuffer.CopyBufferToImage(staging.VkBuffer, target.VkImage, VkImageLayout.TransferDstOptimal, new VkBufferImageCopy
                    {
                        BufferOffset = ByteSize.Of(offset),
                        ImageSubresource = new VkImageSubresourceLayers
                        {
                            AspectMask = VkImageAspectFlags.Color,
                            MipLevel = inRequest.TargetFirstLevel + i,
                            BaseArrayLayer = layer * texture.FaceCount + face,
                            LayerCount = 1,
                        },
                        ImageExtent = new VkExtent3D(
                            Math.Max(1, baseExtent.X >> level),
                            Math.Max(1, baseExtent.Y >> level),
                            Math.Max(1, baseExtent.Z >> level)),
                    });
                    offset += image.Length;
                }
            }
        }

        // Makes the new levels readable by fragment and compute shaders once the transfer has
        // finished.
        inCommandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.ComputeShader, 0, default, default, new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.TransferWrite,
            DstAccessMask = VkAccessFlags.ShaderRead,
            OldLayout = VkImageLayout.TransferDstOptimal,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = target.VkImage,
            SubresourceRange = range,
        });
    }
}
