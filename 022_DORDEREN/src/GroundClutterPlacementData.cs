using System.Collections.Generic;

namespace DORDEREN;

/// <summary>
/// What the clutter generation of one ecotype on one celestial places from: the ecotype's placement
/// settings, and the instances excluded cell by cell (one bit per sub-cell).
/// </summary>
public class GroundClutterPlacementData
{
    public readonly Celestial Celestial;
    public readonly ClutterEcotypeReference EcotypeReference;

    private readonly Dictionary<CubeCellGrid.Cell, GroundClutterRenderer.ExclusionData> _exclusions = [];

    public GroundClutterPlacementData(Celestial celestial, ClutterEcotypeReference ecotypeReference)
    {
        Celestial = celestial;
        EcotypeReference = ecotypeReference;
    }

    /// <summary>
    /// Cells with no excluded instance are fully included.
    /// </summary>
    public GroundClutterRenderer.ExclusionData GetExclusionData(CubeCellGrid.Cell cell) =>
        _exclusions.TryGetValue(cell, out var exclusionData) ? exclusionData : GroundClutterRenderer.ExclusionData.AllIncluded;

    /// <summary>
    /// Sets the sub-cell's bit in its cell's exclusion words; returns false when it was already set.
    /// </summary>
    public bool Exclude(CubeCellGrid.Cell cell, uint subCellId)
    {
        var exclusionData = GetExclusionData(cell);
        uint mask = 1u << (int)(subCellId % 32);
        ref uint word = ref exclusionData[(int)(subCellId / 32)];
        if ((word & mask) != 0) return false;
        word |= mask;
        _exclusions[cell] = exclusionData;
        return true;
    }

    public ClutterCubeCellGrid.EcotypeData BuildEcotypeData()
    {
        var placement = EcotypeReference.Placement;
        var heightReference = Celestial.BodyTemplate.HeightReference;
        return new ClutterCubeCellGrid.EcotypeData
        {
            Placement = placement.ToParameters(),
            TextureHandles = new ClutterCubeCellGrid.TextureHandles
            {
                DistributionId = (uint)(placement.DistributionTextureReference?.Get().BindlessHandle ?? 0),
                ObjectTypeDistributionId = (uint)(placement.ObjectTypeTextureReference?.Get().BindlessHandle ?? 0),
            },
            NumObjects = (uint)EcotypeReference.NumClutterObjects,
            // Collideable ecotypes place on the terrain surface itself; the others snap to the
            // rendered mesh.
            SnapToMesh = EcotypeReference.Collideable ? 0u : 1u,
            PlanetMinTerrainAltitude = heightReference is null ? 0f : (float)(double)heightReference.Minimum,
            PlanetMaxTerrainAltitude = heightReference is null ? 0f : (float)(double)heightReference.Maximum,
        };
    }
}
