/*
 * A terrain material that adds to PbrMaterialReference tiling, deformity and scale factors
 * (default 1.0) and optional displacement and height textures. OnDataLoad runs base loading first.
 * Outside preload, it then loads both extra textures. IsValid accepts the material when the base
 * passes or either extra texture is present.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class TerrainMaterialReference : PbrMaterialReference
{
    [XmlElement("TextureTiling")]
    public FloatReference TextureTiling = new FloatReference(1.0f);

    [XmlElement("HeightTiling")]
    public FloatReference HeightTiling = new FloatReference(1.0f);

    [XmlElement("HeightDeformity")]
    public FloatReference HeightDeformity = new FloatReference(1.0f);

    [XmlElement("DiffuseScale")]
    public FloatReference DiffuseScale = new FloatReference(1.0f);

    [XmlElement("NormalScale")]
    public FloatReference NormalScale = new FloatReference(1.0f);

    [XmlElement("DisplacementScale")]
    public FloatReference DisplacementScale = new FloatReference(1.0f);

    [XmlElement("Displacement")]
    public TextureReference DisplacementMap;

    [XmlElement("Height")]
    public HeightReference HeightReference;

    public override TableString.Row ToRow() => TableString.Row.Create("material", "TerrainMaterialReference", Id);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (mod.Preload) return;
        // _isReference stays true only if neither a displacement nor a height texture is set.
        // Defining either one clears it.
        _isReference = _isReference && DisplacementMap == null && HeightReference == null;
        DisplacementMap?.OnDataLoad(mod);
        HeightReference?.OnDataLoad(mod);
    }

    /// <summary>
    /// Either extra texture on its own makes the material valid, even when the base check fails.
    /// </summary>
    public override bool IsValid() => (base.IsValid() || DisplacementMap != null) || HeightReference != null;

    public override TerrainMaterialReference Get() => Get<TerrainMaterialReference>();
}
