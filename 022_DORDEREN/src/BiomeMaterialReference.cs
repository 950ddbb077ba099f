/*
 * Holds one biome's ground and slope terrain materials and its slope-blend settings from XML, and
 * turns them into the renderer's per-biome and per-material records. The biome id starts at -1 and
 * is filled only by ProcessBiomes, so BiomeId throws until that call has run. OnDataLoad passes
 * loading on to both materials unless the mod is preloading. ToRenderData and ToBiomeMaterial use
 * default handles and 1.0 scales wherever a material or value is missing.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class BiomeMaterialReference : IDataReference
{
    [XmlElement("GroundMaterial")]
    public TerrainMaterialReference GroundMaterial;

    [XmlElement("SlopeMaterial")]
    public TerrainMaterialReference SlopeMaterial;

    [XmlAttribute("Biome")]
    public string BiomeName = "";

    [XmlIgnore]
    private int _biomeId = -1;

    [XmlElement("SlopeBlendStrength")]
    public FloatReference SlopeBlendStrength = new FloatReference(4.0f);

    [XmlElement("SlopeBlendContrast")]
    public FloatReference SlopeBlendContrast = new FloatReference(1.0f);

    [XmlElement("SlopeBlendBias")]
    public FloatReference SlopeBlendBias = new FloatReference(0.5f);

    public int BiomeId
    {
        get
        {
            if (_biomeId < 0)
            {
                throw new Exception($"Biome ID for biome {BiomeName} has not been set. Is this being called before ProcessBiomes?");
            }

            return _biomeId;
        }
    }

    /// <summary>
    /// Each biome index owns two neighbouring material slots: ground at 2*i and slope at 2*i+1. For
    /// example, index 3 gives ids 6 and 7, which match the slots ToBiomeMaterial fills for that
    /// index.
    /// </summary>
    public PlanetRenderer.BiomeRenderData ToRenderData(int biomeIndex)
    {
        // The bias is remapped with b*0.5+0.5, so -1..1 becomes 0..1. The default of 0.5 becomes
        // 0.75.
        var biomeRenderData = new PlanetRenderer.BiomeRenderData
        {
            groundMaterialId = (uint)biomeIndex * 2,
            slopeMaterialId = (uint)biomeIndex * 2 + 1,
            slopeBlendStrength = (float)SlopeBlendStrength,
            slopeBlendContrast = (float)SlopeBlendContrast,
            slopeBlendBias = (float)SlopeBlendBias * 0.5f + 0.5f
        };

        return biomeRenderData;
    }

    /// <summary>
    /// A null material or texture gives a default handle, and a null scale or tiling gives 1.0, so
    /// a partly defined material still yields a usable record. Any enum value other than Ground or
    /// Slope throws.
    /// </summary>
    public PlanetRenderer.BiomeMaterial ToBiomeMaterial(int biomeIndex, CelestialRenderData.BiomeMaterialType materialType)
    {
        switch (materialType)
        {
            case CelestialRenderData.BiomeMaterialType.Ground:
                return new PlanetRenderer.BiomeMaterial
                {
                    diffuseId = GroundMaterial?.DiffuseReference?.BindlessHandle ?? default,
                    normalId = GroundMaterial?.NormalReference?.BindlessHandle ?? default,
                    aoRoughMetalId = GroundMaterial?.PBRMap?.BindlessHandle ?? default,
                    displacementId = GroundMaterial?.DisplacementMap?.BindlessHandle ?? default,
                    textureTiling = GroundMaterial?.TextureTiling != null ? (float)GroundMaterial.TextureTiling : 1.0f,
                    diffuseScale = GroundMaterial?.DiffuseScale != null ? (float)GroundMaterial.DiffuseScale : 1.0f,
                    normalScale = GroundMaterial?.NormalScale != null ? (float)GroundMaterial.NormalScale : 1.0f,
                    displacementScale = GroundMaterial?.DisplacementScale != null ? (float)GroundMaterial.DisplacementScale : 1.0f
                };
            case CelestialRenderData.BiomeMaterialType.Slope:
                return new PlanetRenderer.BiomeMaterial
                {
                    diffuseId = SlopeMaterial?.DiffuseReference?.BindlessHandle ?? default,
                    normalId = SlopeMaterial?.NormalReference?.BindlessHandle ?? default,
                    aoRoughMetalId = SlopeMaterial?.PBRMap?.BindlessHandle ?? default,
                    displacementId = SlopeMaterial?.DisplacementMap?.BindlessHandle ?? default,
                    textureTiling = SlopeMaterial?.TextureTiling != null ? (float)SlopeMaterial.TextureTiling : 1.0f,
                    diffuseScale = SlopeMaterial?.DiffuseScale != null ? (float)SlopeMaterial.DiffuseScale : 1.0f,
                    normalScale = SlopeMaterial?.NormalScale != null ? (float)SlopeMaterial.NormalScale : 1.0f,
                    displacementScale = SlopeMaterial?.DisplacementScale != null ? (float)SlopeMaterial.DisplacementScale : 1.0f
                };
            default:
                throw new Exception($"Invalid material type {materialType}");
        }
    }

    /// <summary>
    /// Both materials must be present, and each must pass its own IsValid check.
    /// </summary>
    public bool IsValid() => GroundMaterial != null && SlopeMaterial != null && GroundMaterial.IsValid() && SlopeMaterial.IsValid();

    public void OnDataLoad(Mod mod)
    {
        // While the mod is preloading, nothing is passed on to the materials.
        if (mod.Preload) return;
        GroundMaterial?.OnDataLoad(mod);
        SlopeMaterial?.OnDataLoad(mod);
    }

    public void ProcessBiomes(BiomesReference biomesReference)
    {
        // The value from GetBiomeId is stored as given. If it is negative, BiomeId still throws
        // afterwards.
        _biomeId = biomesReference.GetBiomeId(BiomeName);
    }
}
