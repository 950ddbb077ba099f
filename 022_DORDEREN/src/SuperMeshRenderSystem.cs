/*
 * Exposes a light system's secondary descriptor set and its layout through the descriptor-set and
 * layout wrapper interfaces.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public partial class SuperMeshRenderSystem : IDisposable, IMeshRendererProvider, IMeshRenderContext
{
    private class SecondaryLightDescriptorWrapper(Rendering.Lighting.ILightSystem system)
        : IDescriptorSetWrapper, IDescriptorSetLayoutWrapper
    {
        private readonly Rendering.Lighting.ILightSystem lightSystem = system;

        /// <summary>
        /// Both properties read the light system on each access, so a replaced set or layout is
        /// picked up without rebuilding this wrapper.
        /// </summary>
        public VkDescriptorSetLayout DescriptorSetLayout => lightSystem.SecondaryDescriptorSetLayout;
        public VkDescriptorSet DescriptorSet => lightSystem.SecondaryDescriptorSet;
    };
}
