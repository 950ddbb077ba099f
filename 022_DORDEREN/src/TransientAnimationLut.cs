/*
 * Bakes each template's exhaust transient curves into an RGBA16F lookup texture that is 128 texels
 * wide and records its upload. Each template gets two rows: startup, then shutdown. Each column
 * maps a position along the plume to an age by inverting the distance-reached-over-time samples
 * with FindTimeIndex. It stores the expansion, density and emissive-size curves at that age, plus
 * the age itself. CreateAndBakeAnimationLut allocates the texture and its view, then fills it
 * through BakeAnimationLutData, which can also refill an existing texture on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core;
using RenderCore;
using DORDEREN.Rendering;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi;

namespace DORDEREN;

public static class TransientAnimationLut
{
    // Find the index of the time at which the plume has reached targetDistance, and if required, linearly interpolate to find it between indices.
    static double FindTimeIndex(double[] distanceOverTime, double targetDistance)
    {
        int count = distanceOverTime.Length;
        if (count == 0)
            return 0;

        if (targetDistance <= distanceOverTime[0])
            return 0;

        // The clamps at both ends mean a miss always lands strictly between two samples, so
        // smallerIndex is at least 0 and greaterIndex is below count.
        if (targetDistance >= distanceOverTime[count - 1])
            return count - 1;

        // BinarySearch needs distanceOverTime sorted ascending; for example, searching [0, 2, 6]
        // for 4 misses and returns ~2, giving smallerIndex 1, t 0.5 and a result of 1.5.
        int index = Array.BinarySearch(distanceOverTime, targetDistance);
        if (index >= 0)
            return index;

        int greaterIndex = ~index;
        int smallerIndex = greaterIndex - 1;

        double smallerDistance = distanceOverTime[smallerIndex];
        double greaterDistance = distanceOverTime[greaterIndex];

        // Both neighbours differ from the target, so the denominator cannot be zero.
        double t = (targetDistance - smallerDistance) / (greaterDistance - smallerDistance);
        return smallerIndex + t;
    }

    static void WriteTransientLutData(Transient transient, int tableWidth, byte[] data, int bytesPerTexel, int rowIndex)
    {
        var distanceReachedOverTime = transient.AnimationData.DistanceReachedOverLifetime;
        double totalPlumeDistance = transient.AnimationData.TotalPhysicalLength;

        // Each x writes only its own 8-byte texel in row rowIndex, so the parallel iterations
        // never write to the same bytes.
        Parallel.For(0, tableWidth, (x) =>
        {
            // This samples at texel centres: with tableWidth 128, x 0 maps to 0.5/128 of the plume
            // length and x 127 maps to 127.5/128.
            double distanceBehindNozzle = ((x + 0.5f) / tableWidth) * totalPlumeDistance; // Forward direction is -Z from the nozzle so this goes through the plume backwards.
            double distanceFromPlumeEnd = totalPlumeDistance - distanceBehindNozzle;

            // The fractional sample index is divided by tableWidth, not by the sample count, to
            // give the age that is passed to the curves.
            double plumeAge = FindTimeIndex(distanceReachedOverTime, distanceFromPlumeEnd) / tableWidth;

            double expansion = transient.ExpansionCurve.Evaluate(plumeAge);
            double density = transient.DensityCurve.Evaluate(plumeAge);
            double emissiveSize = transient.EmissiveSizeCurve.Evaluate(plumeAge);

            // This is the row-major byte offset; for example, row 3 and x 5 give (3*128+5)*8 =
            // 3112, and the four halves go at +0, +2, +4 and +6.
            int idx = (rowIndex * tableWidth + x) * bytesPerTexel;

            Utils.WriteHalfInByteArray((double)expansion, idx, data);
            Utils.WriteHalfInByteArray((double)density, idx + 2, data);
            Utils.WriteHalfInByteArray((double)emissiveSize, idx + 4, data);
            Utils.WriteHalfInByteArray((double)plumeAge, idx + 6, data);
        });
    }

    public static (SimpleVkTexture texture, VkImageView textureView) CreateAndBakeAnimationLut(Renderer renderer, List<VolumetricExhaustTemplate> templates)
    {
        // Each template uses two rows: row 2i holds startup and row 2i+1 holds shutdown.
        int tableHeight = 2 * templates.Count;
        const int tableWidth = 128;
        var animationLookUpTable = new SimpleVkTexture("Volumetric exhaust - animation look up table", renderer.Allocator,
                    width: tableWidth, height: tableHeight, depth: 1, VkFormat.R16G16B16A16Sfloat, mipLevels: 1, arrayLayers: 1, cubeMap: false);

        // Base mip and base layer are left at 0, so the view spans every mip and layer of the
        // texture.
        var animationLutView = renderer.Device.CreateImageView(new()
        {
            Image = animationLookUpTable.Image,
            ViewType = VkImageViewType.Image2D,
            Format = animationLookUpTable.Format,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                LevelCount = animationLookUpTable.MipMapCount,
                LayerCount = animationLookUpTable.ArrayLayerCount,
            },
            Components = Presets.Components.Default.Value
        });

        BakeAnimationLutData(renderer, templates, animationLookUpTable);

        return (animationLookUpTable, animationLutView);
    }

    public static void BakeAnimationLutData(Renderer renderer, List<VolumetricExhaustTemplate> templates, RenderCore.SimpleVkTexture animationLookUpTable)
    {
        // 4 channels * 16 bits.
        const int bytesPerTexel = 8;

        // Bake data for each template into a LUT.
        int templateCount = templates.Count;
        // This must equal the texture's width, because row offsets use this constant while the
        // buffer size uses the texture's own Width.
        const int tableWidth = 128;
        // The buffer is sized from the texture, so the texture height must be at least twice
        // templateCount for the last shutdown row to fit.
        var data = new byte[animationLookUpTable.Width * animationLookUpTable.Height * bytesPerTexel];
        for (int i = 0; i < templateCount; i++)
        {
            var template = templates.ElementAt(i);
            WriteTransientLutData(template.StartupTransient, tableWidth, data, bytesPerTexel, i * 2);
            WriteTransientLutData(template.ShutdownTransient, tableWidth, data, bytesPerTexel, i * 2 + 1);
        }

        // Upload.
        using var staging = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1);
        var uploadCmd = staging.NextCommandBuffer();

        uploadCmd.Begin();
        animationLookUpTable.UploadData(staging, uploadCmd, data, []);
        uploadCmd.End();
    }
}
