/*
 * Describes a ground clutter material and turns it into shader variant macros and a GPU material
 * record. Loading runs the base load, decides whether the entry still only points at another
 * material, loads its maps and switches, and then caches the feature bits in ColorPipelineFlags.
 * On a pure reference, PopulateShaderMacros, CreatePipelineFlags and ToGpuMaterial forward to the
 * material that Get returns, so their results come from that material's own loaded state.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

using Ellatix.Enums;
using Ellatix.ShaderCApi;

namespace DORDEREN;

/// <summary>
/// A mod-defined definition of a ground clutter material.
/// Defines (1 to 1) opacity and/or thickness map only.
/// For PBR, defines diffuse, normal and occlusion maps
/// </summary>
public class GroundClutterMaterialReference : PbrMaterialReference
{
    /// <summary>
    /// Having this map sets UseOpacityTexture, and it stops the entry from counting as a pure
    /// reference during loading.
    /// </summary>
    [XmlElement("Opacity")]
    public TextureReference OpacityMap;
    
    /// <summary>
    /// Having this map sets Transmissive, and like OpacityMap it stops the entry from counting as a
    /// pure reference.
    /// </summary>
    [XmlElement("Thickness")]
    public TextureReference ThicknessMap;

    /// <summary>
    /// Determined from the material's features into one enum
    /// so that there aren't combinatorially many shader variants. Computed by <see cref="OnDataLoad" />
    /// </summary>
    [XmlIgnore]
    public PipelineFlags ColorPipelineFlags = PipelineFlags.None;

    /// <summary>
    /// Each member is one bit, so features combine: DoubleSided with ReceiveShadows is 4 | 8 = 12,
    /// and each set bit becomes one shader macro.
    /// </summary>
    [Flags]
    public enum PipelineFlags
    {
        None = 0,
        SampleTerrain = 1 << 0,
        UseOpacityTexture = 1 << 1,
        DoubleSided = 1 << 2,
        ReceiveShadows = 1 << 3,
        BiasNormalsUp = 1 << 4,
        ApplyExtraSpec = 1 << 5,
        DistanceFadeDither = 1 << 6,
        Transmissive = 1 << 7,
    }

    [XmlElement("AlphaCutoff")]
    public FloatReference AlphaCutoff = new(0.5f);
    
    [XmlElement("UseTerrainMask")]
    public BoolReference UseTerrainMask = new(false);
    
    
    [XmlElement("DoubleSided")]
    public BoolReference DoubleSided = new(false);

    [XmlElement("CastShadows")]
    public BoolReference CastShadows = new(true);
    
    [XmlElement("ReceiveShadows")]
    public BoolReference ReceiveShadows = new(true);
    
    [XmlElement("BiasNormalsUp")]
    public BoolReference BiasNormalsUp = new(false);
    
    [XmlElement("ApplyExtraSpec")]
    public BoolReference ApplyExtraSpec = new(false);
    
    [XmlElement("DistanceFadeDither")]
    public BoolReference DistanceFadeDither = new(false);

    /// <summary>
    /// Returns the resolved material typed as this class, which the forwarding calls below need to
    /// reach its flags and maps.
    /// </summary>
    public override GroundClutterMaterialReference Get() => Get<GroundClutterMaterialReference>();
    
    //
    // Table Utility
    //

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create([
            "material",
            $"{nameof(GroundClutterMaterialReference)}",
            $"{Id}"
        ]);
    }

    #region Material/Pipeline

    /// <summary>
    /// Define shading-constant macros for shading-variant flags
    /// </summary>
    public void PopulateShaderMacros(ref CompileOptions options)
    {
        // A pure reference has no flags of its own, so the cached flags of the referenced material
        // are used.
        if (_isReference)
        {
            Get().PopulateShaderMacros(ref options);
        }
        else
        {
            // Uses the flags cached at load; after a preload-only load these are still None, so no
            // macros are added.
            PopulateShaderMacrosFromFlags(ref options, ColorPipelineFlags);
        }
    }

    /// <summary>
    /// Enable or disable shader macro for shader variant definitions
    /// </summary>
    public static void PopulateShaderMacrosFromFlags(ref CompileOptions options, PipelineFlags flags)
    {
        // Alpha-to-coverage needs both an opacity texture and more than one sample: with 4x
        // sampling an opacity material gets ALPHA_TO_COVERAGE, but with 1x it does not.
        var multipleSampling = flags.IsSet(PipelineFlags.UseOpacityTexture)
                               && GameSettings.GetSampleCount() > VkSampleCountFlags.Count1;

        PopulateShaderMacrosFromFlags(ref options, flags, multipleSampling);
    }
    
    /// <summary>
    /// Enable or disable shader macro for shader variant definitions
    /// </summary>
    public static void PopulateShaderMacrosFromFlags(ref CompileOptions options, PipelineFlags flags, bool hasAlphaToCoverage)
    {
        // Each check adds one UTF-8 macro name, and unset bits add nothing, so None adds no
        // macros.
        if (flags.IsSet(PipelineFlags.SampleTerrain))
            options.AddMacroDefinition("SAMPLE_TERRAIN"u8);
        if (flags.IsSet(PipelineFlags.UseOpacityTexture))
            options.AddMacroDefinition("USE_OPACITY_TEXTURE"u8);
        // Only the bool argument drives this, so a caller of this overload can turn it on whatever
        // the flags hold.
        if (hasAlphaToCoverage)
            options.AddMacroDefinition("ALPHA_TO_COVERAGE"u8);
        if (flags.IsSet(PipelineFlags.DoubleSided))
            options.AddMacroDefinition("DOUBLE_SIDED"u8);
        if (flags.IsSet(PipelineFlags.ReceiveShadows))
            options.AddMacroDefinition("RECEIVE_SHADOWS"u8);
        if (flags.IsSet(PipelineFlags.BiasNormalsUp))
            options.AddMacroDefinition("BIAS_NORMALS_UP"u8);
        if (flags.IsSet(PipelineFlags.ApplyExtraSpec))
            options.AddMacroDefinition("APPLY_EXTRA_SPEC"u8);
        if (flags.IsSet(PipelineFlags.DistanceFadeDither))
            options.AddMacroDefinition("DISTANCE_FADE_DITHER"u8);
        if (flags.IsSet(PipelineFlags.Transmissive))
            options.AddMacroDefinition("TRANSMISSIVE"u8);
    }

    /// <summary>
    /// Analyze imported GroundClutterMaterialReference
    /// to find which features exist which define the shader
    /// variant to be used when rendering geometry with this material
    /// </summary>
    public PipelineFlags CreatePipelineFlags()
    {
        if (_isReference)
        {
            return Get().CreatePipelineFlags();
        }

        var flags = PipelineFlags.None;
        // Terrain sampling needs both the material switch and the global blending setting, read at
        // the time this runs; with the setting off, the bit is dropped.
        if (UseTerrainMask.Value && GameSettings.GetGroundClutterTerrainBlending())
            flags.Set(PipelineFlags.SampleTerrain, true);
        // Texture features come from whether the map exists, not from any switch.
        if (OpacityMap != null)
            flags.Set(PipelineFlags.UseOpacityTexture, true);
        if (DoubleSided.Value)
            flags.Set(PipelineFlags.DoubleSided, true);
        if (ReceiveShadows.Value)
            flags.Set(PipelineFlags.ReceiveShadows, true);
        if (BiasNormalsUp.Value)
            flags.Set(PipelineFlags.BiasNormalsUp, true);
        if (ApplyExtraSpec.Value)
            flags.Set(PipelineFlags.ApplyExtraSpec, true);
        if (DistanceFadeDither.Value)
            flags.Set(PipelineFlags.DistanceFadeDither, true);
        if (ThicknessMap != null)
            flags.Set(PipelineFlags.Transmissive, true);

        // CastShadows and AlphaCutoff set no bit here.
        return flags;
    }
    
    /// <summary>
    /// Convert to GPU buffer type
    /// </summary>
    public GroundClutterRenderer.GroundClutterGpuMaterial ToGpuMaterial()
    {
        // A pure reference returns the texture ids of the referenced material.
        if (_isReference)
            return Get().ToGpuMaterial();
        
        // A missing map gives id 0, and each bindless handle is narrowed to uint.
        return new GroundClutterRenderer.GroundClutterGpuMaterial
        {
            DiffuseId = (uint)(DiffuseReference?.Get().BindlessHandle ?? 0),
            NormalId = (uint)(NormalReference?.Get().BindlessHandle ?? 0),
            PbrId = (uint)(PBRMap?.Get().BindlessHandle ?? 0),
            OpacityId = (uint)(OpacityMap?.Get().BindlessHandle ?? 0),
            ThicknessId = (uint)(ThicknessMap?.Get().BindlessHandle ?? 0),
        };
    }

    #endregion    
    
    #region Loading/Validation 
    
    /// <summary>
    /// Cache pointers to texture references
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        // During preload nothing below runs, so ColorPipelineFlags stays None and the maps stay
        // unloaded.
        if (mod.Preload)
            return;

        // An entry that names a material but adds its own opacity or thickness map is treated as a
        // definition, and ground clutter LOD loading rejects it, because LOD materials must be
        // references.
        _isReference = _isReference && OpacityMap == null && ThicknessMap == null;
        
        // Null-conditional calls skip any map or value that is null.
        OpacityMap?.OnDataLoad(mod);
        ThicknessMap?.OnDataLoad(mod);
        
        AlphaCutoff?.OnDataLoad(mod);
        UseTerrainMask?.OnDataLoad(mod);
        DoubleSided?.OnDataLoad(mod);
        ReceiveShadows?.OnDataLoad(mod);
        CastShadows?.OnDataLoad(mod);
        BiasNormalsUp?.OnDataLoad(mod);
        ApplyExtraSpec?.OnDataLoad(mod);
        DistanceFadeDither?.OnDataLoad(mod);
        
        // requires textures loaded to determine alpha pipeline
        ColorPipelineFlags = CreatePipelineFlags();
    }
    
    /// <summary>
    /// validate material values
    /// </summary>
    public override bool IsValid() => base.IsValid() || OpacityMap != null || ThicknessMap != null;
    
    #endregion
}
