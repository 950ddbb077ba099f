/*
 * Keeps the registry of planet mesh collections and builds GPU meshes for the ones the current
 * system uses. Create stores the renderer and begins a one-time command buffer. It then runs
 * GenerateInUse, sets up the universe's render data, records the upload of a 1x1 white texture and
 * ends the buffer. GenerateInUse merges generation flags per collection across all bodies. It then
 * has each found collection generate its cube meshes in parallel while the loading screen keeps
 * drawing. The library also tracks the largest terrain and ocean vertex and index counts, and
 * DisposeAll releases what Create set up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Raytracing;
using RenderCore;
using Enumerable = System.Linq.Enumerable;

namespace DORDEREN;

public static class PlanetMeshLibrary
{
    public static readonly SerializedCollection<PlanetMeshCollection> Lookup = new("planet meshes");
    static SimpleVkTexture _blankTextureWhite = null!;
    /// <summary>
    /// Set by Create and used by DisposeAll, so DisposeAll depends on Create having run.
    /// </summary>
    static Renderer? _renderer;

    [Flags]
    public enum GenerateFlags
    {
        None = 0,
        /// <summary>
        /// Asks a collection to build acceleration data for its last item.
        /// </summary>
        AccelerationStructure = 1,
    }

    /// <summary>
    /// Maxima over every generated terrain or ocean collection; within this class they only grow,
    /// across calls as well.
    /// </summary>
    public static int MaxTerrainVertexCount { get; private set; }
    public static int MaxTerrainIndexCount { get; private set; }
    public static int MaxOceanIndexCount { get; private set; }

    [return: MaybeNull]
    public static PlanetMeshCollection Find(string hash) => Find(KeyHash.Make(hash));
    [return: MaybeNull]
    public static PlanetMeshCollection Find(KeyHash hash) => Lookup.Find(hash);

    public static void GenerateInUse(
        Renderer renderer,
        StagingPool stagingPool,
        CommandBuffer commandBuffer)
    {
        // One entry per collection key, with the flags of all bodies using it ORed together: if
        // two bodies share collection X and only one has ground clutter, X still gets
        // AccelerationStructure.
        var loadTable = new Dictionary<KeyHash, GenerateFlags>();
        // Records which keys came from terrain and which from ocean so the right maxima are
        // updated; one key can be both.
        var terrainKeys = new HashSet<KeyHash>();
        var oceanKeys = new HashSet<KeyHash>();

        // Get all astronomicals
        if (Universe.CurrentSystem is null) return;
        var all = Universe.CurrentSystem.All.AsSpan();

        // Extract planet render data
        foreach (var astronomical in all)
        {
            var template = astronomical.BodyTemplate;
            if (template is null)
            {
                continue;
            }

            bool hasTerrain = template.MeshCollection is not null;
            bool hasOcean = template.OceanReference?.MeshCollection is not null;
            bool hasGroundClutter = template.GroundClutterReference is not null;
            GenerateFlags bodyGenerateFlags = GenerateFlags.None;

            // Ground clutter on a body is what requests acceleration data for its meshes.
            if (hasGroundClutter)
                bodyGenerateFlags |= GenerateFlags.AccelerationStructure;

            if (hasTerrain && template.MeshCollection is not null)
            {
                var key = KeyHash.Make(template.MeshCollection.Id);

                if (!loadTable.TryAdd(key, bodyGenerateFlags))
                    loadTable[key] |= bodyGenerateFlags;

                terrainKeys.Add(key);
            }

            if (hasOcean)
            {
                if (template.OceanReference?.MeshCollection is null) continue;
                var key = KeyHash.Make(template.OceanReference.MeshCollection.Id);

                if (!loadTable.TryAdd(key, bodyGenerateFlags))
                    loadTable[key] |= bodyGenerateFlags;

                oceanKeys.Add(key);
            }
        }

        // Load up all seen mesh collections
        foreach (var (meshKey, flags) in loadTable)
        {
            var collection = Find(meshKey);
            // Keys with no collection in Lookup are skipped without error.
            if (collection is null) continue;
            // Blocks until this collection is generated, so collections are handled one after
            // another while their items run in parallel.
            collection.Generate(renderer, stagingPool, commandBuffer, flags);

            if (terrainKeys.Contains(meshKey))
            {
                MaxTerrainVertexCount = Math.Max(MaxTerrainVertexCount, collection.MaxVertexCount);
                MaxTerrainIndexCount = Math.Max(MaxTerrainIndexCount, collection.MaxIndexCount);
            }

            if (oceanKeys.Contains(meshKey))
            {
                MaxOceanIndexCount = Math.Max(MaxOceanIndexCount, collection.MaxIndexCount);
            }
        }
    }

    public static void DisposeAll()
    {
        // Needs Create to have run first; only collections whose items all report loaded have
        // their meshes released.
        _blankTextureWhite.Dispose();
        
        foreach (var item in Lookup.GetList())
        {
            if (item.IsLoaded) item.DisposeMeshes(_renderer!);
        }
    }

    public static VkImageView BlankWhite => _blankTextureWhite.ImageView;

    public static void Create(Renderer renderer, StagingPool stagingPool)
    {
        _renderer = renderer;
        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        GenerateInUse(renderer, stagingPool, commandBuffer);
        Universe.SetupRenderData();

        _blankTextureWhite = new SimpleVkTexture(
            name: "Blank color texture",
            renderer.Allocator,
            width: 1,
            height: 1,
            depth: 1,
            format: VkFormat.B8G8R8A8Unorm,
            mipLevels: 1,
            arrayLayers: 1,
            cubeMap: false,
            VkImageUsageFlags.Sampled | VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.TransferDst);

        // One opaque white texel in BGRA byte order.
        Span<byte> array = [255, 255, 255, 255];
        _blankTextureWhite.UploadData(stagingPool, commandBuffer, array, [1]);

        // Ends recording only; the buffer is not submitted here.
        commandBuffer.End();
    }
}

[XmlRoot("PlanetMeshCollection")]
public class PlanetMeshCollection : SerializedId
{
    public const string DEFAULT_ID = "Default";
    public static PlanetMeshCollection? Default;

    SerializedCollection<CubeMesh> _lookupMeshes = new("mesh collections");

    /// <summary>
    /// The items in this collection
    /// </summary>
    [XmlElement("CubeMesh")]
    public List<CubeMesh> Items = [];

    private int _maxVertexCount = 0;
    private int _maxIndexCount = 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlanetMeshCollection"/> class.
    /// </summary>
    public PlanetMeshCollection()
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PlanetMeshCollection"/> class, using the specified ID.
    /// </summary>
    /// <param name="id">The ID of the collection.</param>
    public PlanetMeshCollection(string id) => Id = id;

    public CubeMesh? Get(string hash) => Get(KeyHash.Make(hash));
    public CubeMesh? Get(KeyHash hash) => _lookupMeshes.Find(hash);

    /// <summary>
    /// Whether the collection is set up.
    /// </summary>
    public bool IsLoaded => Items.All(x => x.IsLoaded);

    /// <summary>
    /// A collection with no items stands for the one registered in the library under the same hash,
    /// and Populate resolves it.
    /// </summary>
    public override bool IsReference() => Items.Count == 0;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (var item in Items)
        {
            item.OnDataLoad(mod);
            item.SetParent(this);
        }
    }

    public override PlanetMeshCollection Populate()
    {
        // Falls back to itself when the library has no collection with this hash.
        if (IsReference()) return PlanetMeshLibrary.Find(Hash) ?? this;
        return this;
    }

    public int Length => Items.Count;
    public CubeMesh Get(int index) => Items[index];

    public int MaxVertexCount => _maxVertexCount;
    public int MaxIndexCount => _maxIndexCount;

    internal void Generate(
        Renderer renderer, StagingPool stagingPool, CommandBuffer commandBuffer, 
        PlanetMeshLibrary.GenerateFlags flags)
	{
		// Generate meshes in parallel, starting from the last one;
		// only the last one may get an acceleration structure
		var asyncResult = Parallel.ForAsync(0, Items.Count, (i, token) =>
		{
			// Reverses the index: with 4 items, i = 0 builds item 3 and i = 3 builds item 0.
			var index = Items.Count - 1 - i;
			bool makeAccelerationStructure =
				(flags & PlanetMeshLibrary.GenerateFlags.AccelerationStructure) != 0
				&& index == Items.Count - 1;

			Items[index].Generate(renderer, makeAccelerationStructure);

			return ValueTask.CompletedTask;
		});

		// Wait until done while showing the loading screen
		while (!asyncResult.IsCompleted)
		{
			// Polls on the calling thread so the loading screen keeps getting frames while the
			// workers generate.
			Loading.Current?.OnFrame();
			Thread.Sleep(1);
		}

		// Rethrows any exception from a worker once generation has completed.
		asyncResult.GetAwaiter().GetResult();

		// Compute max vertex and index counts
		_maxVertexCount = 0;
		_maxIndexCount = 0;
		// Both maxima were reset just above, so they reflect only the current meshes; items
		// without a mesh are skipped.
		foreach (var item in Items)
		{
			if (item.Mesh is null) continue;
			_maxVertexCount = Math.Max(_maxVertexCount, item.Mesh.VertexCount);
			_maxIndexCount = Math.Max(_maxIndexCount, item.Mesh.IndexCount);
		}
	}

    public int GetLodLevel(double distanceFromSurface)
    {
        // Searches from the last item down and returns the first whose render distance exceeds the
        // given distance; with distances 10000, 2000 and 500 m, 300 m gives 2, 1000 m gives 1, and
        // 50000 m falls through to 0.
        for (int i = Length - 1; i >= 0; i--)
        {
            var mesh = Get(i);
            if (distanceFromSurface < mesh.RenderDistance.InMeters()) return i;
        }
        return 0;
    }

    public void DisposeMeshes(Renderer renderer)
    {
        var device = renderer.Device;
        for (int i = 0; i < Items.Count; i++)
        {
            var cube = Items[i];
            // Dereferences Mesh without a check, so every item must have been generated.
            cube.Mesh!.Dispose();
            cube.AdjacencyBuffer.Dispose();
            cube.AverageNeighborDistanceBuffer.Dispose();

            // Matches Generate, which builds acceleration data only for the last item; with
            // ray-query support the top and bottom level structures are released, otherwise the
            // BVH.
            if (i == Items.Count - 1)
            {
                // this is a large buffer, so only dispose the one with the highest LOD
                if (renderer.RayQueriesSupported)
                {
                    cube.TopLevelAccelerationStructure?.Dispose(device);
                    cube.BottomLevelAccelerationStructure?.Dispose(device);
                }
                else
                {
                    cube.Bvh?.Dispose();
                }
            }
        }
    }

    public override void ToConsole()
    {
        Log.Debug($"planet mesh collection {Id}");
    }

    public override TableString.Row ToRow()
    {
        // One table row holding the type name and the id.
        return TableString.Row.Create(["PlanetMeshCollection", Id]);
    }
}
