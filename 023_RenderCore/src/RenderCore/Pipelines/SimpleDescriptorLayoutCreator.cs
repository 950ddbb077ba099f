/*
 * Two helpers stage Vulkan descriptor data in native lists and hand it to the device in one call.
 * The layout creator keeps each binding paired with its binding flags at the same index and chains
 * those flags into layout creation. The set creator queues one write per added buffer, texture or
 * sampler, each pointing at an info it owns. WriteToSet then puts the target set into every write
 * and submits them, so those infos must stay alive while their writes are held.
 */
using Ellatix;
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore.Pipelines;

/// <summary>
/// A super simple and easy to call helper class to ease Vulkan descriptor layout creation
/// </summary>
public class SimpleDescriptorLayoutCreator : IDisposable
{
    /// <summary>
    /// Kept index-parallel with FlagsList: every method adds, replaces or clears both together,
    /// since layout creation reads the flags as one array with an entry per binding.
    /// </summary>
    public readonly NativeList<VkDescriptorSetLayoutBinding> Bindings = [];
    public readonly NativeList<uint> FlagsList = [];

    /// <summary>
    /// Appends without checking for an existing entry with the same binding index; SetBinding is
    /// the way to replace one.
    /// </summary>
    public void AddBinding(int bindingIndex, VkDescriptorType type, VkShaderStageFlags stages = VkShaderStageFlags.All, int count = 1, VkDescriptorBindingFlags flags = default)
    {
        Bindings.Add(new VkDescriptorSetLayoutBinding
        {
            Binding = bindingIndex,
            DescriptorType = type,
            DescriptorCount = count,
            StageFlags = stages
        });

        FlagsList.Add((uint)flags);
    }

    public void SetBinding(int bindingIndex, VkDescriptorType type, VkShaderStageFlags stages = VkShaderStageFlags.All, int count = 1, VkDescriptorBindingFlags flags = default)
    {
        var binding = new VkDescriptorSetLayoutBinding
        {
            Binding = bindingIndex,
            DescriptorType = type,
            DescriptorCount = count,
            StageFlags = stages
        };

        // Replaces the first entry with a matching binding index in place, keeping its position
        // and its flags slot. For example, setting binding 2 when bindings 0 and 2 exist
        // overwrites entry 1 instead of appending.
        for (int i = 0; i < (int)Bindings.Count; i++)
        {
            if (Bindings[i].Binding == bindingIndex)
            {
                Bindings[i] = binding;
                FlagsList[i] = (uint)flags;
                return;
            }
        }
        Bindings.Add(binding);
        FlagsList.Add((uint)flags);
    }

    /// <summary>
    /// Blows away all currently held bindings and clears them.
    /// </summary>
    public void Clear()
    {
        Bindings.Clear();
        FlagsList.Clear();
    }

    public unsafe DescriptorSetLayoutEx CreateLayout(Device device, VkDescriptorSetLayoutCreateFlags createFlags = default)
    {
        // This struct lives on the stack and is linked by pointer, so it is valid only for the
        // create call below. Its count matches the binding count because both lists grow together.
        VkDescriptorSetLayoutBindingFlagsCreateInfo flagsInfo = new()
        {
            BindingFlags = (VkDescriptorBindingFlags*)(void*)FlagsList.Ptr,
            BindingCount = (int)FlagsList.Count
        };
        return device.CreateDescriptorSetLayout(new()
        { 
            Bindings = Bindings.AsSpan(),
            Flags = createFlags,
            Next = &flagsInfo // allow all flags to be set
        });
    }

    public void Dispose()
    {
        Bindings.Dispose();
        FlagsList.Dispose();
    }
}

/// <summary>
/// A simple helper class to ease setting up, creating and writing a descriptor set, with lots of copies.
/// <br/> Never re-write itself, so if you regularly need to modify a descriptor set, it isn't performant.
/// </summary>
public class SimpleDescriptorSetCreator : IDisposable
{
    /// <summary>
    /// One write per added resource; DstSet stays empty until WriteToSet fills it in.
    /// </summary>
    public readonly NativeList<VkWriteDescriptorSet> Writes = [];
    /// <summary>
    /// Owned copies of the infos that the writes point at. Clear and RemoveBinding dispose them, so
    /// a write must not be used after its info is gone.
    /// </summary>
    protected readonly List<PtrOwner<VkDescriptorBufferInfo>> Buffers = [];
    protected readonly List<PtrOwner<VkDescriptorImageInfo>> Images = [];
    /// <summary>
    /// Index-parallel with Images. A null entry means the view was fixed when it was added;
    /// otherwise the view is read again from the proxy at write time.
    /// </summary>
    protected readonly List<IImageView?> ImageProxies = [];

    public void Clear()
    {
        Writes.Clear();
        foreach (var b in Buffers)
            b.Dispose();
        foreach (var i in Images)
            i.Dispose();

        Buffers.Clear();
        Images.Clear();
        ImageProxies.Clear();
    }

