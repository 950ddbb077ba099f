/*
 * Holds the list of per-biome materials, plus the blend strength and detail-fade distances, loaded
 * from XML. ProcessBiomes resolves each entry's biome id and then sorts the list by it, so list
 * positions follow biome-id order only after that call. GetTextureReference picks the ground or
 * slope material at a list position and returns one of its textures, using fixed empty textures
 * when one is missing and following a reference through ModLibrary. UpdateReferences writes those
 * resolved textures back into each material. IsValid also requires the fade to start farther away
 * than it ends.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class BiomeMaterialsReference : IDataReference
{
    [XmlElement("BlendStrength")]
    public FloatReference BlendStrength = new FloatReference(1.0f);

    [XmlElement("DetailFadeInEnd")]
    public DistanceReference DetailFadeInEnd = new DistanceReference(5e3);

    [XmlElement("DetailFadeInStart")]
    public DistanceReference DetailFadeInStart = new DistanceReference(1e6);

    [XmlElement("BiomeMaterial")]
    public List<BiomeMaterialReference> Materials = new();

    public int NumBiomeMaterials => Materials.Count;

    /// <summary>
    /// id is a list position, not a biome id, and an out-of-range value throws from the List
    /// indexer. Any materialType other than Ground selects the slope material.
    /// </summary>
    public TextureReference GetTextureReference(CelestialRenderData.TextureArrayType textureType, int id, CelestialRenderData.BiomeMaterialType materialType)
    {
        var biomeMaterial = Materials[id];
        var terrainMaterial = materialType is CelestialRenderData.BiomeMaterialType.Ground
            ? biomeMaterial.GroundMaterial
            : biomeMaterial.SlopeMaterial;

        switch (textureType)
        {
            case CelestialRenderData.TextureArrayType.Height:
            {
                // A missing material or height texture falls back to EmptyBlack. Diffuse,
                // AoRoughMetal and Displacement fall back to EmptyWhite, and Normal falls back to
                // EmptyNormal.
                var textureReference = terrainMaterial?.Get()?.HeightReference?.Get() ?? TextureReference.EmptyBlack;
                // If the texture only refers to another entry, the texture registered in
                // ModLibrary under its Id is returned instead.
                return textureReference.IsReference() ? ModLibrary.Get<TextureReference>(textureReference.Id) : textureReference;
            }
            case CelestialRenderData.TextureArrayType.Diffuse:
            {
                var textureReference = terrainMaterial?.Get()?.DiffuseReference?.Get() ?? TextureReference.EmptyWhite;
                return textureReference.IsReference() ? ModLibrary.Get<TextureReference>(textureReference.Id) : textureReference;
            }
            case CelestialRenderData.TextureArrayType.Normal:
            {
                var textureReference = terrainMaterial?.Get()?.NormalReference?.Get() ?? TextureReference.EmptyNormal;
                return textureReference.IsReference() ? ModLibrary.Get<TextureReference>(textureReference.Id) : textureReference;
            }
            case CelestialRenderData.TextureArrayType.AoRoughMetal:
            {
                var textureReference = terrainMaterial?.Get()?.PBRMap?.Get() ?? TextureReference.EmptyWhite;
                return textureReference.IsReference() ? ModLibrary.Get<TextureReference>(textureReference.Id) : textureReference;
            }
            case CelestialRenderData.TextureArrayType.Displacement:
            {
                var textureReference = terrainMaterial?.Get()?.DisplacementMap?.Get() ?? TextureReference.EmptyWhite;
                return textureReference.IsReference() ? ModLibrary.Get<TextureReference>(textureReference.Id) : textureReference;
            }
            // An unhandled texture type also gives EmptyBlack.
            default:
                return TextureReference.EmptyBlack;
        }
    }

    public bool IsValid()
    {
        var valid = true;
        foreach (var material in Materials)
        {
            // The &= checks every material rather than stopping at the first failure. A single
            // invalid entry fails the whole set. An empty list passes as long as the fade rule
            // holds.
            valid &= material.IsValid();
        }
        // The comparison is strict, so equal start and end distances are invalid.
        valid &= DetailFadeInStart.InMeters() > DetailFadeInEnd.InMeters();
        return valid;
    }

    public void OnDataLoad(Mod mod)
    {
        for (var i = 0; i < Materials.Count; i++)
        {
            var material = Materials[i];
            material.OnDataLoad(mod);
        }

        // Both fade distances are loaded after the materials.
        DetailFadeInStart.OnDataLoad(mod);
        DetailFadeInEnd.OnDataLoad(mod);
    }

    public void ProcessBiomes(BiomesReference biomesReference)
    {
        foreach (var material in Materials)
        {
            material.ProcessBiomes(biomesReference);
        }

        // The sort must come after every entry has its id, because BiomeId throws on an unset one.
        // Entries that share an id keep no guaranteed order, since List.Sort is not stable.
        Materials.Sort((a, b) => a.BiomeId.CompareTo(b.BiomeId));
    }

    /// <summary>
    /// After this runs, each material's texture fields hold resolved textures. A texture that was
    /// missing becomes the matching empty default.
    /// </summary>
    public void UpdateReferences()
    {
        for (var i = 0; i < Materials.Count; i++)
        {
            // Null entries and null materials are skipped.
            if (Materials[i]?.GroundMaterial != null)
            {
                Materials[i].GroundMaterial.DiffuseReference = GetTextureReference(CelestialRenderData.TextureArrayType.Diffuse, i, CelestialRenderData.BiomeMaterialType.Ground);
                Materials[i].GroundMaterial.NormalReference = GetTextureReference(CelestialRenderData.TextureArrayType.Normal, i, CelestialRenderData.BiomeMaterialType.Ground) as TexturePowerReference;
                Materials[i].GroundMaterial.PBRMap = GetTextureReference(CelestialRenderData.TextureArrayType.AoRoughMetal, i, CelestialRenderData.BiomeMaterialType.Ground);
                Materials[i].GroundMaterial.DisplacementMap = GetTextureReference(CelestialRenderData.TextureArrayType.Displacement, i, CelestialRenderData.BiomeMaterialType.Ground);
                Materials[i].GroundMaterial.HeightReference = GetTextureReference(CelestialRenderData.TextureArrayType.Height, i, CelestialRenderData.BiomeMaterialType.Ground) as HeightReference;
            }

            if (Materials[i]?.SlopeMaterial != null)
            {
                Materials[i].SlopeMaterial.DiffuseReference = GetTextureReference(CelestialRenderData.TextureArrayType.Diffuse, i, CelestialRenderData.BiomeMaterialType.Slope);
                Materials[i].SlopeMaterial.NormalReference = GetTextureReference(CelestialRenderData.TextureArrayType.Normal, i, CelestialRenderData.BiomeMaterialType.Slope) as TexturePowerReference;
                Materials[i].SlopeMaterial.PBRMap = GetTextureReference(CelestialRenderData.TextureArrayType.AoRoughMetal, i, CelestialRenderData.BiomeMaterialType.Slope);
                Materials[i].SlopeMaterial.DisplacementMap = GetTextureReference(CelestialRenderData.TextureArrayType.Displacement, i, CelestialRenderData.BiomeMaterialType.Slope);
                Materials[i].SlopeMaterial.HeightReference = GetTextureReference(CelestialRenderData.TextureArrayType.Height, i, CelestialRenderData.BiomeMaterialType.Slope) as HeightReference;
            }
        }
    }
}
