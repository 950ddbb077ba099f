/*
 * Small working replacement for the Vulkan Memory Allocator (the "vma" library that
 * 021_EllatixVulkanApiVma binds), which no package registry serves. It keeps VMA's C interface for
 * the functions the program calls and does the real work on the Vulkan API: every buffer or image
 * gets its own vkAllocateMemory block of a memory type chosen from the usage and property flags,
 * bound at offset zero, mapped on demand and freed with the resource. No pooling, no
 * defragmentation. The Vulkan loader is reached through vkGetInstanceProcAddr (the one passed in
 * VmaVulkanFunctions, or libvulkan.so.1's own), so no Vulkan headers are needed to build it.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t VkResult;
typedef uint32_t VkFlags;
typedef void *VkInstance;
typedef void *VkPhysicalDevice;
typedef void *VkDevice;
typedef uint64_t VkDeviceMemory;
typedef uint64_t VkBuffer;
typedef uint64_t VkImage;
typedef uint64_t VkDeviceSize;
typedef void (*PFN_vkVoidFunction)(void);
typedef PFN_vkVoidFunction (*PFN_vkGetInstanceProcAddr)(VkInstance, const char *);
typedef PFN_vkVoidFunction (*PFN_vkGetDeviceProcAddr)(VkDevice, const char *);

#define VK_SUCCESS 0
#define VK_ERROR_OUT_OF_HOST_MEMORY (-1)
#define VK_ERROR_INITIALIZATION_FAILED (-3)
#define VK_ERROR_FEATURE_NOT_PRESENT (-8)
#define VK_WHOLE_SIZE (~0ULL)
#define VK_MAX_MEMORY_TYPES 32
#define VK_MAX_MEMORY_HEAPS 16
#define VK_STRUCTURE_TYPE_MEMORY_ALLOCATE_INFO 5

#define VK_MEMORY_PROPERTY_DEVICE_LOCAL_BIT 0x1
#define VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT 0x2
#define VK_MEMORY_PROPERTY_HOST_COHERENT_BIT 0x4
#define VK_MEMORY_PROPERTY_HOST_CACHED_BIT 0x8

typedef struct { VkDeviceSize size, alignment; uint32_t memoryTypeBits; } VkMemoryRequirements;
typedef struct { uint32_t propertyFlags, heapIndex; } VkMemoryType;
typedef struct { VkDeviceSize size; VkFlags flags; } VkMemoryHeap;
typedef struct {
    uint32_t memoryTypeCount;
    VkMemoryType memoryTypes[VK_MAX_MEMORY_TYPES];
    uint32_t memoryHeapCount;
    VkMemoryHeap memoryHeaps[VK_MAX_MEMORY_HEAPS];
} VkPhysicalDeviceMemoryProperties;
typedef struct {
    int32_t sType;
    const void *pNext;
    VkDeviceSize allocationSize;
    uint32_t memoryTypeIndex;
} VkMemoryAllocateInfo;

typedef void (*PFN_vkGetPhysicalDeviceMemoryProperties)(VkPhysicalDevice, VkPhysicalDeviceMemoryProperties *);
typedef VkResult (*PFN_vkAllocateMemory)(VkDevice, const VkMemoryAllocateInfo *, const void *, VkDeviceMemory *);
typedef void (*PFN_vkFreeMemory)(VkDevice, VkDeviceMemory, const void *);
typedef VkResult (*PFN_vkMapMemory)(VkDevice, VkDeviceMemory, VkDeviceSize, VkDeviceSize, VkFlags, void **);
typedef void (*PFN_vkUnmapMemory)(VkDevice, VkDeviceMemory);
typedef VkResult (*PFN_vkCreateBuffer)(VkDevice, const void *, const void *, VkBuffer *);
typedef void (*PFN_vkDestroyBuffer)(VkDevice, VkBuffer, const void *);
typedef void (*PFN_vkGetBufferMemoryRequirements)(VkDevice, VkBuffer, VkMemoryRequirements *);
typedef VkResult (*PFN_vkBindBufferMemory)(VkDevice, VkBuffer, VkDeviceMemory, VkDeviceSize);
typedef VkResult (*PFN_vkCreateImage)(VkDevice, const void *, const void *, VkImage *);
typedef void (*PFN_vkDestroyImage)(VkDevice, VkImage, const void *);
typedef void (*PFN_vkGetImageMemoryRequirements)(VkDevice, VkImage, VkMemoryRequirements *);
typedef VkResult (*PFN_vkBindImageMemory)(VkDevice, VkImage, VkDeviceMemory, VkDeviceSize);

/* The leading members of VMA's public structs, laid out as 021_EllatixVulkanApiVma declares them. */
typedef struct {
    PFN_vkGetInstanceProcAddr vkGetInstanceProcAddr;
    PFN_vkGetDeviceProcAddr vkGetDeviceProcAddr;
} VmaVulkanFunctions;