    /// <summary>
    /// Drops the writes held for a binding, with the infos they point at, so that a binding that is
    /// set again is written only with what it was set to last, not first with what may be destroyed.
    /// </summary>
    public unsafe void RemoveBinding(int bindingIndex)
    {
        var kept = 0;
        // Compacts Writes in place: each kept write shifts down to index kept, and Count is cut at
        // the end. For example, writes for bindings 0, 1, 0 with binding 0 removed leave a single
        // write, for binding 1, at index 0.
        for (int i = 0; i < (int)Writes.Count; i++)
        {
            var write = Writes[i];
            if (write.DstBinding != bindingIndex)
            {
                Writes[kept++] = write;
                continue;
            }
            // Each owned info has its own address, so the first pointer match is the only one.
            for (int b = 0; b < Buffers.Count; b++)
            {
                if ((VkDescriptorBufferInfo*)Buffers[b] != write.BufferInfo) continue;
                Buffers[b].Dispose();
                Buffers.RemoveAt(b);
                break;
            }
            for (int m = 0; m < Images.Count; m++)
            {
                if ((VkDescriptorImageInfo*)Images[m] != write.ImageInfo) continue;
                Images[m].Dispose();
                Images.RemoveAt(m);
                // Removed at the same index so the proxies stay aligned with Images.
                ImageProxies.RemoveAt(m);
                break;
            }
        }
        Writes.Count = (ElementCount)kept;
    }

    public unsafe void AddUniformBuffer(int bindingIndex, VkBuffer buffer, ByteSize range, ByteSize offset = default, VkDescriptorType type = VkDescriptorType.UniformBuffer)
    {
        var info = new PtrOwner<VkDescriptorBufferInfo>(new()
        {
            Buffer = buffer,
            Offset = offset,
            Range = range
        });
        Buffers.Add(info);

        Writes.Add(new VkWriteDescriptorSet
        {
            BufferInfo = info,
            DescriptorCount = 1,
            DescriptorType = type,
            DstSet = new(),
            DstBinding = bindingIndex,
        });
    }

    public void AddUniformBuffer<T>(int bindingIndex, VkBuffer buffer, ByteSize offset = default, VkDescriptorType type = VkDescriptorType.UniformBuffer) where T : unmanaged
    {
        AddUniformBuffer(bindingIndex, buffer, ByteSize.Of<T>(), offset, type);
    }

    public unsafe void AddTexture(int bindingIndex, VkImageView texture, VkSampler sampler, VkDescriptorType type = VkDescriptorType.CombinedImageSampler, VkImageLayout layout = VkImageLayout.ShaderReadOnlyOptimal)
    {
        var imageInfo = new PtrOwner<VkDescriptorImageInfo>(new()
        {
            ImageLayout = layout,
            ImageView = texture,
            Sampler = sampler
        });
        Images.Add(imageInfo);

        Writes.Add(new VkWriteDescriptorSet
        {
            ImageInfo = imageInfo,
            DescriptorCount = 1,
            DescriptorType = type,
            DstSet = new(),
            DstBinding = bindingIndex,
        });
        ImageProxies.Add(null);
    }

    /// <summary>
    /// A sampler-only descriptor carries no image view, so the layout is Undefined and the view is
    /// an empty handle.
    /// </summary>
    public unsafe void AddSampler(int bindingIndex, VkSampler sampler)
    {
        var imageInfo = new PtrOwner<VkDescriptorImageInfo>(new()
        {
            ImageLayout = VkImageLayout.Undefined,
            ImageView = new(),
            Sampler = sampler
        });
        Images.Add(imageInfo);

        Writes.Add(new VkWriteDescriptorSet
        {
            ImageInfo = imageInfo,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.Sampler,
            DstSet = new(),
            DstBinding = bindingIndex,
        });
        ImageProxies.Add(null);
    }

    /// <summary>
    /// Stores the interface as a proxy, so a view that is replaced after this call is still picked
    /// up when WriteToSet runs.
    /// </summary>
    public unsafe void AddTexture(int bindingIndex, IImageView texture, VkSampler sampler, VkDescriptorType type = VkDescriptorType.CombinedImageSampler, VkImageLayout layout = VkImageLayout.ShaderReadOnlyOptimal)
    {
        var imageInfo = new PtrOwner<VkDescriptorImageInfo>(new()
        {
            ImageLayout = layout,
            ImageView = texture.ImageView,
            Sampler = sampler
        });
        Images.Add(imageInfo);

        Writes.Add(new VkWriteDescriptorSet
        {
            ImageInfo = imageInfo,
            DescriptorCount = 1,
            DescriptorType = type,
            DstSet = new(),
            DstBinding = bindingIndex,
        });
        ImageProxies.Add(texture);
    }

    public void WriteToSet(Device device, VkDescriptorSet set)
    {
        // Refreshes each proxied image info from its current view before the writes that point at
        // these infos are submitted.
        for (int i = 0; i < Images.Count; i++)
        {
            var proxy = ImageProxies[i];
            if (proxy is not null)
            {
                Images[i].Value.ImageView = proxy.ImageView;
            }
        }

        // Writes are structs, so each one is copied out, given the target set and stored back.
        for (int i = 0; i < (int)Writes.Count; i++)
        {
            var write = Writes[i];
            write.DstSet = set;
            Writes[i] = write;
        }

        device.UpdateDescriptorSets(Writes.AsSpan());
    }

    /// <summary>
    /// Boilerplate to create a descriptor set with the desired layout and this helper's written data
    /// </summary>
    public VkDescriptorSet CreateDescriptorSet(Device device, DescriptorPoolEx pool, DescriptorSetLayoutEx layout)
    {
        var set = device.AllocateDescriptorSet(pool, layout);
        WriteToSet(device, set);

        return set;
    }

    public void Dispose()
    {
        // Clear frees the owned infos before the native write list itself is released.
        Clear();
        Writes.Dispose();
    }
}
