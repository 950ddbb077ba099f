/*
 * Base for celestial bodies that can be drawn from afar with a sphere mesh and two distant-sphere
 * shaders looked up from the mod library at construction. Drawing takes two steps per viewport:
 * PrepareTechniques raises a flag, and RenderSphere draws only while the flag is up and then
 * lowers it, so each prepare yields at most one draw.
 */
using System;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// A celestial that is drawn as a distant sphere when seen from far away.
/// </summary>
public abstract class StaticCelestial : Celestial, IRenderer
{
    // Indexed by viewport index
    public bool[] RenderSphereThisFrame;
    private readonly DistantSphereRenderer _distantRenderer;

    protected StaticCelestial(
        CelestialSystem system, CelestialTemplate template, IParentBody parent, string id = "")
        : base(system, template, parent, id)
    {
        // One flag per viewport, sized from Program.ViewportCount and indexed by Viewport.Index.
        RenderSphereThisFrame = new bool[Program.ViewportCount];
        ShaderReference[] shaders =
        [
            ModLibrary.Get<ShaderReference>("DistantSphereVert"),
            ModLibrary.Get<ShaderReference>("DistantSphereFrag")
        ];
        var rendererContext = Program.GetRendererContext();
        var sphereMesh = ModLibrary.Get<MeshReference>("Sphere");
        _distantRenderer = new DistantSphereRenderer(
            this,
            rendererContext,
            sphereMesh!,
            shaders);
    }

    protected override void AppendAttributesTo(TreeString tree)
    {
        base.AppendAttributesTo(tree);
        // 24 letters plus one gives a 25-column label width for the Mass line.
        int width = "LongitudeOfAscendingNode".Length + 1; // for padder
        TreeString.Variable("Mass", new MassReference(Mass), tree, width);
    }

    /// <summary>The sphere draws in every viewport that renders this frame.</summary>
    public override void PrepareTechniques(Viewport inViewport) => RenderSphereThisFrame[inViewport.Index] = true;

    public void RenderSphere(Viewport inViewport, CommandBuffer commandBuffer, int frameIndex)
    {
        if (!RenderSphereThisFrame[inViewport.Index]) return;
        // The draw is wrapped in a GPU profiler region tagged with the body's id.
        using (commandBuffer.TagRegion(Profiler.GpuTag.DistantCelestial, Id.AsSpan()))
        {
            _distantRenderer?.Render(inViewport, commandBuffer, frameIndex);
        }

        RenderSphereThisFrame[inViewport.Index] = false;
    }

    public void RebuildFrameResources() => _distantRenderer?.RebuildFrameResources();

    public void Dispose()
    {
        _distantRenderer?.Dispose();
        TerrainModifiersRenderData?.Dispose();
    }
}