typedef struct {
    VkFlags flags;
    VkPhysicalDevice physicalDevice;
    VkDevice device;
    VkDeviceSize preferredLargeHeapBlockSize;
    const void *pAllocationCallbacks;
    const void *pDeviceMemoryCallbacks;
    const VkDeviceSize *pHeapSizeLimit;
    const VmaVulkanFunctions *pVulkanFunctions;
    VkInstance instance;
    uint32_t vulkanApiVersion;
    const VkFlags *pTypeExternalMemoryHandleTypes;
} VmaAllocatorCreateInfo;

enum {
    VMA_MEMORY_USAGE_GPU_ONLY = 1, VMA_MEMORY_USAGE_CPU_ONLY = 2, VMA_MEMORY_USAGE_CPU_TO_GPU = 3,
    VMA_MEMORY_USAGE_GPU_TO_CPU = 4, VMA_MEMORY_USAGE_CPU_COPY = 5, VMA_MEMORY_USAGE_AUTO = 7,
    VMA_MEMORY_USAGE_AUTO_PREFER_DEVICE = 8, VMA_MEMORY_USAGE_AUTO_PREFER_HOST = 9
};
#define VMA_ALLOCATION_CREATE_MAPPED_BIT 0x4
#define VMA_ALLOCATION_CREATE_HOST_ACCESS_SEQUENTIAL_WRITE_BIT 0x400
#define VMA_ALLOCATION_CREATE_HOST_ACCESS_RANDOM_BIT 0x800

typedef struct {
    VkFlags flags;
    uint32_t usage;
    VkFlags requiredFlags;
    VkFlags preferredFlags;
    uint32_t memoryTypeBits;
    void *pool;
    void *pUserData;
    float priority;
} VmaAllocationCreateInfo;

typedef struct {
    uint32_t memoryType;
    VkDeviceMemory deviceMemory;
    VkDeviceSize offset;
    VkDeviceSize size;
    void *pMappedData;
    void *pUserData;
    const char *pName;
} VmaAllocationInfo;

typedef struct {
    uint32_t blockCount, allocationCount;
    VkDeviceSize blockBytes, allocationBytes;
} VmaStatistics;

typedef struct {
    VmaStatistics statistics;
    VkDeviceSize usage, budget;
} VmaBudget;

typedef struct VmaAllocator_T {
    VkDevice device;
    VkPhysicalDeviceMemoryProperties memory;
    uint32_t heapAllocations[VK_MAX_MEMORY_HEAPS];
    VkDeviceSize heapBytes[VK_MAX_MEMORY_HEAPS];
    PFN_vkAllocateMemory allocateMemory;
    PFN_vkFreeMemory freeMemory;
    PFN_vkMapMemory mapMemory;
    PFN_vkUnmapMemory unmapMemory;
    PFN_vkCreateBuffer createBuffer;
    PFN_vkDestroyBuffer destroyBuffer;
    PFN_vkGetBufferMemoryRequirements getBufferMemoryRequirements;
    PFN_vkBindBufferMemory bindBufferMemory;
    PFN_vkCreateImage createImage;
    PFN_vkDestroyImage destroyImage;
    PFN_vkGetImageMemoryRequirements getImageMemoryRequirements;
    PFN_vkBindImageMemory bindImageMemory;
} *VmaAllocator;

typedef struct VmaAllocation_T {
    VkDeviceMemory memory;
    VkDeviceSize size;
    uint32_t memoryType;
    void *mapped;
    uint32_t mapCount;
    int persistent;
    void *userData;
} *VmaAllocation;

static PFN_vkGetInstanceProcAddr loader_get_instance_proc_addr(void)
{
    static void *library;
    if (!library)
        library = dlopen("libvulkan.so.1", RTLD_NOW | RTLD_LOCAL);
    return library ? (PFN_vkGetInstanceProcAddr)dlsym(library, "vkGetInstanceProcAddr") : NULL;
}

