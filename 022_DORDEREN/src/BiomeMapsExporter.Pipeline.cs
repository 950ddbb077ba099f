/*
 * Sets up the GPU side of the biome map exporter and loads the source map. LoadBiomeMap decodes
 * the image into _biomeMapData, resets the per-pixel flood-fill arrays, clears specks, numbers the
 * colours and replaces the preview texture. It also sets the map dimensions that
 * BuildRenderPipeline uses to size its four storage buffers, so a map must be loaded before the
 * pipeline is built. The three compute pipelines share one layout, one set and one push constant
 * range.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class BiomeMapsExporter
{
    /// <summary>
    /// The four buffers of ExporterBindingsLayout at their bindings, one byte4 per map pixel and
    /// host visible, so the input is written and the results read back through mappings; one set,
    /// the push constants and the three filter pipelines.
    /// </summary>
    private void BuildRenderPipeline()
    {
        var device = _renderer.Device;
        // One byte4 per pixel, so a 1024 x 512 map gives 524,288 pixels and 2,097,152 bytes per
        // buffer.
        var pixelBufferSize = ByteSize.Of<byte4>(_biomeMapWidth * _biomeMapHeight);
        _inputIdColorsBuffer = CreatePixelBuffer("BiomeExporter.InputIdColors", pixelBufferSize);
        _outputKernelSizesBuffer = CreatePixelBuffer("BiomeExporter.OutputKernelSizes", pixelBufferSize);
        _outputIdColorsBuffer = CreatePixelBuffer("BiomeExporter.OutputIdColors", pixelBufferSize);
        _outputControlColorsBuffer = CreatePixelBuffer("BiomeExporter.OutputControlColors", pixelBufferSize);

        // One storage buffer binding per ExporterBindingsLayout entry up to Num, which must equal
        // the four buffers written below.
        var counts = new Utils.BindingCounts { StorageBuffers = (int)ExporterBindingsLayout.Num };
        _descriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, NAME, counts);
        _descriptorPool = Utils.CreateDescriptorPool(_renderer, [counts]);
        _descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
        // Buffer infos fill the bindings in order, so this order must follow
        // ExporterBindingsLayout; WHOLE_SIZE with the default zero offset binds each buffer in
        // full.
        Utils.WriteDescriptorSets(_descriptorSet, default, default, default, default,
            [
                new VkDescriptorBufferInfo { Buffer = _inputIdColorsBuffer.VkBuffer, Range = VK.WHOLE_SIZE },
                new VkDescriptorBufferInfo { Buffer = _outputKernelSizesBuffer.VkBuffer, Range = VK.WHOLE_SIZE },
                new VkDescriptorBufferInfo { Buffer = _outputIdColorsBuffer.VkBuffer, Range = VK.WHOLE_SIZE },
                new VkDescriptorBufferInfo { Buffer = _outputControlColorsBuffer.VkBuffer, Range = VK.WHOLE_SIZE },
            ], _renderer);

        _pushConstRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<PushConstData>()
        };
        // A single layout shared by all three pipelines, so each can be dispatched with the same
        // set and push constant type.
        _pipelineLayout = device.CreatePipelineLayout([_descriptorSetLayout], [_pushConstRange]);

        _kernelSizesPipeline = ComputePipelineWrapper.BuildPipeline(_pipelineLayout, ModLibrary.Get<ShaderReference>("BiomeKernelSizesCompute"), _renderer);
        _maxFilterPipeline = ComputePipelineWrapper.BuildPipeline(_pipelineLayout, ModLibrary.Get<ShaderReference>("BiomeMaxFilterCompute"), _renderer);
        _boxBlurPipeline = ComputePipelineWrapper.BuildPipeline(_pipelineLayout, ModLibrary.Get<ShaderReference>("BiomeBoxBlurCompute"), _renderer);

        _pipelineBuilt = true;
    }

    /// <summary>
    /// Storage buffers in host-visible, coherent memory, so CPU writes and reads through a mapping
    /// need no flush.
    /// </summary>
    private BufferEx CreatePixelBuffer(string name, ByteSize size) => _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
    {
        Name = name,
        BufferUsage = VkBufferUsageFlags.StorageBuffer,
        BufferSize = size,
        AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
    });

    /// <summary>
    /// Reads the image as RGBA8 into _biomeMapData and sizes the flood-fill state to it, clears
    /// single-pixel specks and numbers the colours. The image is uploaded for the preview, which
    /// replaces the previous one.
    /// </summary>
    private void LoadBiomeMap(string path, string extension)
    {
        // Releases the previously loaded map, if there is one.
        _biomeMapTexture?.Dispose();
        _biomeMapTexture = new TextureAsset(path + extension, TextureAsset.LoadOptions(VkFormat.R8G8B8A8Unorm, default));
        var texture = _biomeMapTexture.Texture;
        _biomeMapWidth = texture.Extent.X;
        _biomeMapHeight = texture.Extent.Y;

        var data = texture.Data.ToArray();
        // Rows are read with the texture's own row pitch, which may include padding beyond width *
        // bytesPerTexel.
        var rowPitch = texture.RowPitch(0);
        var bytesPerTexel = TextureAsset.BytesPerTexel(texture.Format.ToVkFormat());
        _biomeMapData = new float4[_biomeMapWidth, _biomeMapHeight];
        // Rows run in parallel, and each iteration writes only its own row of _biomeMapData, so no
        // two threads touch the same element.
        Parallel.For(0, _biomeMapHeight, y =>
        {
            for (var x = 0; x < _biomeMapWidth; x++)
                _biomeMapData[x, y] = SampleR8G8B8A8UNorm(data, x, y, rowPitch, bytesPerTexel);
        });
        // Flat arrays of width * height entries, replaced for each loaded map.
        _visited = new bool[_biomeMapWidth * _biomeMapHeight];
        _biomeLookup = new Region[_biomeMapWidth * _biomeMapHeight];

        // Runs before PopulateBiomeColorMapping, so the colours are numbered from the despeckled
        // data.
        DespecklePrepass();
        PopulateBiomeColorMapping();

        // The previous preview may still be drawn by frames in flight.
        _renderer.Device.WaitIdle();
        // The old preview is unregistered from ImGui before its texture is disposed.
        if (_biomeMapVkTexture != null)
        {
            ImGuiBackend.Vulkan.RemoveTexture(_biomeMapImGuiId);
            _biomeMapVkTexture.Dispose();
        }
        // The sampler is created on the first load and reused after that.
        if (_pointClampSampler.IsNull())
            _pointClampSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerPointClamped);

        using (var stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1))
        {
            _biomeMapVkTexture = new SimpleVkTexture(_renderer.Allocator, stagingPool, _biomeMapTexture);
            // Waits for the upload to finish before the staging pool is disposed at the end of the
            // using block.
            stagingPool.Submit().Wait();
        }
        // Registered for sampling in ShaderReadOnlyOptimal layout.
        _biomeMapImGuiId = ImGuiBackend.Vulkan.AddTexture(_pointClampSampler, _biomeMapVkTexture.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    }
}
