/*
 * Static helpers for a Vulkan renderer. They compute image byte sizes, split and pack numbers for
 * GPU upload, and count compute dispatch groups. They build descriptor layouts, pools and writes,
 * build barriers, run one-shot blocking submissions, and hold shared blend states. The descriptor
 * helpers share one type order: storage images, combined image samplers, uniform buffers, dynamic
 * uniform buffers, storage buffers. WriteBindings, CreateDescriptorPool and WriteDescriptorSets
 * all number bindings in that order, so a layout built from BindingCounts lines up with the writes
 * that fill it. The alignment fields call Program.GetRenderer when static fields are initialized,
 * so a renderer with a physical device must exist by then.
 */
using Ellatix;
using Ellatix.Logging;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using System.Runtime.CompilerServices;

namespace DORDEREN.Rendering;

public static class Utils
{
    /// <summary>
    /// Maps only the listed formats to their storage bits per texel, for example R16G16Sfloat to
    /// 32; any other format throws ArgumentOutOfRangeException, so a new format needs a case here
    /// before GetImageByteSize can size it.
    /// </summary>
    public static int GetBitsPerTexel(VkFormat format)
    {
        return format switch
        {
            VkFormat.R8Unorm => 8,
            VkFormat.R16Sfloat or VkFormat.D16Unorm => 16,
            VkFormat.R8G8B8A8Unorm or VkFormat.R16G16Sfloat or VkFormat.R32Sfloat or VkFormat.B10G11R11UfloatPack32 or VkFormat.D32Sfloat => 32,
            VkFormat.R32G32Sfloat or VkFormat.R16G16B16A16Sfloat => 64,
            VkFormat.R32G32B32A32Sfloat => 128,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unmapped texel format."),
        };
    }

    /// <summary>
    /// Sums texels over all mip levels, multiplies by array layers and bits per texel, then divides
    /// by 8; multiplying before the division keeps the bit count exact until the end.
    /// </summary>
    public static ByteSize GetImageByteSize(RenderImage image)
    {
        var texelSum = 0L;
        // Each dimension halves per level but never drops below 1: an 8x4x1 image with 4 mips
        // gives 32 + 8 + 2 + 1 = 43 texels, which is 172 bytes in R8G8B8A8Unorm with one layer.
        for (var mip = 0; mip < image.MipLevels; mip++)
        {
            var width = Math.Max(image.Width >> mip, 1L);
            var height = Math.Max(image.Height >> mip, 1L);
            var depth = Math.Max(image.Depth >> mip, 1L);
            texelSum += width * height * depth;
        }

        return new ByteSize((nuint)(texelSum * image.ArrayLayers * GetBitsPerTexel(image.Format) / 8));
    }

    /// <summary>
    /// Truncation keeps the sign of the input, so -1.25 gives -0.25 rather than the 0.75 a
    /// floor-based fraction would give; the same holds for the overloads below.
    /// </summary>
    public static double3 GetFractionalPart(double3 input)
    {
        input.X -= Math.Truncate(input.X);
        input.Y -= Math.Truncate(input.Y);
        input.Z -= Math.Truncate(input.Z);
        return input;
    }

    public static double2 GetFractionalPart(double2 input)
    {
        input.X -= Math.Truncate(input.X);
        input.Y -= Math.Truncate(input.Y);
        return input;
    }

    public static double GetFractionalPart(double input)
    {
        return input - Math.Truncate(input);
    }

    /// <summary>
    /// Veltkamp splitting with the factor 4097 = 2^12 + 1: hi keeps about the upper half of the
    /// 24-bit float mantissa and lo the rest, with hi + lo equal to value. NoOptimization keeps the
    /// JIT from optimizing these steps; if c - (c - value) were simplified to value, lo would
    /// always be zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static (float head, float tail) DekkerSplit(float value)
    {
        float c = 4097f * value;
        float hi = c - (c - value);
        float lo = value - hi;
        return (hi, lo);
    }