VkResult vmaCreateAllocator(const VmaAllocatorCreateInfo *pCreateInfo, VmaAllocator *pAllocator)
{
    PFN_vkGetInstanceProcAddr gipa = pCreateInfo->pVulkanFunctions && pCreateInfo->pVulkanFunctions->vkGetInstanceProcAddr
        ? pCreateInfo->pVulkanFunctions->vkGetInstanceProcAddr : loader_get_instance_proc_addr();
    if (!gipa)
        return VK_ERROR_INITIALIZATION_FAILED;
    PFN_vkGetDeviceProcAddr gdpa = pCreateInfo->pVulkanFunctions && pCreateInfo->pVulkanFunctions->vkGetDeviceProcAddr
        ? pCreateInfo->pVulkanFunctions->vkGetDeviceProcAddr
        : (PFN_vkGetDeviceProcAddr)gipa(pCreateInfo->instance, "vkGetDeviceProcAddr");
    PFN_vkGetPhysicalDeviceMemoryProperties getMemoryProperties =
        (PFN_vkGetPhysicalDeviceMemoryProperties)gipa(pCreateInfo->instance, "vkGetPhysicalDeviceMemoryProperties");
    if (!gdpa || !getMemoryProperties)
        return VK_ERROR_INITIALIZATION_FAILED;

    VmaAllocator a = calloc(1, sizeof(*a));
    if (!a)
        return VK_ERROR_OUT_OF_HOST_MEMORY;
    a->device = pCreateInfo->device;
    getMemoryProperties(pCreateInfo->physicalDevice, &a->memory);
    VkDevice d = a->device;
    a->allocateMemory = (PFN_vkAllocateMemory)gdpa(d, "vkAllocateMemory");
    a->freeMemory = (PFN_vkFreeMemory)gdpa(d, "vkFreeMemory");
    a->mapMemory = (PFN_vkMapMemory)gdpa(d, "vkMapMemory");
    a->unmapMemory = (PFN_vkUnmapMemory)gdpa(d, "vkUnmapMemory");
    a->createBuffer = (PFN_vkCreateBuffer)gdpa(d, "vkCreateBuffer");
    a->destroyBuffer = (PFN_vkDestroyBuffer)gdpa(d, "vkDestroyBuffer");
    a->getBufferMemoryRequirements = (PFN_vkGetBufferMemoryRequirements)gdpa(d, "vkGetBufferMemoryRequirements");
    a->bindBufferMemory = (PFN_vkBindBufferMemory)gdpa(d, "vkBindBufferMemory");
    a->createImage = (PFN_vkCreateImage)gdpa(d, "vkCreateImage");
    a->destroyImage = (PFN_vkDestroyImage)gdpa(d, "vkDestroyImage");
    a->getImageMemoryRequirements = (PFN_vkGetImageMemoryRequirements)gdpa(d, "vkGetImageMemoryRequirements");
    a->bindImageMemory = (PFN_vkBindImageMemory)gdpa(d, "vkBindImageMemory");
    if (!a->allocateMemory || !a->createBuffer || !a->createImage) {
        free(a);
        return VK_ERROR_INITIALIZATION_FAILED;
    }
    *pAllocator = a;
    return VK_SUCCESS;
}

void vmaDestroyAllocator(VmaAllocator allocator)
{
    free(allocator);
}

/* The required and preferred property flags that the usage and host-access flags stand for. */
static void usage_flags(const VmaAllocationCreateInfo *info, VkFlags *required, VkFlags *preferred, VkFlags *avoided)
{
    int hostAccess = info->flags & (VMA_ALLOCATION_CREATE_HOST_ACCESS_SEQUENTIAL_WRITE_BIT | VMA_ALLOCATION_CREATE_HOST_ACCESS_RANDOM_BIT);
    *required = info->requiredFlags;
    *preferred = info->preferredFlags;
    *avoided = 0;
    switch (info->usage) {
    case VMA_MEMORY_USAGE_GPU_ONLY:
        *preferred |= VK_MEMORY_PROPERTY_DEVICE_LOCAL_BIT;
        break;
    case VMA_MEMORY_USAGE_CPU_ONLY:
        *required |= VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT | VK_MEMORY_PROPERTY_HOST_COHERENT_BIT;
        break;
    case VMA_MEMORY_USAGE_CPU_TO_GPU:
        *required |= VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT;
        *preferred |= VK_MEMORY_PROPERTY_DEVICE_LOCAL_BIT;
        break;
    case VMA_MEMORY_USAGE_GPU_TO_CPU:
        *required |= VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT;
        *preferred |= VK_MEMORY_PROPERTY_HOST_CACHED_BIT;
        break;
    case VMA_MEMORY_USAGE_AUTO:
    case VMA_MEMORY_USAGE_AUTO_PREFER_DEVICE:
    case VMA_MEMORY_USAGE_AUTO_PREFER_HOST:
        if (hostAccess)
            *required |= VK_MEMORY_PROPERTY_HOST_VISIBLE_BIT;
        if (info->flags & VMA_ALLOCATION_CREATE_HOST_ACCESS_RANDOM_BIT)
            *preferred |= VK_MEMORY_PROPERTY_HOST_CACHED_BIT;
        if (info->usage == VMA_MEMORY_USAGE_AUTO_PREFER_HOST)
            *avoided |= VK_MEMORY_PROPERTY_DEVICE_LOCAL_BIT;
        else if (!hostAccess || info->usage == VMA_MEMORY_USAGE_AUTO_PREFER_DEVICE)
            *preferred |= VK_MEMORY_PROPERTY_DEVICE_LOCAL_BIT;
        break;
    }
}

