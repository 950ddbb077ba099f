using Ellatix.VulkanApi;
using System.Xml.Serialization;
using static Ellatix.Localization.Localizer;

namespace DORDEREN;

/// <summary>
/// Base class for XML templates defining astronomical objects with hierarchical parent-child relationships and material properties.
/// </summary>
public abstract class AstronomicalTemplate : SerializedId, IKeyed
{
    /// <summary>
    /// Gets or sets the optional mesh collection used to spawn this astronomical body.
    /// </summary>
    [XmlElement("MeshCollection")]
    public PlanetMeshCollection? MeshCollection;

    /// <summary>
    /// Optional collection for random height generation.
    /// </summary>
    [XmlElement("RandomHeightmapCollection")]
    public RandomHeightmapCollection? HeightmapCollection;

    [XmlIgnore]
    public int LookupIndex
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the hierarchical list of child astronomical bodies (moons, asteroids, etc.).
    /// </summary>
    [XmlIgnore]
    public List<AstronomicalTemplate> Bodies = [];

    /// <summary>
    /// Gets or sets the height reference texture archetype for terrain elevation mapping.
    /// </summary>
    [XmlElement("Height")]
    public HeightReference? HeightReference;
    
    /// <summary>
    /// Gets or sets the diffuse reference material archetype defining surface color and texture properties.
    /// </summary>
    [XmlElement("Diffuse")]
    public TextureReference? DiffuseReference;

    /// <summary>
    /// Gets or sets the normal reference material archetype defining surface bump and detail mapping.
    /// </summary>
    [XmlElement("Normal")]
    public TexturePowerReference? NormalReference;

    /// <summary>
    /// Gets or sets the scattering reference material archetype defining surface scattering and micro-scale optical properties.
    /// </summary>
    [XmlElement("Scattering")]
    public HapkeScatteringReference? ScatteringReference;

    /// <summary>
    /// Gets or sets the hapke reference material archetype defining surge and hotspot optical properties in the surface material.
    /// </summary>
    [XmlElement("Surge")]
    public HapkeSurgeReference? SurgeReference;

    /// <summary>
    /// Gets or sets the PBR reference defining the micro-scale detail of the planet
    /// </summary>
    [XmlElement("Detail")]
    public PbrMaterialReference? DetailReference;

    /// <summary>
    /// Gets or sets the PBR reference defining the triplanar material of the planet
    /// </summary>
    [XmlElement("Triplanar")]
    public PbrMaterialReference? TriplanarReference;

    /// <summary>
    /// Gets or sets the biomes reference defining terrain biome properties and color tints.
    /// </summary>
    [XmlElement("Biomes")]
    public BiomesReference? BiomesReference;

    /// <summary>
    /// Gets or sets the terrain reference defining terrain rendering properties and generation libraries.
    /// </summary>
    [XmlElement("Terrain")]
    public TerrainReference? TerrainReference;
    
    /// <summary>
    /// Gets or sets the ground clutter reference defining surface decoration rendering properties.
    /// </summary>
    [XmlElement("GroundClutter")]
    public GroundClutterReference? GroundClutterReference;

    /// <summary>
    /// Gets or sets the atmosphere reference defining atmospheric rendering and scattering properties.
    /// </summary>
    [XmlElement("Atmosphere")]
    public AtmosphereReference? AtmosphereReference;

    /// <summary>
    /// Gets or sets the clouds reference defining planetary cloud rendering properties.
    /// </summary>
    [XmlElement("Clouds")] 
    public CloudsReference? CloudsReference;

    /// <summary>
    /// Gets or sets the ocean reference defining oceanic rendering and wave simulation properties.
    /// </summary>
    [XmlElement("Ocean")]
    public DORDEREN.Rendering.Water.Data.OceanReference? OceanReference;

    /// <summary>
    /// Gets or sets the rings reference defining planetary ring generation and visualization properties.
    /// </summary>
    [XmlElement("Rings")]
    public PlanetaryRingsReference? RingsReference;

    ///<summary>
    /// Gets or sets the SoundBehavior reference defining the sounds associated with an environment.
    /// </summary>
    public SoundBehavior? EnvironmentSound;

    private const double M_SUN = 1.989e+30;

    private bool _isReference = false;

    /// <summary>
    /// Gets or sets the parent body reference string.
    /// </summary>
    [XmlAttribute("Parent")] 
    public string ParentId = string.Empty;

    [XmlAttribute("HomeBody")]
    public bool HomeBody = false;

    public override bool IsReference() => _isReference;

    [XmlIgnore]
    public SystemTemplate? System
    {
        get;
        private set;
    }

    [XmlIgnore]
    public AstronomicalTemplate? Parent
    {
        get;
        private set;
    } = null;

    /// <summary>
    /// Must be called before JoinParent or a reference Populate, since both look bodies up through
    /// System.
    /// </summary>
    public void SetSystem(SystemTemplate template)
    {
        System = template;
    }