    /// <summary>
    /// Spreads a double over four floats whose sum tracks the double more closely than one float
    /// can. high is the nearest float, low the remainder, and each is split again into halves.
    /// </summary>
    public static float4 SplitDoubleTo4Floats(double value)
    {
        float high = (float)value;
        float low = (float)(value - high);

        var (xh, xl) = DekkerSplit(high);
        var (yh, yl) = DekkerSplit(low);
        // Adds what the four parts still miss back into the last part. For value = 1 + 2^-30: high
        // = 1, low = 2^-30, the splits give (1, 0) and (2^-30, 0), the residual is 0, and the
        // result is (1, 0, 2^-30, 0).
        yl += (float)((value - xh) - xl - yh - yl);

        return new(xh, xl, yh, yl);
    }

    public static float3 SrgbToLinear(float3 color)
    {
        return new(
            SrgbToLinearChannel(color.R),
            SrgbToLinearChannel(color.G),
            SrgbToLinearChannel(color.B));
    }

    /// <summary>
    /// sRGB decode: linear below 0.04045, else the 2.4 power curve; 0.5 gives ((0.555 / 1.055)^2.4)
    /// ≈ 0.214.
    /// </summary>
    private static float SrgbToLinearChannel(float value)
    {
        return value <= 0.04045f
            ? value / 12.92f
            : float.Pow((value + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>
    /// Packs red into bits 24-31, green into 16-23 and blue into 8-15, and leaves the lowest byte
    /// zero.
    /// </summary>
    public static uint PackColorUint(float3 color)
    {
        var r = PackUtils.Float.ToByte(color.R, Pack.Float.Half);
        var g = PackUtils.Float.ToByte(color.G, Pack.Float.Half);
        var b = PackUtils.Float.ToByte(color.B, Pack.Float.Half);

        return (uint)r << 24 | (uint)g << 16 | (uint)b << 8;
    }

    /// <summary>
    /// Puts a in the low 16 bits and b in the high 16 bits, then reinterprets those 32 bits as a
    /// float. GetBytes and ToSingle use the same machine byte order, so the bit pattern is kept.
    /// The float's numeric value carries no meaning; only its bits do.
    /// </summary>
    public static float PackShortsIntoFloat(ushort a, ushort b)
    {
        uint intRepr = (uint)a & 0xFFFFu | (uint)b << 16;
        return BitConverter.ToSingle(BitConverter.GetBytes(intRepr), 0);
    }

    /// <summary>
    /// Converts to Half first, so precision is lost and values beyond Half's range become infinity.
    /// Writes two bytes at index and index + 1 in BitConverter's byte order; the array must have
    /// room for both or an IndexOutOfRangeException is thrown.
    /// </summary>
    public static void WriteHalfInByteArray(double input, int index, byte[] array)
    {
        var half = BitConverter.GetBytes((Half)input);
        array[index] = half[0];
        array[index + 1] = half[1];
    }

    /// <summary>
    /// Writes the float's four bytes at index through index + 3 in BitConverter's byte order; the
    /// array must hold index + 3.
    /// </summary>
    public static void WriteFloatInByteArray(float input, int index, byte[] array)
    {
        byte[] floatBytes = BitConverter.GetBytes(input);
        array[index] = floatBytes[0];
        array[index + 1] = floatBytes[1];
        array[index + 2] = floatBytes[2];
        array[index + 3] = floatBytes[3];
    }

    /// <summary>
    /// Ceiling division on each axis, so the groups always cover the whole extent: 1000 x 1080 with
    /// group size 16 gives 63 x 68.
    /// </summary>
    public static int2 GetComputeThreadGroups(int2 dimensions, int threadGroupSize)
        => new(GetComputeThreadGroups1D(dimensions.X, threadGroupSize), GetComputeThreadGroups1D(dimensions.Y, threadGroupSize));

    public static int GetComputeThreadGroups1D(int dimension, int threadGroupSize)
        => (int)MathF.Ceiling((float)dimension / (float)threadGroupSize);

    /// <summary>
    /// Treats dimension as a flat item count, with threadGroupSize squared threads per group, and
    /// lays the groups out as a square grid. With 10000 items and size 8: 64 threads per group,
    /// ceil(156.25) = 157 groups, ceil(sqrt 157) = 13, so 13 x 13 = 169 groups are dispatched, 12
    /// more than needed.
    /// </summary>
    public static int2 GetComputeThreadGroupsSquare(int dimension, int threadGroupSize)
    {
        var threadGroups = (int)MathF.Ceiling((float)dimension / (float)(threadGroupSize * threadGroupSize));
        var threadGroupsSquare = (int)MathF.Ceiling(MathF.Sqrt(threadGroups));
        return new(threadGroupsSquare, threadGroupsSquare);
    }

    /// <summary>
    /// Counts of each descriptor type in one layout, plus the number of sets. The explicit
    /// constructor sets Sets to 1, but default(BindingCounts) skips it and leaves Sets at 0.
    /// </summary>
    public struct BindingCounts
    {
        public BindingCounts()
        {
            StorageImages = 0;
            ImageSamplers = 0;
            UniformBuffers = 0;
            UniformDynamicBuffers = 0;
            StorageBuffers = 0;
            Sets = 1;
        }

        public int StorageImages;
        public int ImageSamplers;
        public int UniformBuffers;
        public int UniformDynamicBuffers;
        public int StorageBuffers;
        public int Sets;

        /// <summary>
        /// One layout binding per resource, which is the span length WriteBindings and
        /// BuildDescriptorSetLayout need.
        /// </summary>
        public int LayoutCount => StorageImages + ImageSamplers + UniformBuffers + UniformDynamicBuffers + StorageBuffers;
        /// <summary>
        /// Uniform buffers are multiplied by Sets because WriteBindings gives each uniform-buffer
        /// binding an array of Sets descriptors.
        /// </summary>
        public int DescriptorCount => StorageImages + ImageSamplers + UniformBuffers * Sets + UniformDynamicBuffers + StorageBuffers;

        /// <summary>
        /// total starts from new(), so its Sets starts at 1 before the inputs are added: two inputs
        /// with Sets = 1 give Sets = 3, and an empty span gives Sets = 1.
        /// </summary>
        public static BindingCounts Combine(Span<BindingCounts> counts)
        {
            var total = new BindingCounts();

            foreach (var resource in counts)
            {
                total.StorageImages += resource.StorageImages;
                total.ImageSamplers += resource.ImageSamplers;
                total.UniformBuffers += resource.UniformBuffers;
                total.UniformDynamicBuffers += resource.UniformDynamicBuffers;
                total.StorageBuffers += resource.StorageBuffers;
                total.Sets += resource.Sets;
            }

            return total;
        }
    }

    /// <summary>
    /// Numbers bindings consecutively from 0 in the shared type order; the span must hold at least
    /// counts.LayoutCount entries or indexing throws. With 2 storage images, 1 sampler and 1
    /// uniform buffer, bindings 0-1 are storage images, 2 the sampler and 3 the uniform buffer.
    /// </summary>
    public static void WriteBindings(Span<VkDescriptorSetLayoutBinding> bindings, VkShaderStageFlags stageFlags, BindingCounts counts)
    {
        var index = 0;

        for (var i = 0; i < counts.StorageImages; i++)
        {
            bindings[index + i] = new VkDescriptorSetLayoutBinding
            {
                Binding = index + i,
                DescriptorType = VkDescriptorType.StorageImage,
                DescriptorCount = 1,
                StageFlags = stageFlags,
            };
        }
        index += counts.StorageImages;

        for (var i = 0; i < counts.ImageSamplers; i++)
        {
            bindings[index + i] = new VkDescriptorSetLayoutBinding
            {
                Binding = index + i,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = stageFlags,
            };
        }
        index += counts.ImageSamplers;

        for (var i = 0; i < counts.UniformBuffers; i++)
        {
            // Only uniform-buffer bindings are arrays, sized by Sets; every other type gets one
            // descriptor per binding.
            bindings[index + i] = new VkDescriptorSetLayoutBinding
            {
                Binding = index + i,
                DescriptorType = VkDescriptorType.UniformBuffer,
                DescriptorCount = counts.Sets,
                StageFlags = stageFlags,
            };
        }
        index += counts.UniformBuffers;

        for (var i = 0; i < counts.UniformDynamicBuffers; i++)
        {
            bindings[index + i] = new VkDescriptorSetLayoutBinding
            {
                Binding = index + i,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                DescriptorCount = 1,
                StageFlags = stageFlags,
            };
        }
        index += counts.UniformDynamicBuffers;

        for (var i = 0; i < counts.StorageBuffers; i++)
        {
            bindings[index + i] = new VkDescriptorSetLayoutBinding
            {
                Binding = index + i,
                DescriptorType = VkDescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = stageFlags,
            };
        }
        index += counts.StorageBuffers;
    }

    public static VkDescriptorSetLayoutBinding CreateDescriptorSetLayoutBinding(int binding, VkDescriptorType type,
        VkShaderStageFlags stageFlags, int count = 1) => new()
    {
        Binding = binding,
        DescriptorType = type,
        DescriptorCount = count,
        StageFlags = stageFlags,
    };

    /// <summary>
    /// Sums all layouts' counts and adds one pool size per type whose total is above zero. Five
    /// types at most, so five stack slots suffice, and only the filled prefix is passed on.
    /// </summary>
    public static DescriptorPoolEx CreateDescriptorPool(
        Renderer renderer,
        Span<BindingCounts> counts)
    {
        var combinedCounts = BindingCounts.Combine(counts);
        Span<VkDescriptorPoolSize> poolSizes = stackalloc VkDescriptorPoolSize[5];
        var index = 0;

        if (combinedCounts.StorageImages > 0)
            poolSizes[index++] = new()
            {
                Type = VkDescriptorType.StorageImage,
                DescriptorCount = combinedCounts.StorageImages,
            };

        if (combinedCounts.ImageSamplers > 0)
            poolSizes[index++] = new()
            {
                Type = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = combinedCounts.ImageSamplers,
            };

        // Matches the Sets-sized uniform arrays from WriteBindings. Inputs {UniformBuffers 2, Sets
        // 1} and {StorageImages 1, Sets 1} combine to Sets 3, so this entry asks for 6
        // descriptors, storage images ask for 1, and MaxSets is 3.
        if (combinedCounts.UniformBuffers > 0)
            poolSizes[index++] = new()
            {
                Type = VkDescriptorType.UniformBuffer,
                DescriptorCount = combinedCounts.Sets * combinedCounts.UniformBuffers,
            };

        if (combinedCounts.UniformDynamicBuffers > 0)
            poolSizes[index++] = new()
            {
                Type = VkDescriptorType.UniformBufferDynamic,
                DescriptorCount = combinedCounts.UniformDynamicBuffers,
            };

        if (combinedCounts.StorageBuffers > 0)
            poolSizes[index++] = new()
            {
                Type = VkDescriptorType.StorageBuffer,
                DescriptorCount = combinedCounts.StorageBuffers,
            };

        return renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = combinedCounts.Sets,
            PoolSizes = poolSizes[..index]
        });
    }

    /// <summary>
    /// Builds one write per info entry, with DescriptorCount 1 and a DstBinding equal to the
    /// entry's position in the concatenated type order. This matches the binding numbers
    /// WriteBindings gives a layout whose counts equal these span lengths. For a uniform-buffer
    /// array binding, only the element at DstArrayElement's default is written.
    /// </summary>
    public unsafe static void WriteDescriptorSets(VkDescriptorSet dstSet,
        Span<VkDescriptorImageInfo> storageImageInfos,
        Span<VkDescriptorImageInfo> imageSamplerInfos,
        Span<VkDescriptorBufferInfo> bufferInfos,
        Span<VkDescriptorBufferInfo> dynamicBufferInfos,
        Span<VkDescriptorBufferInfo> storageBufferInfos,
        Renderer renderer)
    {
        var writeCount = storageImageInfos.Length + imageSamplerInfos.Length + bufferInfos.Length + dynamicBufferInfos.Length + storageBufferInfos.Length;
        Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[writeCount];

        // fixed yields raw pointers into each span for the ImageInfo and BufferInfo fields. For an
        // empty span GetPinnableReference returns a null reference, and the matching loop then
        // never runs, so that pointer is not used.
        fixed (VkDescriptorImageInfo* pStorageImgInfosFixed = &storageImageInfos.GetPinnableReference())
        {
            fixed (VkDescriptorImageInfo* pImgInfosFixed = &imageSamplerInfos.GetPinnableReference())
            {
                fixed (VkDescriptorBufferInfo* pBufferInfosFixed = &bufferInfos.GetPinnableReference())
                {
                    fixed (VkDescriptorBufferInfo* pUfmBufferInfosFixed = &dynamicBufferInfos.GetPinnableReference())
                    {
                        fixed (VkDescriptorBufferInfo* pStorageBufferInfosFixed = &storageBufferInfos.GetPinnableReference())
                        {
                            for(var i = 0; i < storageImageInfos.Length; i++)
                            {
                                writes[i] = new VkWriteDescriptorSet
                                {
                                    DescriptorType = VkDescriptorType.StorageImage,
                                    DescriptorCount = 1,
                                    DstSet = dstSet,
                                    DstBinding = i,
                                    ImageInfo = &pStorageImgInfosFixed[i],
                                };
                            }

                            for(var i = 0; i < imageSamplerInfos.Length; i++)
                            {
                                // Offsets start after all earlier types: with 1 storage image, 2
                                // samplers and 1 uniform buffer, the samplers go to bindings 1 and
                                // 2 and the uniform buffer to 3.
                                writes[i + storageImageInfos.Length] = new VkWriteDescriptorSet
                                {
                                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                                    DescriptorCount = 1,
                                    DstSet = dstSet,
                                    DstBinding = i + storageImageInfos.Length,
                                    ImageInfo = &pImgInfosFixed[i],
                                };
                            }

                            for(var i = 0; i < bufferInfos.Length; i++)
                            {
                                writes[i + storageImageInfos.Length + imageSamplerInfos.Length] = new VkWriteDescriptorSet
                                {
                                    DescriptorType = VkDescriptorType.UniformBuffer,
                                    DescriptorCount = 1,
                                    DstSet = dstSet,
                                    DstBinding = i + storageImageInfos.Length + imageSamplerInfos.Length,
                                    BufferInfo = &pBufferInfosFixed[i],
                                };
                            }

                            for(var i = 0; i < dynamicBufferInfos.Length; i++)
                            {
                                writes[i + storageImageInfos.Length + imageSamplerInfos.Length + bufferInfos.Length] = new VkWriteDescriptorSet
                                {
                                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                                    DescriptorCount = 1,
                                    DstSet = dstSet,
                                    DstBinding = i + storageImageInfos.Length + imageSamplerInfos.Length + bufferInfos.Length,
                                    BufferInfo = &pUfmBufferInfosFixed[i],
                                };
                            }

                            for(var i = 0; i < storageBufferInfos.Length; i++)
                            {
                                writes[i + storageImageInfos.Length + imageSamplerInfos.Length + bufferInfos.Length + dynamicBufferInfos.Length] = new VkWriteDescriptorSet
                                {
                                    DescriptorType = VkDescriptorType.StorageBuffer,
                                    DescriptorCount = 1,
                                    DstSet = dstSet,
                                    DstBinding = i + storageImageInfos.Length + imageSamplerInfos.Length + bufferInfos.Length + dynamicBufferInfos.Length,
                                    BufferInfo = &pStorageBufferInfosFixed[i],
                                };
                            }
                        }
                    }
                }
            }
        }

        // Applies all writes in one call, each through the pointers taken above.
        renderer.Device.UpdateDescriptorSets(writes);
    }

    /// <summary>
    /// Sizes a stack span to LayoutCount, fills it with WriteBindings and creates the layout from
    /// it. The stage flags default to compute, and every binding gets the same stages.
    /// </summary>
    public static DescriptorSetLayoutEx BuildDescriptorSetLayout(
        Renderer renderer,
        string name,
        BindingCounts bindingCounts,
        VkShaderStageFlags shaderStageFlags = VkShaderStageFlags.Compute)
    {
        Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[bindingCounts.LayoutCount];

        WriteBindings(bindings, shaderStageFlags, bindingCounts);

        return renderer.Device.CreateDescriptorSetLayout(new Ellatix.VulkanApi.Abstractions.DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = bindings
        });
    }

