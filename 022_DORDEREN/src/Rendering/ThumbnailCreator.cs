/*
 * Renders a thumbnail image for each top-level part template in the mod library, using one shared
 * Vulkan command pool and a single batched submission. Initialize must run first to store the
 * renderer and viewport and to create the pool, and Dispose releases every template's thumbnail
 * and the pool. PreparePartThumbnails resets the viewport camera, then for each template creates
 * its image, builds a temporary part tree under one shared root, fits that tree into view,
 * collects its draws into per-template render resources and empties the root again. Afterwards all
 * collected draws are recorded into one command buffer, submitted once and waited on with a fence
 * before any resource is released.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Thumbnails;
using System.Collections.Generic;

namespace DORDEREN.Rendering 
{
    public static partial class ThumbnailCreator
    {
        private static Core.Renderer _renderer;
        /// <summary>
        /// Created in Initialize for the graphics queue family and destroyed in Dispose; every
        /// command buffer used here comes from it.
        /// </summary>
        private static VkCommandPool _commandPool;
        public static Viewport Viewport;        

        /// <summary>
        /// Applied to every thumbnail root before the spin and the view tilt; it is public and
        /// mutable, so a change takes effect on the next MoveRootPart call.
        /// </summary>
        public static doubleQuat BaseRotation = doubleQuat.CreateFromYawPitchRoll(Math.PI / 2.0, 0, Math.PI / 2.0);
        /// <summary>
        /// A 25 degree pitch tilt, concatenated after the base rotation and the spin in
        /// MoveRootPart.
        /// </summary>
        public static doubleQuat ViewRotation = doubleQuat.CreateFromYawPitchRoll(0, double.DegreesToRadians(25d), 0);
        /// <summary>
        /// One mip level and one array layer, matching the images built in CreateThumbnailReference
        /// (ImageMipLevels 1, ImageArrayLayers 1).
        /// </summary>
        public static readonly VkImageSubresourceRange ColorSubresourceRange = new VkImageSubresourceRange
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = 1,
        };

        /// <summary>
        /// Must be called before PreparePartThumbnails or Dispose, since both rely on _renderer,
        /// Viewport and _commandPool being set here.
        /// </summary>
        public static void Initialize(Core.Renderer inRenderer, Viewport inThumbnailViewport)
        {
            _renderer = inRenderer;
            Viewport = inThumbnailViewport;

            // ResetCommandBuffer lets BeginOneTimeRenderCommand reset a single buffer when it is
            // asked to wait on a fence; Transient marks the buffers as short-lived.
            VkCommandPoolCreateInfo createInfo = new()
            {
                QueueFamilyIndex = _renderer.Graphics.Family,
                Flags = VkCommandPoolCreateFlags.ResetCommandBuffer | VkCommandPoolCreateFlags.Transient,
            };
            _commandPool = _renderer.Device.CreateCommandPool(ref createInfo, null);
        }

        public static void Dispose()
        {
            // Walks every template, sub-parts included, so any thumbnail left from an earlier run
            // is released and cleared.
            foreach (var template in ModLibrary.AllParts.GetList())
            {
                template.Thumbnail?.Dispose();
                template.Thumbnail = null;
            }
            _renderer.Device.DestroyCommandPool(_commandPool, null);
        }

        public static void PreparePartThumbnails(Loading inLoader) 
        {
            // With no current system nothing is rendered, and existing thumbnails are left as they
            // were.
            if (Universe.CurrentSystem == null) 
            {
                Log.Error("No celestial system found! Skipping Thumbnail Rendering...");
                return;
            }

            Loading.State("Preparing Part Thumbnails...");
            Log.Info("Preparing Part Thumbnails...");

            var program = Program.Instance;
            // The camera is detached and reset to the origin with no rotation or scale;
            // MoveRootPart places each part relative to this pose.
            var camera = Viewport.GetCamera();
            camera.Unfollow(true);
            camera.LocalPosition = double3.Zero;
            camera.LocalRotation = doubleQuat.Identity;
            camera.LocalScale = double3.One;

            // One frame step at 1/60 s pushes the reset camera into the shader data before any
            // draw is collected.
            camera.OnFrame(1.0f / 60.0f);
            program.UpdateShaderData(1.0f / 60.0f, Viewport);
            program.UpdateRenderingResources(0);

            // Both debug flags are switched off here and are not restored by this method.
            Program.DeviceHostSharedMemoryDebug.PostMemoryWrite = false;
            Program.DeviceHostSharedMemoryDebug.PostDescriptorSet = false;

            // One root with no part instance is reused for every template; ResetRootPart empties
            // it at the end of each iteration.
            var root = new ThumbnailPart(camera, null);

            // Disposed when the method returns, after the fence wait, so its layouts and sampler
            // outlive the GPU work.
            using var thumbnailRenderer = new ThumbnailRenderer(_renderer);

            var resources = new List<(PartTemplate, ThumbnailRenderResources)>();

            foreach (PartTemplate template in ModLibrary.AllParts.GetList()) 
            {
                // Sub-part templates get no thumbnail of their own; AddPart draws them inside
                // their parent's thumbnail.
                if (template.IsSubPart)
                {
                    continue;
                }

                //Create Image Reference
                CreateThumbnailImage(template);

                //Create Billboard and parts.
                AddPart(root, template);

                //Recenter Part
                MoveRootPart(root, template.Thumbnail, camera);

                //Collect Render Data.
                var renderResource = new ThumbnailRenderResources(
                    _renderer,
                    thumbnailRenderer.PerInstanceDataDescriptorSetLayout, 
                    thumbnailRenderer.PerDrawDataDescriptorSetLayout, 
                    thumbnailRenderer.Sampler,
                    ThumbnailRenderer.SIZE);

                CollectDraws(root, renderResource);

                // A template with no draws keeps its new image, but its resources are freed at
                // once and nothing is recorded for it.
                if (renderResource.DrawCommandVector.ElementCount > 0)
                {
                    resources.Add((template, renderResource));
                }
                else
                {
                    renderResource.Dispose();
                }

                ResetRootPart(root);

                inLoader.OnFrame();
            }

            // Every template is recorded into this one primary buffer; false means the new fence
            // is not waited on before recording begins.
            var commandBuffer = _renderer.Device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
            {
                CommandPool = _commandPool,
                Level = VkCommandBufferLevel.Primary,
            });

            var fenceCreateInfo = new VkFenceCreateInfo();
            var fence = _renderer.Device.CreateFence(ref fenceCreateInfo, null);
            BeginOneTimeRenderCommand(_renderer.Device, commandBuffer, fence, false);

            foreach((var template, var resource) in resources)
            {
                // Descriptor sets are written just before recording, once the draws for that
                // template are complete.
                resource.UpdateDescriptorSets();
                thumbnailRenderer.RecordPartRender(commandBuffer, template.Thumbnail, resource, Viewport, template.Id);
            }

            SubmitOneTimeRenderCommand(_renderer, commandBuffer, fence);
            // The wait must come before the fence, buffer and resources are freed, because the GPU
            // still uses them until the fence signals.
            _renderer.Device.WaitForFence(fence);
            _renderer.Device.DestroyFence(fence, null);
            _renderer.Device.FreeCommandBuffers(_commandPool, commandBuffer);

            foreach((_, var resource) in resources)
            {
                resource.Dispose();
            }

            root.Dispose();

            Log.Info("Preparing Part Thumbnails... Complete!");
        }

        public static void CollectDraws(ThumbnailPart inPart, ThumbnailRenderResources inResources)
        {
			// Depth-first walk: each node adds up to two draws, one for its static model and one
			// for its dynamic model, both with the node's matrix.
			if (inPart.Model != null)
                inResources.AddDraw(inPart.GetMatrix(), inPart.Model.Template);

			if (inPart.ModelDynamic != null)
				inResources.AddDraw(inPart.GetMatrix(), inPart.ModelDynamic.Template);

			if (inPart.Children == null)
                return;

	        foreach (var childPart in inPart.Children)
                CollectDraws(childPart, inResources);
        }

        private static void CreateThumbnailImage(PartTemplate inTemplate)
        {
            // Any older image for this template is disposed before the new one replaces it, so
            // repeated runs leave no orphaned image.
            var thumbnailName = "Thumbnail_" + inTemplate.Id;
            inTemplate.Thumbnail?.Dispose();
            inTemplate.Thumbnail = CreateThumbnailReference(_renderer, thumbnailName);
        }

        public static ThumbnailReference CreateThumbnailReference(Core.Renderer inRenderer, string inName)
        {
	        var thumbnailReference = new ThumbnailReference();
			// A square SIZE by SIZE image that serves as a colour attachment when rendered, is
			// sampled when displayed and allows transfers in both directions.
			var createInfo = new ImageEx.CreateInfo
			{
				Name = inName,
				AllocPreference = Ellatix.VulkanApi.Abstractions.MemoryPreference.PreferGpu,
				ImageArrayLayers = 1,
				ImageInitialLayout = VkImageLayout.Undefined,
				ImageType = VkImageType.Image2D,
				ImageExtent = new VkExtent3D
				{
					Width = ThumbnailRenderer.SIZE,
					Height = ThumbnailRenderer.SIZE,
					Depth = 1,
				},
				ImageUsage = VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled,
				ImageFormat = ThumbnailRenderer.ColorFormat,
				ImageMipLevels = 1,
				ImageSamples = VkSampleCountFlags.Count1,
				ImageSharingMode = VkSharingMode.Exclusive,
				ImageTiling = VkImageTiling.Optimal,
			};
	        thumbnailReference.CreateImageView(inName, inRenderer, createInfo, VkImageViewType.Image2D,
		        ColorSubresourceRange);

			return thumbnailReference;
        }

        public static void AddPart(ThumbnailPart inRoot, PartTemplate inTemplate)
        {
            // The part's own models, then its sub-parts' in their places.
            inRoot.AddChild(new ThumbnailPart(inRoot, new PartInstance { InstanceOf = inTemplate.Id }));
            // Sub-part instances become direct children of the root, beside the template's own
            // instance.
            foreach(var subPart in inTemplate.SubPartInstances)
            {
                var part = new ThumbnailPart(inRoot, subPart);
                inRoot.AddChild(part);
            }
        }

        /// <summary>
        /// Move the current root part, and the given part and all its child
        /// parts until they are all centered and the part fills the thumbnail.
        /// </summary>
        public static void MoveRootPart(ThumbnailPart inRoot, 
                                        ThumbnailReference inTemplate,
                                        Camera inCamera) => 
            MoveRootPart(inRoot, inTemplate, inCamera.GetFieldOfView(), inCamera.NearPlane);

        /// <summary>
        /// Turns the root to the thumbnail view (the template's model transform first, when it
        /// has one, then the base rotation, the spin about the view's vertical axis and the view
        /// tilt), then places it so the bounding sphere of its models sits centred in front of
        /// the camera, touching the edges of the field of view and beyond the near plane. The
        /// thumbnail camera is the untransformed one PreparePartThumbnails sets up, looking down
        /// -Z.
        /// </summary>
        public static void MoveRootPart(ThumbnailPart inRoot, ThumbnailReference inTemplate, double inFieldOfView, double inNearPlane, double inSpinAngle = 0.0)
        {
            var model = inTemplate?.ModelTransform?.Create();
            var rotation = doubleQuat.Concatenate(BaseRotation, doubleQuat.CreateFromAxisAngle(double3.UnitY, inSpinAngle));
            inRoot.LocalRotation = doubleQuat.Concatenate(model?.Rotation ?? doubleQuat.Identity, doubleQuat.Concatenate(rotation, ViewRotation));
            inRoot.LocalScale = model?.Scale ?? double3.One;
            // Position is zeroed before measuring so the bounding sphere carries no offset left
            // from an earlier placement.
            inRoot.LocalPosition = double3.Zero;

            var radius = inRoot.ComputeBoundingSphereRadius(out var center);
            // The sphere touches the view edges when sin(fov/2) = radius/distance; for example,
            // radius 1 and fov pi/2 give 1/0.7071 = 1.414, which beats near 0.1 + 1 = 1.1, so
            // distance is 1.414.
            var distance = Math.Max(radius / Math.Sin(inFieldOfView * 0.5), inNearPlane + radius);
            // The sphere centre is moved onto the camera axis and pushed down -Z by the distance.
            inRoot.LocalPosition = new double3(-center.X, -center.Y, -center.Z - distance);
        }

        /// <summary>
        /// Empties the shared root for the next template.
        /// </summary>
        public static void ResetRootPart(ThumbnailPart inRoot)
        {
            // Child parts are disposed here, while the root itself stays alive for the next
            // template.
            inRoot.ClearAndDisposeChildren();
            inRoot.LocalPosition = double3.Zero;
            inRoot.LocalRotation = doubleQuat.Identity;
            inRoot.LocalScale = double3.One;
        }

        public static void BeginOneTimeRenderCommand(
            Ellatix.VulkanApi.Device inDevice,
            CommandBuffer inCommandBuffer,
            VkFence inFence,
            bool waitForFence
        ) 
        {
            // Used when a buffer and fence are reused: the previous submission must finish before
            // the fence and buffer are reset. PreparePartThumbnails passes false because both are
            // new.
            if (waitForFence) 
            {
                inDevice.WaitForFence(inFence);
                inDevice.ResetFences(inFence);
                inCommandBuffer.Reset();
            }

            var beginInfo = new VkCommandBufferBeginInfo
            {
                Flags = VkCommandBufferUsageFlags.OneTimeSubmit,
            };

            inCommandBuffer.Begin(ref beginInfo);
        }

        /// <summary>
        /// End the provided command buffer and immediately submit it to the graphics queue.
        /// </summary>
        public static void SubmitOneTimeRenderCommand(
            Core.Renderer inRenderer,
            CommandBuffer inCommandBuffer,
            VkFence inFence
        ) 
        {
	        // The buffer is ended here, so callers must not record into it afterwards.
	        inCommandBuffer.End();
			// No wait or signal semaphores are used; completion is reported only through the
			// fence, which the caller must wait on.
			inRenderer.Graphics.Submit(
                default(Span<VkSemaphore>),
                default(Span<VkPipelineStageFlags>),
                new Span<CommandBuffer>(ref inCommandBuffer),
                default(Span<VkSemaphore>),
		        inFence);
		}
    }
}