/* The memory type with every required property that matches most preferred and fewest avoided ones. */
static int find_memory_type(VmaAllocator a, uint32_t typeBits, const VmaAllocationCreateInfo *info, uint32_t *index)
{
    VkFlags required, preferred, avoided;
    usage_flags(info, &required, &preferred, &avoided);
    if (info->memoryTypeBits)
        typeBits &= info->memoryTypeBits;
    int best = -1, bestScore = -1;
    for (uint32_t i = 0; i < a->memory.memoryTypeCount; i++) {
        VkFlags props = a->memory.memoryTypes[i].propertyFlags;
        if (!(typeBits & (1u << i)) || (props & required) != required)
            continue;
        int score = __builtin_popcount(props & preferred) * 2 - __builtin_popcount(props & avoided);
        if (score > bestScore) {
            best = (int)i;
            bestScore = score;
        }
    }
    if (best < 0)
        return 0;
    *index = (uint32_t)best;
    return 1;
}

static void fill_info(VmaAllocation allocation, VmaAllocationInfo *info)
{
    if (!info)
        return;
    memset(info, 0, sizeof(*info));
    info->memoryType = allocation->memoryType;
    info->deviceMemory = allocation->memory;
    info->size = allocation->size;
    info->pMappedData = allocation->persistent ? allocation->mapped : NULL;
    info->pUserData = allocation->userData;
}

static VkResult allocate(VmaAllocator a, const VkMemoryRequirements *req, const VmaAllocationCreateInfo *info, VmaAllocation *pAllocation)
{
    VmaAllocation allocation = calloc(1, sizeof(*allocation));
    if (!allocation)
        return VK_ERROR_OUT_OF_HOST_MEMORY;
    if (!find_memory_type(a, req->memoryTypeBits, info, &allocation->memoryType)) {
        free(allocation);
        return VK_ERROR_FEATURE_NOT_PRESENT;
    }
    VkMemoryAllocateInfo allocateInfo = { VK_STRUCTURE_TYPE_MEMORY_ALLOCATE_INFO, NULL, req->size, allocation->memoryType };
    VkResult r = a->allocateMemory(a->device, &allocateInfo, NULL, &allocation->memory);
    if (r != VK_SUCCESS) {
        free(allocation);
        return r;
    }
    allocation->size = req->size;
    allocation->userData = info->pUserData;
    if (info->flags & VMA_ALLOCATION_CREATE_MAPPED_BIT) {
        r = a->mapMemory(a->device, allocation->memory, 0, VK_WHOLE_SIZE, 0, &allocation->mapped);
        if (r != VK_SUCCESS) {
            a->freeMemory(a->device, allocation->memory, NULL);
            free(allocation);
            return r;
        }
        allocation->persistent = 1;
    }
    uint32_t heap = a->memory.memoryTypes[allocation->memoryType].heapIndex;
    a->heapAllocations[heap]++;
    a->heapBytes[heap] += allocation->size;
    *pAllocation = allocation;
    return VK_SUCCESS;
}

static void release(VmaAllocator a, VmaAllocation allocation)
{
    uint32_t heap = a->memory.memoryTypes[allocation->memoryType].heapIndex;
    a->heapAllocations[heap]--;
    a->heapBytes[heap] -= allocation->size;
    if (allocation->mapped)
        a->unmapMemory(a->device, allocation->memory);
    a->freeMemory(a->device, allocation->memory, NULL);
    free(allocation);
}