    /// <summary>
    /// Always starts at mip 0 and layer 0 and covers mipLevels and arrayLayers from there. Both
    /// queue family indices are -1, which as an unsigned value is VK_QUEUE_FAMILY_IGNORED, so the
    /// barrier moves no ownership between queues.
    /// </summary>
    public static VkImageMemoryBarrier CreateBarrier(VkImage image, VkImageLayout oldLayout, VkImageLayout newLayout, 
        VkAccessFlags srcMask, VkAccessFlags dstMask, int mipLevels = 1, VkImageAspectFlags imageAspectFlags = VkImageAspectFlags.Color, 
        int arrayLayers = 1)
    {
        return new VkImageMemoryBarrier
        {
            Image = image,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SubresourceRange = new VkImageSubresourceRange
            {
                AspectMask = imageAspectFlags,
                BaseMipLevel = 0,
                LevelCount = mipLevels,
                BaseArrayLayer = 0,
                LayerCount = arrayLayers,
            },
            SrcAccessMask = srcMask,
            DstAccessMask = dstMask,
            DstQueueFamilyIndex = -1,
            SrcQueueFamilyIndex = -1
        };
    }

    /// <summary>
    /// Defaults cover the whole buffer from offset 0 and ignore queue ownership; pass real family
    /// indices only for an ownership transfer.
    /// </summary>
    public static VkBufferMemoryBarrier CreateBarrier(
    VkBuffer buffer,
    VkAccessFlags srcAccessFlags,
    VkAccessFlags dstAccessFlags,
    ulong bufferSize = VK.WHOLE_SIZE,
    ulong bufferOffset = 0,
    int srcQueueFamilyIndex = -1,
    int dstQueueFamilyIndex = -1)
    {
        return new VkBufferMemoryBarrier
        {
            Buffer = buffer,
            Size = bufferSize,
            Offset = bufferOffset,
            SrcAccessMask = srcAccessFlags,
            DstAccessMask = dstAccessFlags,
            SrcQueueFamilyIndex = srcQueueFamilyIndex,
            DstQueueFamilyIndex = dstQueueFamilyIndex,
        };
    }

