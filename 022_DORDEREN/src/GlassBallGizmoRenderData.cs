/*
 * Sets up the Vulkan objects for drawing glass-ball gizmos. Build creates a descriptor set layout
 * with one vertex-stage storage buffer, then a pipeline layout that pairs it with the global
 * shader bindings, then the graphics pipeline. BuildPipeline builds the gizmo vertex shader and
 * glass-ball fragment shader into an opaque, back-face-culled triangle pipeline. It renders
 * dynamically into the offscreen target, with the sample count taken from the game settings.
 * Rebuild replaces only the pipeline, and Dispose destroys all three objects, so Build must run
 * before either.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using static DORDEREN.Program;

namespace DORDEREN
{
    public class GlassBallGizmoRenderData : IGizmoRenderData
    {
        public bool Canon { get; set; }
        public DescriptorSetLayoutEx InstanceDataDescriptorSetLayout { get; set; }
        public VkPipelineLayout PipelineLayout { get; set; }
        public VkPipeline Pipeline { get; set; }


        public unsafe void Build()
        {
            Core.Renderer renderer = GetRenderer();
            DORDERENDeviceContextEx context = (DORDERENDeviceContextEx)renderer;

            DescriptorSetLayoutEx.CreateInfo createInfo = default;
            VkDescriptorSetLayoutBinding binding = new()
            {
                Binding = 0,
                DescriptorType = VkDescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Vertex
            };
            // The span points at the stack local binding, so the layout must be created before
            // this method returns.
            createInfo.Bindings = new Span<VkDescriptorSetLayoutBinding>(ref binding);
            InstanceDataDescriptorSetLayout = context.Device.CreateDescriptorSetLayout(createInfo);

            // Set index follows span order: set 0 is the global bindings and set 1 is the
            // per-instance storage buffer.
            ReadOnlySpan<VkDescriptorSetLayout> descriptorSetLayouts = stackalloc VkDescriptorSetLayout[2]
            {
                (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout,
                (VkDescriptorSetLayout)InstanceDataDescriptorSetLayout
            };
            PipelineLayout = context.Device.CreatePipelineLayout(descriptorSetLayouts);

            // BuildPipeline reads PipelineLayout, so it can only run once the layout exists.
            BuildPipeline();
        }


        public unsafe void BuildPipeline()
        {
            ShaderReference vert = ModLibrary.Get<ShaderReference>("GenericGizmoVert");
            ShaderReference frag = ModLibrary.Get<ShaderReference>("GenericGizmoGlassBallFrag");

            // The vertex stage comes first, then the fragment stage; each stage's flags come from
            // its shader reference.
            Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc[]
            {
                new VkPipelineShaderStageCreateInfo
                { 
                    // Both shader modules must export an entry point named main.
                    Name = "main"u8.AsPointer(),
                    Module = vert.Shader.Value,
                    Stage = vert.Stage 
                },
                new VkPipelineShaderStageCreateInfo
                { 
                    Name = "main"u8.AsPointer(),
                    Module = frag.Shader.Value,
                    Stage = frag.Stage 
                }
            };

            VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new()
            {
                Topology = VkPrimitiveTopology.TriangleList
            };

            // Counter-clockwise triangles are front faces and back faces are culled, so meshes
            // wound the other way would not be drawn.
            VkPipelineRasterizationStateCreateInfo rasterizationState = new()
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f
            };

            // The sample count is read only when the pipeline is built, so a changed setting takes
            // effect only through Rebuild.
            VkPipelineMultisampleStateCreateInfo multisampleState = new()
            {
                RasterizationSamples = GameSettings.GetSampleCount()
            };

            // Read from the current offscreen target, so a target recreated with another format
            // needs a Rebuild.
            VkFormat colorAttachmentFormat = Program.OffscreenTarget.ColorImage.Format;

            // No render pass is given, so these formats must match the offscreen target this
            // pipeline draws into.
            VkPipelineRenderingCreateInfo renderingInfo = new()
            {
                ColorAttachmentCount = 1,
                ColorAttachmentFormats = &colorAttachmentFormat,
                DepthAttachmentFormat = Program.OffscreenTarget.DepthImage.Format,
                StencilAttachmentFormat = VkFormat.Undefined,
                ViewMask = 0
            };

            // The pointers here refer to stack locals, which Vulkan needs only during the create
            // call. Vertex data is one interleaved binding of position, normal and texcoord, each
            // offset being the sum of the sizes before it. Dynamic and viewport state are shared
            // from the renderer, depth uses the reverse-Z preset with test and write, and blending
            // is off.
            VkGraphicsPipelineCreateInfo createInfo = new()
            {
                Layout = PipelineLayout,
                Next = &renderingInfo,
                RenderPass = VkRenderPass.NullHandle,
                StageCount = shaderStages.Length,
                Stages = shaderStages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)GetRenderer().DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)GetRenderer().ViewportState,

                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>(2) + ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, new ByteSize(0)) // POSITION
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>()) // NORMAL
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>() + ByteSize.Of<float3>()), // TEXCOORD

                InputAssemblyState = &inputAssemblyState,
                RasterizationState = &rasterizationState,

                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone,

                MultisampleState = &multisampleState
            };

            // No pipeline cache is passed.
            Pipeline = ((Core.DORDERENDeviceContextEx)GetRenderer()).Device.CreateGraphicsPipeline(default(VkPipelineCache), createInfo);
        }


        /// <summary>
        /// Only the pipeline is replaced; both layouts stay, so anything bound against them keeps
        /// working.
        /// </summary>
        public void Rebuild()
        {
            Core.Renderer renderer = GetRenderer();
            DORDERENDeviceContextEx context = (DORDERENDeviceContextEx)renderer;
            context.Device.DestroyPipeline(Pipeline);
            BuildPipeline();
        }


        public void Dispose()
        {
            Core.Renderer renderer = GetRenderer();
            DORDERENDeviceContextEx context = (DORDERENDeviceContextEx)renderer;

            // Objects are destroyed in the reverse order Build created them.
            context.Device.DestroyPipeline(Pipeline);
            context.Device.DestroyPipelineLayout(PipelineLayout);
            context.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)InstanceDataDescriptorSetLayout);
        }
    }
}
