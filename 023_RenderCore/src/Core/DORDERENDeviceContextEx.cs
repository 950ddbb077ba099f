/*
 * Creates and owns a Vulkan instance, a chosen physical device, a logical device with up to three
 * queue families, and a VMA allocator, and records which optional GPU features are available. All
 * setup runs in the protected constructor in a fixed order: gather instance extensions, pick the
 * device, choose queue families, build a chain of feature structs, fill it with one GetFeatures2
 * query, then pass that same chain to CreateDevice. The ray query, ray tracing pipeline and
 * acceleration structure flags come from that query plus the enabled extension set. Dispose
 * destroys the allocator, device and instance in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using CommunityToolkit.HighPerformance;
using DORDEREN;
using Render;
using RenderCore;
using Ellatix.Logging;
using Ellatix.Memory;
using Ellatix.Pointers;
using Ellatix.Strings;
using Ellatix.GlfwApi;
using static Ellatix.Logging.DefaultCategory;

namespace Core
{
    /// <summary>
    /// Abstract base: subclasses supply RenderContext, while everything Vulkan-related is set up
    /// once in the constructor and is read-only afterwards, except Allocator, which has a public
    /// setter.
    /// </summary>
    public abstract class DORDERENDeviceContextEx : IDisposable, IVulkanContext
    {
        public abstract IRenderContext RenderContext { get; }

        public Instance Instance { get; }
        public PhysicalDevice PhysicalDevice { get; }

        private Queue _mainQueue;

        VkPhysicalDeviceFeatures PhysFeatures;
        VkPhysicalDeviceLimits PhysLimits;

        /// <summary>
        /// Returns a reference to the stored core features queried at construction, so a caller can
        /// read or modify the stored copy in place; changing it does not alter the features the
        /// device was created with.
        /// </summary>
        public ref VkPhysicalDeviceFeatures GetFeatures() => ref PhysFeatures;
        public ref VkPhysicalDeviceLimits GetLimits() => ref PhysLimits;

        /// <summary>
        /// The interface's main queue is the graphics queue; Present is also the same queue object.
        /// </summary>
        Queue IVulkanContext.MainQueue => Graphics;

        public DeviceEx Device { get; }
        public DorderenVmaAllocator Allocator { get; set; }
        public Queue Graphics { get; }
        public Queue Present { get; }
        public Queue Compute { get; }
        public Queue Transfer { get; }
        /// <summary>
        /// True only when the constructor found a transfer-capable family that is neither the
        /// graphics family nor the chosen compute family; otherwise Transfer is the graphics queue.
        /// </summary>
        public bool HasDedicatedTransferQueue { get; }
        public bool MemoryBudgetSupported { get; private set; }
        private bool _rayQueriesSupported = false;
        public bool RayQueriesSupported => _rayQueriesSupported;
        private bool _accelerationStructuresSupported;
        private readonly bool _accelerationStructureExtensionsEnabled;
        public bool AccelerationStructuresSupported => _accelerationStructuresSupported;
        private bool _raytracingPipelinesSupported = false;
        public bool RaytracingPipelinesSupported => _raytracingPipelinesSupported;
        private bool _storageImageMultisampleSupported = false;
        public bool StorageImageMultisampleSupported => _storageImageMultisampleSupported;
        /// <summary>
        /// These four feature structs live behind owned pointers and are linked rayQuery &lt;-
        /// raytracingPipeline &lt;- accelerationStructure &lt;- bufferDeviceAddress through their
        /// Next fields, so the whole group can be attached to the feature chain by pointing at the
        /// buffer device address struct.
        /// </summary>
        private readonly PtrOwner<VkPhysicalDeviceRayQueryFeaturesKHR> _rayQueryFeatures;
        private readonly PtrOwner<VkPhysicalDeviceRayTracingPipelineFeaturesKHR> _raytracingPipelineFeatures;
        private readonly PtrOwner<VkPhysicalDeviceAccelerationStructureFeaturesKHR> _accelerationStructureFeatures;
        private readonly PtrOwner<VkPhysicalDeviceBufferDeviceAddressFeatures> _bufferDeviceAddressFeatures;
        /// <summary>
        /// Stays at its default value unless acceleration structures are supported, because it is
        /// only queried in that case.
        /// </summary>
        private ByteSize _scratchBufferOffsetAlignment;
        public ByteSize ScratchBufferOffsetAlignment => _scratchBufferOffsetAlignment;

        protected unsafe DORDERENDeviceContextEx(VulkanHelpers.Api inApiVersion)
        {
            {
                // Create instance
                var appInfo = new VkApplicationInfo
                {
                    ApiVersion = (int)inApiVersion,
                    ApplicationName = "KittenSpaceAgency"u8.AsPointer()
                };

                // HashSets are used so that extensions named by more than one helper are requested
                // only once.
                var extensions = new HashSet<string>();
                VulkanHelpers.AddPlatformRequiredExtensions(extensions);
                VulkanHelpers.AddSurfaceExtensions(extensions);
                DORDERENDeviceContextEx.AddGlfwRequiredExtensions(extensions);
                WindowsFullScreenExclusive.AddInstanceExtensions(extensions);

                var layers = new HashSet<string>();

                var instanceCreateFlags = VkInstanceCreateFlags.None;
                instanceCreateFlags |= VulkanHelpers.GetPlatformRequiredInstanceCreateFlags();

                Instance = Vulkan.CreateInstance(new Instance.CreateInfo
                {
                    AppInfo = appInfo,
                    Flags = instanceCreateFlags,
                    EnabledExtensions = extensions,
                    EnabledLayers = layers
                });

                var deviceExtensions = new HashSet<string>();
                VulkanHelpers.AddSwapchainExtensions(deviceExtensions);
                // Only devices that support every swapchain extension are candidates.
                var physicalDevices =
                    Instance.PhysicalDevices.Where(d => deviceExtensions.All(e => d.SupportsExtension(e)));
                // Ordering by a bool descending puts discrete GPUs first; LINQ ordering is stable,
                // so ties keep enumeration order. First throws if no device passed the extension
                // filter.
                PhysicalDevice = physicalDevices
                    .OrderByDescending(pd => pd.GetProperties().DeviceType == VkPhysicalDeviceType.DiscreteGpu)
                    .First();

                int graphicsQueueIndex = PhysicalDevice.GetFirstQueueFamilyWithFlag(VkQueueFlags.Graphics);
                int computeQueueIndex = -1;
                var props = new VkQueueFamilyProperties[PhysicalDevice.GetQueueFamilyProperties_Count()];
                PhysicalDevice.GetQueueFamilyProperties_Write(props);
                // Picks the first compute family that lacks graphics; failing that, keeps the
                // first compute family that also has graphics but is not the graphics family.
                // Example: families 0 (graphics|compute|transfer), 1 (compute|transfer), 2
                // (transfer) with graphics at 0 gives compute 1; with two graphics|compute
                // families, 0 and 1, compute falls back to 1.
                for (int i = 0; i < props.Length; i++)
                {
                    if (props[i].QueueFlags.IsSet(VkQueueFlags.Compute))
                    {
                        if (i == graphicsQueueIndex)
                        {
                            // Skip the queue present for graphics
                            continue;
                        }

                        if (!props[i].QueueFlags.IsSet(VkQueueFlags.Graphics))
                        {
                            // Found a dedicated compute queue family that isn't the graphics queue family.
                            computeQueueIndex = i;
                            Log.Debug("Found dedicated compute queue family at index " + i);
                            break;
                        }

                        if (computeQueueIndex == -1)
                        {
                            // Found a compute queue family that also supports graphics. Remember it as a fallback and keep looking for a dedicated compute queue.
                            computeQueueIndex = i;
                        }
                    }
                }

                // Despite its name, this is true for the graphics-capable fallback as well; it
                // only means a compute family other than the graphics family was chosen.
                bool dedicatedComputeQueueFound = computeQueueIndex >= 0;
                if (!dedicatedComputeQueueFound)
                {
                    Log.Warning("No dedicated compute queue family found on physical device, using graphics queue for compute operations.");
                }

                int transferQueueIndex = -1;
                // A transfer family is accepted only if it lacks graphics and differs from both
                // the graphics and compute indices. The first one without compute wins
                // immediately, else the first compute-capable one is kept. In the example above
                // (compute at 1), family 2 becomes the transfer family.
                for (int i = 0; i < props.Length; i++)
                {
                    if (!props[i].QueueFlags.IsSet(VkQueueFlags.Transfer))
                        continue;

                    if (props[i].QueueFlags.IsSet(VkQueueFlags.Graphics))
                        continue;

                    if (i == graphicsQueueIndex || i == computeQueueIndex)
                        continue;

                    if (!props[i].QueueFlags.IsSet(VkQueueFlags.Compute))
                    {
                        // Prefer a transfer queue family that is not the main graphics or dedicated compute queue family.
                        transferQueueIndex = i;
                        Log.Debug("Found dedicated transfer queue family at index " + i);
                        break;
                    }

                    if (transferQueueIndex == -1)
                    {
                        // Keep a compute-capable transfer fallback if no dedicated transfer queue family exists.
                        transferQueueIndex = i;
                    }
                }

                bool dedicatedTransferQueueFound = transferQueueIndex >= 0;
                if (!dedicatedTransferQueueFound)
                {
                    Log.Debug("No dedicated transfer queue family found on physical device, using graphics queue for texture streaming uploads.");
                }

                // Create device
                float qPriority = 0f;

                // Each requested family index is distinct by construction, since compute skips the
                // graphics index and transfer skips both, which Vulkan requires of queue create
                // infos.
                var queueCreateInfos = new List<VkDeviceQueueCreateInfo>
                {
                    new VkDeviceQueueCreateInfo
                    {
                        QueueFamilyIndex = graphicsQueueIndex,
                        QueueCount = 1,
                        QueuePriorities = &qPriority
                    }
                };

                if (dedicatedComputeQueueFound)
                {
                    queueCreateInfos.Add(new VkDeviceQueueCreateInfo
                    {
                        QueueFamilyIndex = computeQueueIndex,
                        QueueCount = 1,
                        QueuePriorities = &qPriority
                    });
                }

                if (dedicatedTransferQueueFound)
                {
                    queueCreateInfos.Add(new VkDeviceQueueCreateInfo
                    {
                        QueueFamilyIndex = transferQueueIndex,
                        QueueCount = 1,
                        QueuePriorities = &qPriority
                    });
                }

                deviceExtensions.UnionWith(VulkanHelpers.GetMandatoryIfSupportedDeviceExtensions()
                    .Where(PhysicalDevice.SupportsExtension));

                // The acceleration structure set is enabled only as a whole: if any one extension
                // is unsupported, none of them is added, and the flag also gates the later ray
                // feature checks.
                var accelerationStructureExtensions = new HashSet<string>();
                GetAccelerationStructureExtensions(accelerationStructureExtensions);
                _accelerationStructureExtensionsEnabled = accelerationStructureExtensions.All(PhysicalDevice.SupportsExtension);
                if (_accelerationStructureExtensionsEnabled)
                {
                    deviceExtensions.UnionWith(accelerationStructureExtensions);
                }

                var raytracingExtensions = new HashSet<string>();
                GetRaytracingExtensions(raytracingExtensions);
                // The ray tracing pipeline extension is added independently of the acceleration
                // structure set, but GetRaytracingSupported still requires that set to be enabled.
                if (raytracingExtensions.All(PhysicalDevice.SupportsExtension))
                {
                    deviceExtensions.UnionWith(raytracingExtensions);
                }

                // The core limits and features are stored in fields for GetLimits and GetFeatures
                // before the local copy below is built.
                PhysLimits = PhysicalDevice.GetProperties().Limits;
                PhysFeatures = PhysicalDevice.GetFeatures();

                // Copies a selected subset of the reported core features into the struct placed at
                // the head of the chain, with anisotropic sampling set to true directly rather
                // than copied.
                var physFeatures = new VkPhysicalDeviceFeatures()
                {
                    ImageCubeArray = PhysFeatures.ImageCubeArray,
                    TessellationShader = PhysFeatures.TessellationShader,
                    MultiDrawIndirect = PhysFeatures.MultiDrawIndirect,
                    FillModeNonSolid = PhysFeatures.FillModeNonSolid,
                    WideLines = PhysFeatures.WideLines,
                    SamplerAnisotropy = true,
                    SampleRateShading = PhysFeatures.SampleRateShading,
                    ShaderClipDistance = PhysFeatures.ShaderClipDistance,
                    GeometryShader = PhysFeatures.GeometryShader,
                    FragmentStoresAndAtomics = PhysFeatures.FragmentStoresAndAtomics,
                    MultiViewport = PhysFeatures.MultiViewport,
                    IndependentBlend = PhysFeatures.IndependentBlend,
                    ShaderStorageImageMultisample = PhysFeatures.ShaderStorageImageMultisample,
                    ShaderStorageImageExtendedFormats = PhysFeatures.ShaderStorageImageExtendedFormats,
                    DepthBiasClamp = PhysFeatures.DepthBiasClamp
                };
                _storageImageMultisampleSupported = PhysFeatures.ShaderStorageImageMultisample;

                _rayQueryFeatures = new PtrOwner<VkPhysicalDeviceRayQueryFeaturesKHR>(
                    new VkPhysicalDeviceRayQueryFeaturesKHR()
                    {
                        Next = null,
                    });
                _raytracingPipelineFeatures = new PtrOwner<VkPhysicalDeviceRayTracingPipelineFeaturesKHR>(
                    new VkPhysicalDeviceRayTracingPipelineFeaturesKHR()
                    {
                        Next = _rayQueryFeatures
                    });
                _accelerationStructureFeatures = new PtrOwner<VkPhysicalDeviceAccelerationStructureFeaturesKHR>(
                    new VkPhysicalDeviceAccelerationStructureFeaturesKHR()
                    {
                        Next = _raytracingPipelineFeatures
                    });
                _bufferDeviceAddressFeatures = new PtrOwner<VkPhysicalDeviceBufferDeviceAddressFeatures>(
                    new VkPhysicalDeviceBufferDeviceAddressFeatures()
                    {
                        Next = _accelerationStructureFeatures
                    });

                Log.Debug($"Multi view supported: {PhysicalDevice.SupportsExtension("VK_KHR_multiview")}");
                // Multiview is added to the extensions and its feature struct requested even
                // though support is only logged here.
                deviceExtensions.Add("VK_KHR_multiview");
                var multiview = new VkPhysicalDeviceMultiviewFeatures()
                {
                    Multiview = true,
                    Next = _bufferDeviceAddressFeatures
                };
                var shaderDrawParameters = new VkPhysicalDeviceShaderDrawParametersFeatures()
                {
                    ShaderDrawParameters = true,
                    Next = &multiview
                };

                // These are declared outside the if so their stack addresses stay valid until
                // CreateDevice reads the chain at the end of the constructor.
                VkPhysicalDeviceVulkan13Features vulkan13 = default;
                VkPhysicalDeviceSynchronization2Features sync2 = default;
                VkPhysicalDeviceDynamicRenderingFeatures dynRendering = default;
                void* firstApiFeature = &shaderDrawParameters;
                // On 1.3 the combined Vulkan 1.3 struct requests dynamic rendering and
                // synchronization2 as core features; below 1.3 the two KHR extensions are enabled
                // and their separate structs are chained instead, dynRendering -> sync2 ->
                // shaderDrawParameters.
                if (inApiVersion >= VulkanHelpers.Api.V1_3)
                {
                    vulkan13 = new VkPhysicalDeviceVulkan13Features
                    {
                        ShaderDemoteToHelperInvocation = true,
                        Maintenance4 = true,
                        DynamicRendering = true,
                        Synchronization2 = true,
                        Next = firstApiFeature
                    };
                    firstApiFeature = &vulkan13;
                }
                else
                {
                    deviceExtensions.Add("VK_KHR_synchronization2");
                    deviceExtensions.Add("VK_KHR_dynamic_rendering");

                    sync2 = new VkPhysicalDeviceSynchronization2Features
                    {
                        Synchronization2 = true,
                        Next = &shaderDrawParameters
                    };
                    dynRendering = new VkPhysicalDeviceDynamicRenderingFeatures
                    {
                        DynamicRendering = true,
                        Next = &sync2
                    };
                    firstApiFeature = &dynRendering;
                }

                // Resulting chain: features2 -> descriptor indexing -> API-version struct(s) ->
                // draw parameters -> multiview -> buffer device address -> acceleration structure
                // -> ray tracing pipeline -> ray query.
                var descrIndexFeats = new VkPhysicalDeviceDescriptorIndexingFeatures
                {
                    DescriptorBindingSampledImageUpdateAfterBind = true,
                    ShaderSampledImageArrayNonUniformIndexing = true,
                    DescriptorBindingPartiallyBound = true,
                    RuntimeDescriptorArray = true,
                    Next = firstApiFeature
                };

                var supported_features = new VkPhysicalDeviceFeatures2
                {
                    Features = physFeatures,
                    Next = &descrIndexFeats
                };

                if (OperatingSystem.IsMacOS())
                {
                    // Spliced in right after the descriptor indexing struct by taking over its old
                    // Next, so the rest of the chain is unchanged.
                    var macFeatures = new VkPhysicalDevicePortabilitySubsetFeaturesKHR
                    {
                        MutableComparisonSamplers = true,
                        TriangleFans = true,
                        Next = descrIndexFeats.Next
                    };
                    descrIndexFeats.Next = &macFeatures;
                }

                // The query writes the reported support into every struct in the chain, replacing
                // the values set above; the same chain then goes to CreateDevice, so each listed
                // feature is enabled exactly as the device reports it.
                PhysicalDevice.GetFeatures2(ref supported_features);

                // These read the ray feature structs, so they must run after GetFeatures2 has
                // filled them.
                _rayQueriesSupported = GetRayQuerySupported();
                _raytracingPipelinesSupported = GetRaytracingSupported();
                _accelerationStructuresSupported = GetAccelerationStructureSupported();

                // Without the acceleration structure extension set, the structs after buffer device
                // address are left out of the chain passed to CreateDevice.
                if (!_accelerationStructureExtensionsEnabled)
                {
                    ((VkPhysicalDeviceBufferDeviceAddressFeatures*)(void*)_bufferDeviceAddressFeatures)->Next = null;
                }

                if (_accelerationStructuresSupported)
                {
                    // The acceleration structure properties are read through a Properties2 chain
                    // to get the minimum scratch offset alignment.
                    var asProps = new VkPhysicalDeviceAccelerationStructurePropertiesKHR();
                    var props2 = new VkPhysicalDeviceProperties2()
                    {
                        Next = &asProps
                    };
                    PhysicalDevice.GetProperties2(ref props2);
                    _scratchBufferOffsetAlignment = ByteSize.Of(asProps.MinAccelerationStructureScratchOffsetAlignment);
                }

                Log.Debug("Ray query acceleration structure support:" + RayQueriesSupported);

                // When the device exposes the portability subset extension, Vulkan requires it to
                // be enabled, so it joins swapchain as mandatory.
                HashSet<string> mandatoryExtensions =
                    !PhysicalDevice.SupportsExtension("VK_KHR_portability_subset")
                        ? ["VK_KHR_swapchain"]
                        : ["VK_KHR_swapchain", "VK_KHR_portability_subset"];
                deviceExtensions.UnionWith(mandatoryExtensions);

                bool memoryBudgetSupported = false;
                // The budget extension is enabled only when supported, and the same flag later
                // switches on VMA's budget support.
                if (PhysicalDevice.SupportsExtension("VK_EXT_memory_budget"))
                {
                    deviceExtensions.Add("VK_EXT_memory_budget");
                    memoryBudgetSupported = true;
                }
                MemoryBudgetSupported = memoryBudgetSupported;

                WindowsFullScreenExclusive.AddDeviceExtensions(PhysicalDevice, deviceExtensions);

                Device = PhysicalDevice.CreateDevice(ref supported_features,
                    queueCreateInfos.AsSpan(),
                    deviceExtensions);

                // Present and any missing dedicated queues reuse the graphics queue, so callers
                // may receive the same queue object under several names.
                Graphics = Device.GetQueue(graphicsQueueIndex, 0);
                Present = Graphics;
                Compute = dedicatedComputeQueueFound ? Device.GetQueue(computeQueueIndex, 0) : Graphics;
                Transfer = dedicatedTransferQueueFound ? Device.GetQueue(transferQueueIndex, 0) : Graphics;
                HasDedicatedTransferQueue = dedicatedTransferQueueFound;
                WindowsFullScreenExclusive.Load(Device);

                // Create allocator

                var flags = VmaAllocatorCreateFlags.BufferDeviceAddressBit;
                if (memoryBudgetSupported)
                    flags |= VmaAllocatorCreateFlags.ExtMemoryBudgetBit;

                var createInfo = new VmaAllocatorCreateInfo
                {
                    Device = Device,
                    PhysicalDevice = PhysicalDevice,
                    Instance = Instance,
                    Flags = flags,
                    VulkanApiVersion = (uint)inApiVersion,
                };

                // Created last because VMA needs the finished device, physical device and instance
                // handles.
                Allocator = CreateVmaAllocator(createInfo);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe DorderenVmaAllocator CreateVmaAllocator(VmaAllocatorCreateInfo pCreateInfo)
        {
            VmaAllocatorHandle vmaAllocatorHandle = default;
            var result = Vma.PInvoke.vmaCreateAllocator(&pCreateInfo, &vmaAllocatorHandle);
            if (result != VkResult.Success)
            {
                throw new Exception("Failed to create VmaAllocator");
            }

            return new DorderenVmaAllocator(Device, vmaAllocatorHandle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DestroyVmaAllocator(DorderenVmaAllocator allocator)
        {
            Vma.PInvoke.vmaDestroyAllocator(allocator.VkHandle);
        }

        public static unsafe void AddGlfwRequiredExtensions(HashSet<string> extensions)
        {
            // GLFW returns an array of UTF-8 C-string pointers; each is turned into a managed
            // string, and capacity is reserved first to avoid rehashing while adding.
            var glfwExtensions = Glfw.GetRequiredInstanceExtensions(out var count);
            extensions.EnsureCapacity(extensions.Count + (int)count);
            for (int i = 0; i < count; i++)
            {
                extensions.Add(Utf8.GetString((Ptr<byte>)glfwExtensions[i]));
            }
        }

        /// <summary>
        /// The constructor uses the same set both to check that all are supported and to enable
        /// them, so adding a name here makes it required for the whole acceleration structure
        /// group.
        /// </summary>
        public static void GetAccelerationStructureExtensions(HashSet<string> extensions)
        {
            extensions.Add("VK_KHR_acceleration_structure");
            extensions.Add("VK_KHR_ray_query");
            extensions.Add("VK_KHR_buffer_device_address");
            extensions.Add("VK_KHR_deferred_host_operations");
            extensions.Add("VK_EXT_descriptor_indexing");
            extensions.Add("VK_KHR_spirv_1_4");
            extensions.Add("VK_KHR_shader_float_controls");
        }

        public static void GetRaytracingExtensions(HashSet<string> extensions)
        {
            extensions.Add("VK_KHR_ray_tracing_pipeline");
        }

        /// <summary>
        /// True only if the acceleration structure extensions were enabled, the device reported the
        /// ray query, acceleration structure and buffer device address features, and the listed
        /// extensions are supported.
        /// </summary>
        private bool GetRayQuerySupported()
        {
            return _accelerationStructureExtensionsEnabled &&
                   _rayQueryFeatures.Value.RayQuery &&
                   _accelerationStructureFeatures.Value.AccelerationStructure &&
                   _bufferDeviceAddressFeatures.Value.BufferDeviceAddress &&
                   PhysicalDevice.SupportsExtension("VK_KHR_ray_query") &&
                   PhysicalDevice.SupportsExtension("VK_KHR_acceleration_structure") &&
                   PhysicalDevice.SupportsExtension("VK_KHR_buffer_device_address") &&
                   PhysicalDevice.SupportsExtension("VK_KHR_deferred_host_operations");
        }

        /// <summary>
        /// Same as the ray query check without the ray query feature and extension, so acceleration
        /// structures can be reported as supported while ray queries are not.
        /// </summary>
        private bool GetAccelerationStructureSupported()
        {
            return _accelerationStructureExtensionsEnabled &&
                   _accelerationStructureFeatures.Value.AccelerationStructure &&
                   _bufferDeviceAddressFeatures.Value.BufferDeviceAddress &&
                   PhysicalDevice.SupportsExtension("VK_KHR_acceleration_structure") &&
                   PhysicalDevice.SupportsExtension("VK_KHR_buffer_device_address");
        }

        /// <summary>
        /// Builds on the ray query check, then also requires the pipeline feature and its
        /// extension.
        /// </summary>
        private bool GetRaytracingSupported()
        {
            return GetRayQuerySupported() &&
                   _raytracingPipelineFeatures.Value.RayTracingPipeline &&
                   PhysicalDevice.SupportsExtension("VK_KHR_ray_tracing_pipeline");
        }

        /// <summary>
        /// Order matters: the allocator uses the device, and the device was created from the
        /// instance, so each is destroyed before what it depends on.
        /// </summary>
        public virtual void Dispose()
        {
            DestroyVmaAllocator(Allocator);
            Device.Dispose();
            Instance.Dispose();
        }

        public unsafe bool GetDeviceLocalMemoryUsage(out ByteSize64 currentUsage, out ByteSize64 currentBudget)
        {
            currentUsage = default;
            currentBudget = default;
            ByteSize64 usage = default;
            ByteSize64 budget = default;
            // Chaining the budget struct into the memory properties query fills per-heap usage and
            // budget alongside the memory types.
            var vkMemoryBudgetProperties = new VkPhysicalDeviceMemoryBudgetPropertiesEXT();
            var memProps = new VkPhysicalDeviceMemoryProperties2
            {
                Next = &vkMemoryBudgetProperties
            };
            Device.PhysicalDevice.GetMemoryProperties2(ref memProps);
            // Takes the first memory type whose flags are exactly DeviceLocal, not merely
            // including it, and reports that type's heap. Example: types [DeviceLocal|HostVisible
            // on heap 0, DeviceLocal on heap 1] skip the first and report heap 1.
            for (var i = 0; i < memProps.MemoryProperties.MemoryTypeCount; ++i)
            {
                var memType = memProps.MemoryProperties.MemoryTypes[i];
                if (memType.PropertyFlags == VkMemoryPropertyFlags.DeviceLocal)
                {
                    var heapIndex = memType.HeapIndex;
                    usage = vkMemoryBudgetProperties.HeapUsage[heapIndex];
                    budget = vkMemoryBudgetProperties.HeapBudget[heapIndex];
                    break;
                }
            }
            // If no type matched, both outputs stay zero; the method returns true in every case.
            currentUsage = usage;
            currentBudget = budget;
            return true;
        }
    }
}