    /// <summary>
    /// Projects the 8 corners of the sphere's bounding cube, divides by W and takes the min and max
    /// in normalized device coordinates. The result is min x, min y, max x, max y in the 0-1 range.
    /// </summary>
    public static float4 FindSphereScreenExtents(float3 position, float radius, float4x4 viewProjection)
    {
        // When position lies closer to the coordinate origin than twice the radius, no projection
        // is done and the full range (0, 0, 1, 1) is returned.
        if (position.Length() >= 2 * radius)
        {
            var min = new float2(float.MaxValue, float.MaxValue);
            var max = new float2(float.MinValue, float.MinValue);
            for (int signX = -1; signX <= 1; signX += 2)
            {
                for (int signY = -1; signY <= 1; signY += 2)
                {
                    for (int signZ = -1; signZ <= 1; signZ += 2)
                    {
                        var n = position + radius * new float3(signX, signY, signZ);
                        var projected = float4.Transform(new float4(n, 1f), viewProjection);
                        var p = new float2(projected.X, projected.Y) / projected.W;
                        min = float2.Min(min, p);
                        max = float2.Max(max, p);
                    }
                }
            }

            // Maps -1..1 to 0..1 and clamps: a corner at (-0.4, 0.6) becomes (0.3, 0.8), and
            // anything beyond the edges is held at 0 or 1. The y axis is not flipped.
            min *= 0.5f;
            max *= 0.5f;
            min = float2.Clamp(min + new float2(.5f, .5f), float2.Zero, float2.One);
            max = float2.Clamp(max + new float2(.5f, .5f), float2.Zero, float2.One);

            return new float4(min.X, min.Y, max.X, max.Y);
        }

        return new float4(0, 0, 1, 1);
    }