VkResult vmaCreateBuffer(VmaAllocator a, const void *pBufferCreateInfo, const VmaAllocationCreateInfo *pAllocationCreateInfo,
                         VkBuffer *pBuffer, VmaAllocation *pAllocation, VmaAllocationInfo *pAllocationInfo)
{
    VkBuffer buffer = 0;
    VkResult r = a->createBuffer(a->device, pBufferCreateInfo, NULL, &buffer);
    if (r != VK_SUCCESS)
        return r;
    VkMemoryRequirements req;
    a->getBufferMemoryRequirements(a->device, buffer, &req);
    VmaAllocation allocation;
    r = allocate(a, &req, pAllocationCreateInfo, &allocation);
    if (r == VK_SUCCESS && (r = a->bindBufferMemory(a->device, buffer, allocation->memory, 0)) != VK_SUCCESS)
        release(a, allocation);
    if (r != VK_SUCCESS) {
        a->destroyBuffer(a->device, buffer, NULL);
        return r;
    }
    *pBuffer = buffer;
    *pAllocation = allocation;
    fill_info(allocation, pAllocationInfo);
    return VK_SUCCESS;
}

/* Every allocation is a memory block of its own, bound at offset zero, so any alignment is met. */
VkResult vmaCreateBufferWithAlignment(VmaAllocator a, const void *pBufferCreateInfo, const VmaAllocationCreateInfo *pAllocationCreateInfo,
                                      VkDeviceSize minAlignment, VkBuffer *pBuffer, VmaAllocation *pAllocation, VmaAllocationInfo *pAllocationInfo)
{
    (void)minAlignment;
    return vmaCreateBuffer(a, pBufferCreateInfo, pAllocationCreateInfo, pBuffer, pAllocation, pAllocationInfo);
}

void vmaDestroyBuffer(VmaAllocator a, VkBuffer buffer, VmaAllocation allocation)
{
    if (buffer)
        a->destroyBuffer(a->device, buffer, NULL);
    if (allocation)
        release(a, allocation);
}

VkResult vmaCreateImage(VmaAllocator a, const void *pImageCreateInfo, const VmaAllocationCreateInfo *pAllocationCreateInfo,
                        VkImage *pImage, VmaAllocation *pAllocation, VmaAllocationInfo *pAllocationInfo)
{
    VkImage image = 0;
    VkResult r = a->createImage(a->device, pImageCreateInfo, NULL, &image);
    if (r != VK_SUCCESS)
        return r;
    VkMemoryRequirements req;
    a->getImageMemoryRequirements(a->device, image, &req);
    VmaAllocation allocation;
    r = allocate(a, &req, pAllocationCreateInfo, &allocation);
    if (r == VK_SUCCESS && (r = a->bindImageMemory(a->device, image, allocation->memory, 0)) != VK_SUCCESS)
        release(a, allocation);
    if (r != VK_SUCCESS) {
        a->destroyImage(a->device, image, NULL);
        return r;
    }
    *pImage = image;
    *pAllocation = allocation;
    fill_info(allocation, pAllocationInfo);
    return VK_SUCCESS;
}

void vmaDestroyImage(VmaAllocator a, VkImage image, VmaAllocation allocation)
{
    if (image)
        a->destroyImage(a->device, image, NULL);
    if (allocation)
        release(a, allocation);
}

/* Maps are counted per allocation; the memory stays mapped until the last unmap (or for ever when
 * it was created mapped). */
VkResult vmaMapMemory(VmaAllocator a, VmaAllocation allocation, void **ppData)
{
    if (!allocation->mapped) {
        VkResult r = a->mapMemory(a->device, allocation->memory, 0, VK_WHOLE_SIZE, 0, &allocation->mapped);
        if (r != VK_SUCCESS)
            return r;
    }
    allocation->mapCount++;
    *ppData = allocation->mapped;
    return VK_SUCCESS;
}

void vmaUnmapMemory(VmaAllocator a, VmaAllocation allocation)
{
    if (allocation->mapCount == 0)
        return;
    if (--allocation->mapCount == 0 && !allocation->persistent) {
        a->unmapMemory(a->device, allocation->memory);
        allocation->mapped = NULL;
    }
}

/* One entry per memory heap: what this allocator holds in it, and 80% of the heap as budget. */
void vmaGetHeapBudgets(VmaAllocator a, VmaBudget *pBudgets)
{
    for (uint32_t i = 0; i < a->memory.memoryHeapCount; i++) {
        VmaBudget *b = &pBudgets[i];
        b->statistics.blockCount = b->statistics.allocationCount = a->heapAllocations[i];
        b->statistics.blockBytes = b->statistics.allocationBytes = a->heapBytes[i];
        b->usage = a->heapBytes[i];
        b->budget = a->memory.memoryHeaps[i].size / 10 * 8;
    }
}