    /// <summary>
    /// Child bodies are checked first, recursively. Only the height, diffuse, normal, scattering
    /// and surge references are checked, and an absent one counts as loaded.
    /// </summary>
    public bool IsLoaded()
    {
        foreach (var body in Bodies)
        {
            if (!body.IsLoaded())
                return false;
        }

        if (HeightReference?.IsLoaded() == false)
            return false;

        if (DiffuseReference?.IsLoaded() == false)
            return false;

        if (NormalReference?.IsLoaded() == false)
            return false;

        if (ScatteringReference?.IsLoaded() == false)
            return false;

        if (SurgeReference?.IsLoaded() == false)
            return false;

        return true;
    }

    /// <summary>
    /// Validates the cubemap properties of all diffuse, normal, and height textures associated with their material references.
    /// </summary>
	public void ValidateCubemaps()
	{
		// A missing reference or texture defaults to true, so only a texture that is present and
		// not a cubemap is reported. Failures are logged and loading carries on.
		var diffuseIsCubemap = DiffuseReference?.Texture?.IsCubeMap ?? true;
		var normalIsCubemap = NormalReference?.Texture?.IsCubeMap ?? true;
		var heightIsCubemap = HeightReference?.Texture?.IsCubeMap ?? true;

		if (!diffuseIsCubemap)
		{
			Log.Error($"Diffuse texture {DiffuseReference?.Id} is not a cubemap.");
		}

		if (!normalIsCubemap)
		{
			Log.Error($"Normal texture {NormalReference?.Id} is not a cubemap.");
		}

		if (!heightIsCubemap)
		{
			Log.Error($"Height texture {HeightReference?.Id} is not a cubemap.");
		}
	}

    /// <summary>
    /// Bodies are registered and assigned their hash even during preload; the early return skips
    /// only asset loading.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        if (mod.Preload)
            return;

        MeshCollection?.OnDataLoad(mod);
        HeightmapCollection?.OnDataLoad(mod);

        HeightReference?.AddToImgui();
        HeightReference?.OnDataLoad(mod);

        DiffuseReference?.AddToImgui();
        DiffuseReference?.OnDataLoad(mod);
        // Called whether or not a diffuse reference exists.
        DORDEREN.Rendering.CelestialTextureStreamer.RegisterCelestialDiffuse(DiffuseReference);

        NormalReference?.OnDataLoad(mod);
        DORDEREN.Rendering.CelestialTextureStreamer.RegisterCelestialNormal(NormalReference);

        ScatteringReference?.OnDataLoad(mod);
        SurgeReference?.OnDataLoad(mod);

        DetailReference?.OnDataLoad(mod);
        TriplanarReference?.OnDataLoad(mod);

        BiomesReference?.OnDataLoad(mod);
        TerrainReference?.OnDataLoad(mod);
        GroundClutterReference?.OnDataLoad(mod);
        AtmosphereReference?.OnDataLoad(mod);
        CloudsReference?.OnDataLoad(mod);
        OceanReference?.OnDataLoad(mod);
        RingsReference?.OnDataLoad(mod);

        EnvironmentSound?.OnDataLoad(mod);

        // Runs only after every reference above has had its OnDataLoad.
        ValidateCubemaps();

        // Biomes are applied last, after terrain and ground clutter have loaded. Without a biomes
        // reference, neither is processed.
        if (BiomesReference is not null)
        {
            TerrainReference?.ProcessBiomes(BiomesReference);
            GroundClutterReference?.ProcessBiomes(BiomesReference);
        }
    }

    public void UpdateTextureReferences()
    {
        // A random heightmap only fills a missing Height; an explicit Height is never replaced.
        HeightReference ??= HeightmapCollection?.GetRandom(Id);
    }

    /// <summary>
    /// A reference resolves to the body registered under the same hash in its system. It falls back
    /// to itself when there is no system or no match.
    /// </summary>
    public override AstronomicalTemplate Populate()
    {
        if (IsReference())
        {
            return System?.Get(Hash) ?? this;
        }
        else
        {
            return this;
        }
    }

    /// <summary>
    /// Adds this body's Id as a node, then its children beneath it, depth first.
    /// </summary>
    public void AppendTo(TreeString myString)
    {
        var me = TreeString.Node(Id, myString);
        foreach (var body in Bodies)
        {
            body.AppendTo(me);
        }
    }

    /// <summary>
    /// An empty ParentId marks a root body. Each call appends this body to the parent's Bodies, so
    /// it must run only once per body.
    /// </summary>
    public void JoinParent()
    {
        if (string.IsNullOrEmpty(ParentId))
        {
            return;
        }

        var parent = System?.Get(ParentId);
        if (parent is null)
        {
            // The body stays unattached with Parent null, so it is later printed as a root.
            Log.Error($"parent '{ParentId}' not found for '{Id}'");
        }
        else
        {
            Parent = parent;
            parent.Bodies.Add(this);
        }
    }

    public abstract Astronomical CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id);
}