    /// <summary>
    /// Wraps the buffer in the info struct that the device call takes by reference.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkDeviceAddress GetBufferDeviceAddress(this Device device, VkBuffer buffer)
    {
        var bdaInfo = new VkBufferDeviceAddressInfo { Buffer = buffer };
        return device.GetBufferDeviceAddress(ref bdaInfo);
    }

    /// <summary>
    /// Reaches the device through the buffer's allocator, so callers need not pass it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkDeviceAddress GetDeviceAddress(this BufferEx buffer)
    {
        var device = buffer.Allocator.GetDevice();
        var bdaInfo = new VkBufferDeviceAddressInfo { Buffer = buffer.VkBuffer };
        return device.GetBufferDeviceAddress(ref bdaInfo);
    }

    /// <summary>
    /// Records one barrier per render target's color image and submits them once on the graphics
    /// queue. It then blocks on a fence before destroying it and freeing the command buffer.
    /// </summary>
    public static void SetNewRenderTargetsToLayout(Renderer renderer,
        Span<RenderTarget> renderTargets,
        VkImageLayout newLayout = VkImageLayout.General,
        VkAccessFlags dstMask = VkAccessFlags.ShaderWrite, 
        int mipLevels = 1)
    {
        var device = renderer.Device;
        var commandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });

        var barriers = new VkImageMemoryBarrier[renderTargets.Length];

        for (var i = 0; i < renderTargets.Length; i++)
        {
            // The old layout is Undefined, so earlier contents may be discarded and no source
            // access needs to be made visible, hence srcMask 0.
            barriers[i] = CreateBarrier(
                renderTargets[i].ColorImage.Image, 
                VkImageLayout.Undefined, 
                newLayout,
                srcMask: 0, 
                dstMask: dstMask,
                mipLevels: mipLevels,
                VkImageAspectFlags.Color,
                arrayLayers: 1);
        }

        commandBuffer.Begin();
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.FragmentShader,
            VkPipelineStageFlags.ComputeShader, 
            imageMemoryBarriers: barriers);
        commandBuffer.End();

        var fence = device.CreateFence(VkFenceCreateFlags.None, null);
        // No wait or signal semaphores; only the fence marks completion, and the wait just after
        // blocks the calling thread until the GPU finishes.
        renderer.Graphics.Submit(default, default, new Span<CommandBuffer>(ref commandBuffer), default, fence);
        device.WaitForFence(fence, -1);

        device.DestroyFence(fence);
        device.FreeCommandBuffers(renderer.GraphicsAndComputeCommandPool, new ReadOnlySpan<CommandBuffer>(in commandBuffer));
    }

    /// <summary>
    /// Uses the same blocking one-shot submit as SetNewRenderTargetsToLayout, but records a single
    /// image barrier through BarrierBatch. The batch has stack room for one barrier and is flushed
    /// into the command buffer before End.
    /// </summary>
    public static void PrimeRenderImageAndWait(Renderer renderer,
        RenderImage renderImage,
        ImageBarrierInfo state)
    {
        var device = renderer.Device;
        var commandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });

        commandBuffer.Begin();
        var batch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[1]);
        batch.Add(renderImage, state);
        batch.SubmitAndFlush(commandBuffer);
        commandBuffer.End();

        var fence = device.CreateFence(VkFenceCreateFlags.None, null);
        renderer.Graphics.Submit(default, default, new Span<CommandBuffer>(ref commandBuffer), default, fence);
        device.WaitForFence(fence, -1);

        device.DestroyFence(fence);
        device.FreeCommandBuffers(renderer.GraphicsAndComputeCommandPool, new ReadOnlySpan<CommandBuffer>(in commandBuffer));
    }

    /// <summary>
    /// Read once from the physical device limits during static initialization; the fields are
    /// mutable, so any later assignment affects every reader.
    /// </summary>
    public static ByteSize MinUniformBufferOffsetAlignment = (ByteSize)Program.GetRenderer().PhysicalDevice.GetProperties().Limits.MinUniformBufferOffsetAlignment;
    public static ByteSize MinStorageBufferOffsetAlignment = (ByteSize)Program.GetRenderer().PhysicalDevice.GetProperties().Limits.MinStorageBufferOffsetAlignment;

    /// <summary>
    /// Pure additive blending: color and alpha are each source plus destination, with all four
    /// channels written.
    /// </summary>
    public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorAlphaAdditive = new(new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.One,
        DstColorBlendFactor = VkBlendFactor.One,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.One,
        DstAlphaBlendFactor = VkBlendFactor.One,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.A | VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B,
    });

    /// <summary>
    /// Static initializers run in textual order, so BlendColorAlphaAdditive is already set here;
    /// moving this field above it would hand Attachments an unset owner.
    /// </summary>
    public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendAlphaAdditive = new(new()
    {
        AttachmentCount = 1,
        Attachments = BlendColorAlphaAdditive,
    });

    /// <summary>
    /// Color becomes source + destination * source alpha, and alpha becomes source alpha *
    /// destination alpha. With destination (0.8, alpha 0.5) and source (0.1, alpha 0.5), color is
    /// 0.1 + 0.8 * 0.5 = 0.5 and alpha is 0.25.
    /// </summary>
    public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorTransmittance = new(new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.One,
        DstColorBlendFactor = VkBlendFactor.SrcAlpha,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.DstAlpha,
        DstAlphaBlendFactor = VkBlendFactor.Zero,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.A | VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B,
    });

    /// <summary>
    /// Relies on BlendColorTransmittance being declared above, for the same initialization-order
    /// reason as BlendAlphaAdditive.
    /// </summary>
    public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendTransmittance = new(new()
    {
        AttachmentCount = 1,
        Attachments = BlendColorTransmittance,
    });

    /// <summary>
    /// Gives the pipeline the mod's shader of that name for its stage. The library's compiled
    /// module is shared, so the pipeline must not destroy it; with usePipelineOptions the shader is
    /// compiled again with the pipeline's compile options (the defaults when it has none).
    /// </summary>
    public static void SetShaderFromMod(RenderCore.Pipelines.SimpleShaderStages inPipeline, Device inDevice, string inShaderName, bool usePipelineOptions = false)
    {
        var shader = ModLibrary.Get<ShaderReference>(inShaderName);
        var module = usePipelineOptions
            ? shader.CompileVariantWithCustomOptions(inPipeline.CompileOptions ?? RenderCore.ShaderModuleUtils.CloneDefaultCompileOptions())
            : shader.Shader;
        inPipeline.ExternalShaders = true;
        // A null module from either branch throws here before SetShader runs, while
        // ExternalShaders has already been set to true.
        inPipeline.SetShader(inDevice, module ?? throw new InvalidOperationException($"Shader {inShaderName} did not compile"), shader.Stage);
    }
}
