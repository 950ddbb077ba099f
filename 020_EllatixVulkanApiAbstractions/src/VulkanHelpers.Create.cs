/*
 * Supplies ready-made Vulkan pipeline state, shader stage and sampler descriptions, grouped in
 * nested types by the create-info they fill, so pipeline code can pick a preset instead of setting
 * each field. Most presets are static fields wrapped in PtrOwner and built once when their type is
 * initialized. The sampler presets are properties that build a new struct on each read. BlendState
 * presets point into the BlendAttachment owners, and ShaderStage takes its entry-point name from
 * Entrypoint.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.Pointers.Extensions;

namespace Ellatix.VulkanApi.Abstractions;

public static class Presets
{
    public struct VertexInput
    {
        /// <summary>
        /// Nothing is set in the initializer, so no vertex binding or attribute descriptions are
        /// declared; this fits shaders that compute vertex positions themselves instead of reading
        /// vertex buffers.
        /// </summary>
        public static readonly NativeList<VkPipelineVertexInputStateCreateInfo> None = [new VkPipelineVertexInputStateCreateInfo { }];
    }

    /// <summary>
    /// Every state has one attachment, taken from the matching BlendAttachment field through its
    /// conversion to a pointer, so these suit a subpass with one color attachment. Reading a
    /// BlendAttachment field runs that type's static initializer first, so the pointed-to settings
    /// exist before these states are built.
    /// </summary>
    public struct BlendState
    {
        public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendColorAlpha = new(new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = (VkPipelineColorBlendAttachmentState*)BlendAttachment.BlendColorAlpha
        });

        public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendNone = new(new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = (VkPipelineColorBlendAttachmentState*)BlendAttachment.BlendNone,
        });

        public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendAdditive = new(new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = (VkPipelineColorBlendAttachmentState*)BlendAttachment.BlendColorAdditive,
        });

        public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendSoftAdditive = new(new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = (VkPipelineColorBlendAttachmentState*)BlendAttachment.BlendColorSoftAdditive,
        });

        public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendMultiplicative = new(new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = (VkPipelineColorBlendAttachmentState*)BlendAttachment.BlendColorMultiplicative,
        });
    }

    public struct BlendAttachment
    {
        /// <summary>
        /// Blending off: each fragment's color replaces the stored color outright, and all four
        /// channels are written.
        /// </summary>
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendNone = new(new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = false,
            ColorWriteMask = VkColorComponentFlags.R |
                             VkColorComponentFlags.G |
                             VkColorComponentFlags.B |
                             VkColorComponentFlags.A,
        });

        /// <summary>
        /// Standard transparency: color = src * srcAlpha + dst * (1 - srcAlpha), and the stored
        /// alpha becomes the source alpha. Example: src 1.0 with alpha 0.25 over dst 0.8 gives 0.25
        /// + 0.6 = 0.85.
        /// </summary>
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorAlpha = new(new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.SrcAlpha,
            DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R |
                             VkColorComponentFlags.G |
                             VkColorComponentFlags.B |
                             VkColorComponentFlags.A,
        });

        /// <summary>
        /// Color = src + dst * dstAlpha, alpha = source alpha. Example: src 0.3 over dst 0.5 whose
        /// stored alpha is 1 gives 0.8; with stored alpha 0 only 0.3 remains. Sums above 1 clamp in
        /// normalized formats.
        /// </summary>
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorAdditive = new(new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.DstAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R |
                             VkColorComponentFlags.G |
                             VkColorComponentFlags.B |
                             VkColorComponentFlags.A,
        });

        /// <summary>
        /// Color = src * (1 - dst) + dst * dstAlpha, so bright targets gain less. Example: src 0.5
        /// over dst 0.5 with alpha 1 gives 0.25 + 0.5 = 0.75, where BlendColorAdditive gives 1.0.
        /// </summary>
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorSoftAdditive = new(new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.OneMinusDstColor,
            DstColorBlendFactor = VkBlendFactor.DstAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R |
                             VkColorComponentFlags.G |
                             VkColorComponentFlags.B |
                             VkColorComponentFlags.A,
        });

        /// <summary>
        /// Color = src * dst, because the destination term is weighted by zero. Example: src 0.5
        /// over dst 0.8 gives 0.4, so values in [0, 1] can only darken.
        /// </summary>
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorMultiplicative = new(new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.DstColor,
            DstColorBlendFactor = VkBlendFactor.Zero,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R |
                             VkColorComponentFlags.G |
                             VkColorComponentFlags.B |
                             VkColorComponentFlags.A,
        });
    }

    public struct DepthStencil
    {
        /// <summary>
        /// LessOrEqual passes a fragment whose depth is not greater than the stored value, so a
        /// second pass over the same geometry at equal depth still draws.
        /// </summary>
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestWrite = new(new VkPipelineDepthStencilStateCreateInfo
        {
            DepthTestEnable = true,
            DepthWriteEnable = true,
            DepthCompareOp = VkCompareOp.LessOrEqual,
            DepthBoundsTestEnable = false,
            StencilTestEnable = false,
        });

        /// <summary>
        /// Tests against the depth buffer without updating it, so later draws still compare against
        /// the depths written earlier.
        /// </summary>
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestNoWrite = new(new VkPipelineDepthStencilStateCreateInfo
        {
            DepthTestEnable = true,
            DepthWriteEnable = false,
            DepthCompareOp = VkCompareOp.LessOrEqual,
            DepthBoundsTestEnable = false,
            StencilTestEnable = false,
        });

        /// <summary>
        /// Same depth rule as DepthTestWrite with the stencil test on; its outcome rests on the
        /// Front and Back stencil states.
        /// </summary>
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestWriteStencil = new(new VkPipelineDepthStencilStateCreateInfo
        {
            DepthTestEnable = true,
            DepthWriteEnable = true,
            DepthCompareOp = VkCompareOp.LessOrEqual,
            DepthBoundsTestEnable = false,
            StencilTestEnable = true,
            Front = new(),
            Back = new(),
        });

        /// <summary>
        /// With depth test and write both off, DepthCompareOp has no effect and only the stencil
        /// test can reject fragments.
        /// </summary>
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthNoTestNoWriteStencil = new(new VkPipelineDepthStencilStateCreateInfo
        {
            DepthTestEnable = false,
            DepthWriteEnable = false,
            DepthCompareOp = VkCompareOp.LessOrEqual,
            DepthBoundsTestEnable = false,
            StencilTestEnable = true,
            Front = new(),
            Back = new(),
        });

        /// <summary>
        /// The empty initializer sets no field, so all tests and depth writes stay false and every
        /// fragment passes this stage.
        /// </summary>
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = new(new VkPipelineDepthStencilStateCreateInfo
        {
            
        });
    }

    public struct InputAssembly
    {
        /// <summary>
        /// Only Topology is set, so primitive restart stays disabled. Example: five vertices form
        /// three triangles under TriangleStrip but one under TriangleList with two left over;
        /// LineStrip makes four lines, LineList two.
        /// </summary>
        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> PointList = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.PointList
        });

        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> TriangleList = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleList
        });

        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> TriangleStrip = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleStrip
        });

        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> LineList = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.LineList
        });

        public static PtrOwner<VkPipelineInputAssemblyStateCreateInfo> LineStrip = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.LineStrip
        });

        /// <summary>
        /// The control-point count per patch comes from the pipeline's tessellation state, not from
        /// this struct.
        /// </summary>
        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> PatchList = new(new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.PatchList
        });
    }

    public struct Multisample
    {
        /// <summary>
        /// One sample per pixel, meaning no multisampling; attachments used with it must be
        /// single-sampled too.
        /// </summary>
        public static readonly PtrOwner<VkPipelineMultisampleStateCreateInfo> None = new(new VkPipelineMultisampleStateCreateInfo
        {
            RasterizationSamples = VkSampleCountFlags.Count1
        });
    }

    public struct Components
    {
        /// <summary>
        /// Identity swizzle: an image view built with it reads each channel from the same channel
        /// of the image.
        /// </summary>
        public static readonly PtrOwner<VkComponentMapping> Default = new(new VkComponentMapping
        {
            R = VkComponentSwizzle.R,
            G = VkComponentSwizzle.G,
            B = VkComponentSwizzle.B,
            A = VkComponentSwizzle.A
        });
    }

    public struct Entrypoint
    {
        /// <summary>
        /// Kept as a raw pointer because Vulkan reads the entry-point name as a null-terminated C
        /// string.
        /// </summary>
        private unsafe byte* Name;

        internal unsafe Entrypoint(ReadOnlySpan<byte> name)
        {
            Name = name.AsPointer();
        }

        /// <summary>
        /// The compiler stores a UTF-8 literal in static data with a zero byte just past the span's
        /// end, so a pointer into "main"u8 stays valid and ends with the terminator Vulkan needs.
        /// </summary>
        public static Presets.Entrypoint Main => new("main"u8);

        /// <summary>
        /// Lets an Entrypoint be assigned directly to a byte* field such as a shader stage's Name.
        /// </summary>
        public static unsafe implicit operator byte*(Entrypoint entrypoint) => entrypoint.Name;
    }

    public struct ShaderStage
    {
        /// <summary>
        /// Sets only name, stage and module, so flags and specialization info keep their defaults,
        /// and every stage built here expects the module to export an entry point called main.
        /// </summary>
        public static unsafe VkPipelineShaderStageCreateInfo Make(VkShaderStageFlags stage, VkShaderModule shaderModule)
        {
            return new VkPipelineShaderStageCreateInfo
            {
                Name = Entrypoint.Main,
                Stage = stage,
                Module = shaderModule,
            };
        }

        /// <summary>
        /// Each shorthand fixes the stage flag passed to Make; Evaluation and Control are the two
        /// tessellation stages.
        /// </summary>
        public static VkPipelineShaderStageCreateInfo Vertex(VkShaderModule shaderModule) => Make(VkShaderStageFlags.Vertex, shaderModule);

        public static VkPipelineShaderStageCreateInfo Fragment(VkShaderModule shaderModule) => Make(VkShaderStageFlags.Fragment, shaderModule);

        public static VkPipelineShaderStageCreateInfo Geometry(VkShaderModule shaderModule) => Make(VkShaderStageFlags.Geometry, shaderModule);

        public static VkPipelineShaderStageCreateInfo Evaluation(VkShaderModule shaderModule) => Make(VkShaderStageFlags.TessellationEvaluation, shaderModule);

        public static VkPipelineShaderStageCreateInfo Control(VkShaderModule shaderModule) => Make(VkShaderStageFlags.TessellationControl, shaderModule);

        public static VkPipelineShaderStageCreateInfo Compute(VkShaderModule shaderModule) => Make(VkShaderStageFlags.Compute, shaderModule);
    }

    /// <summary>
    /// These are properties that build a new create-info on every read, so a caller can change its
    /// copy without altering the preset.
    /// </summary>
    public struct Sampler
    {
        /// <summary>
        /// MaxLod 1000 is far above any real mip count, so every level stays reachable;
        /// MaxAnisotropy is ignored while anisotropy is off, and the border color only applies to
        /// clamp-to-border addressing.
        /// </summary>
        public static VkSamplerCreateInfo SamplerLinearClamped => new()
        {
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.ClampToEdge,
            AddressModeV = VkSamplerAddressMode.ClampToEdge,
            AddressModeW = VkSamplerAddressMode.ClampToEdge,
            MipLodBias = 0,
            AnisotropyEnable = false,
            MaxAnisotropy = 0,
            CompareEnable = false,
            CompareOp = VkCompareOp.Never,
            MinLod = 0,
            MaxLod = 1000,
            BorderColor = VkBorderColor.FloatOpaqueBlack,
            UnnormalizedCoordinates = false,
        };

        /// <summary>
        /// Repeat wraps coordinates, so u = 1.25 samples the same spot as u = 0.25.
        /// </summary>
        public static VkSamplerCreateInfo SamplerLinearRepeat => new()
        {
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.Repeat,
            AddressModeV = VkSamplerAddressMode.Repeat,
            AddressModeW = VkSamplerAddressMode.Repeat,
            MipLodBias = 0,
            AnisotropyEnable = false,
            MaxAnisotropy = 0,
            CompareEnable = false,
            CompareOp = VkCompareOp.Never,
            MinLod = 0,
            MaxLod = 1000,
            BorderColor = VkBorderColor.FloatOpaqueBlack,
            UnnormalizedCoordinates = false,
        };

        /// <summary>
        /// Nearest filtering and mip selection take single texels with no blending, so sampled
        /// values stay exact.
        /// </summary>
        public static VkSamplerCreateInfo SamplerPointClamped => new VkSamplerCreateInfo()
        {
            MagFilter = VkFilter.Nearest,
            MinFilter = VkFilter.Nearest,
            MipmapMode = VkSamplerMipmapMode.Nearest,
            AddressModeU = VkSamplerAddressMode.ClampToEdge,
            AddressModeV = VkSamplerAddressMode.ClampToEdge,
            AddressModeW = VkSamplerAddressMode.ClampToEdge,
            MipLodBias = 0,
            AnisotropyEnable = false,
            MaxAnisotropy = 0,
            CompareEnable = false,
            CompareOp = VkCompareOp.Never,
            MinLod = 0,
            MaxLod = 1000,
            BorderColor = VkBorderColor.FloatOpaqueBlack,
            UnnormalizedCoordinates = false,
        };
    }

    public struct Rasterization
    {
        public static class Fill
        {
            /// <summary>
            /// Fill presets leave PolygonMode and FrontFace at their zero defaults, which in Vulkan
            /// mean filled polygons and counter-clockwise front faces, so CullBack drops triangles
            /// wound clockwise in framebuffer space. LineWidth is 1.0 since any other width needs
            /// the wideLines device feature.
            /// </summary>
            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullBack = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                LineWidth = 1.0f
            });

            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullFront = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Front,
                LineWidth = 1.0f
            });

            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullNone = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.None,
                LineWidth = 1.0f
            });
        }

        public static class Line
        {
            /// <summary>
            /// Line mode draws only triangle edges and needs the fillModeNonSolid device feature;
            /// culling still follows each triangle's winding.
            /// </summary>
            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullBack = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                PolygonMode = VkPolygonMode.Line,
                LineWidth = 1.0f
            });

            public static PtrOwner<VkPipelineRasterizationStateCreateInfo> CullFront = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Front,
                PolygonMode = VkPolygonMode.Line,
                LineWidth = 1.0f
            });

            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullNone = new(new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.None,
                PolygonMode = VkPolygonMode.Line,
                LineWidth = 1.0f
            });
        }
    }
}
