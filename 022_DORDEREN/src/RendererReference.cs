/*
 * Pairs a mesh with a PBR material read from XML and passes data loading on to both. Its accessors
 * throw when a part is missing.
 */
namespace DORDEREN;

using System.Xml.Serialization;

public class RendererReference : SerializedId, IDataReference, IKeyed
{
    public MeshReference Mesh;
    
    [XmlElement("PbrMaterial")]
    public PbrMaterialReference Material;
    
    [XmlIgnore]
    public int LookupIndex { get; set; }

    public bool IsValid() => Mesh != null && Material != null;

    public override void OnDataLoad(Mod? mod)
    {
        base.OnDataLoad(mod);

        Mesh?.OnDataLoad(mod);
        Material?.OnDataLoad(mod);
    }
    
    public override SerializedId Populate() => this;

    /// <summary>
    /// Row of type label, id, mesh id and diffuse texture id, with "null" for any missing part.
    /// </summary>
    public override TableString.Row ToRow() => TableString.Row.Create([
        "Renderer",
        Id,
        Mesh?.Id ?? "null",
        Material?.Get().DiffuseReference?.Get()?.Id ?? "null"
    ]);

    public void Prepare()
    {
        // Swaps a reference mesh for the library entry with the same Id; a null mesh stays null.
        if (Mesh?.IsReference() ?? false) Mesh = ModLibrary.Get<MeshReference>(Mesh.Id);
    }

    public TextureReference GetColorMap()
    {
        var material = Material?.Get().DiffuseReference?.Get();
        return material ?? throw new InvalidOperationException("Material has null");
    }

    public MeshReference GetMesh() => Mesh ?? throw new InvalidOperationException("Mesh is null");
}    
