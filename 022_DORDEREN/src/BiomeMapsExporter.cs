/*
 * Turns a loaded biome colour map into exported PNG maps. Generate flood-fills each connected
 * patch of one colour into a Region, wrapping across the left and right edges but not the top and
 * bottom, and links regions through the border pixels each fill records. It then gives every
 * region one of four one-hot channel colours by backtracking so that neighbours differ, merges
 * regions under nine pixels into their largest neighbour and adjusts colours where the same colour
 * sits nearby. CreateResult writes each pixel as its region's channel times its biome ID plus one,
 * runs three compute passes in one command buffer, waits on a fence and saves the three read-back
 * buffers, while the UI loads the map, edits the colour-to-ID table and triggers Generate.
 */
using System.Buffers;
using System.Diagnostics;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.TextureApi.Abstractions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using Core;
using RenderCore;
using Buffer = System.Buffer;
using CommandBuffer = Ellatix.VulkanApi.CommandBuffer;
namespace DORDEREN;

public partial class BiomeMapsExporter
{
    // ---------------------------------------------------------
    // CONFIGURATION
    // ---------------------------------------------------------
    private const string IMPORTS_FOLDER = "imports";
    private const string IMPORTS_BIOME_FOLDER = "biomeMaps";

    private const string EXPORTS_FOLDER = "exports";
    private const string EXPORTS_PLANET_FOLDER = "planets";

    // ---------------------------------------------------------
    // STATE
    // ---------------------------------------------------------

    // CPU Data
    private float4[,] _biomeMapData;
    /// <summary>
    /// Map size in pixels; every flattened index in this class is y * _biomeMapWidth + x, so
    /// _biomeLookup, _visited and the GPU pixel arrays share one row-major layout.
    /// </summary>
    private int _biomeMapWidth;
    private int _biomeMapHeight;

    // Algorithms
    private Region[] _biomeLookup;
    /// <summary>
    /// _biomeLookup holds the Region that owns each pixel and _visited marks pixels already claimed
    /// by a flood fill; Generate clears only _visited, and the next round of fills rewrites every
    /// lookup entry.
    /// </summary>
    private bool[] _visited;

    // ---------------------------------------------------------
    // PROPERTIES
    // ---------------------------------------------------------

    public bool Enabled;

    // Texture Asset (For UI Display)
    private TextureAsset _biomeMapTexture;

    // VkResources

    private DescriptorPoolEx _descriptorPool;
    private DescriptorSetLayoutEx _descriptorSetLayout;

    /// <summary>
    /// The single set bound at set 0 for all three compute passes.
    /// </summary>
    private VkDescriptorSet _descriptorSet;

    private VkPipelineLayout _pipelineLayout;

    /// <summary>
    /// Three compute pipelines share _pipelineLayout and _descriptorSet: the kernel-size pass
    /// first, then the max filter for the ID map and the box blur for the control map, in the order
    /// CreateResult records them.
    /// </summary>
    private VkPipeline _kernelSizesPipeline;
    private VkPipeline _maxFilterPipeline;
    private VkPipeline _boxBlurPipeline;

    /// <summary>
    /// Guards DisposeRenderPipeline so handles and buffers are destroyed only once per build, since
    /// both Dispose and Generate call it.
    /// </summary>
    private bool _pipelineBuilt;

    /// <summary>
    /// The input buffer is mapped and filled from the host before the first dispatch; the three
    /// output buffers are mapped and copied back after the fence in ReadbackData, each read as one
    /// byte4 per pixel.
    /// </summary>
    private BufferEx _inputIdColorsBuffer;
    private BufferEx _outputKernelSizesBuffer;
    private BufferEx _outputIdColorsBuffer;
    private BufferEx _outputControlColorsBuffer;

    /// <summary>
    /// Reused by every pass; each pass rewrites all four fields before pushing, so no value carries
    /// over from the previous pass.
    /// </summary>
    private PushConstData _pushConstData;
    private VkPushConstantRange _pushConstRange;

	/// <summary>
	/// Pushed at offset 0 to the compute stage; the field order fixes the byte layout, which is
	/// four 4-byte ints or 16 bytes in all.
	/// </summary>
	public struct PushConstData
	{
		public int BiomeMapWidth;
		public int BiomeMapHeight;
		/// <summary>
		/// Holds the slider radius for the kernel-size pass and 1 for both filter passes.
		/// </summary>
		public int KernelSize;
		/// <summary>
		/// Holds the number of distinct source colours in _biomeColorMapping, not the number of
		/// regions.
		/// </summary>
		public int RegionCount;
	}

	/// <summary>
	/// Names the four buffer bindings in order 0 to 3; Num equals the binding count, 4.
	/// </summary>
	private enum ExporterBindingsLayout
	{
		IdColorsBuffer,
		OutputKernelSizesBuffer,
		OutputIdColorsBuffer,
        OutputControlColorsBuffer,
        Num,
	}

	/// <summary>
	/// Resolves to the documents folder plus imports/biomeMaps; Setup creates it, and the Load
	/// button looks for the typed name plus .png inside it.
	/// </summary>
	private static string ImportsFolderPath { get => Path.Combine(Constants.DocumentsFolderPath, Path.Combine(IMPORTS_FOLDER, IMPORTS_BIOME_FOLDER)); }
	/// <summary>
	/// Resolves to the documents folder plus exports/planets, where CreateResult writes its three
	/// PNG files under fixed names.
	/// </summary>
	private static string ExportsFolderPath { get => Path.Combine(Constants.DocumentsFolderPath, Path.Combine(EXPORTS_FOLDER, EXPORTS_PLANET_FOLDER)); }

	private const string NAME = "BiomeExporter";
	private readonly Renderer _renderer;

    /// <summary>
    /// Stores the renderer used for all device, queue and command-pool access, then runs Setup.
    /// </summary>
    public BiomeMapsExporter(Renderer renderer, PlanetRenderer parentRenderer)
    {
        _renderer = renderer;
		Setup();
    }

    /// <summary>
    /// Creates both folders and builds the per-pixel callback that flood fills run; the callback
    /// writes into the shared _currentRegion, so it only works while IdentifyBiomeRegions has set
    /// that field.
    /// </summary>
    private void Setup()
    {
        // CreateDirectory does nothing when the folder already exists, so this can run on every
        // construction.
        Directory.CreateDirectory(ImportsFolderPath);
		Directory.CreateDirectory(ExportsFolderPath);

		// Runs once per filled pixel. Each 4-neighbour with a different colour is recorded in
		// Border by its own coordinate, so Border lists pixels of other regions just across the
		// edge, and the same outside pixel can be added several times.
		_onFill = (x, y) =>
		{
			// Set current position as part of the region.
			var coordinate = new int2(x, y);
			var color = _biomeMapData[x, y];

			// The left and right neighbours wrap across the seam; for x = 0 and width 512 the left
			// neighbour is x = 511.
			var iCol = Wrap(new int2(x - 1, y));
			var dCol = Wrap(new int2(x + 1, y));
			// The up and down neighbours do not wrap, so IsWithinBounds drops y = -1 and y =
			// height.
			var jRow = new int2(x, y - 1);
			var kRow = new int2(x, y + 1);

			if (IsWithinBounds(jRow))
			{
				var nextColor = _biomeMapData[jRow.X, jRow.Y];
				if (nextColor != color)
				{
					_currentRegion.Border.Add(jRow);
				}
            }

			if (IsWithinBounds(kRow))
			{
				var nextColor = _biomeMapData[kRow.X, kRow.Y];
				if (nextColor != color)
				{
					_currentRegion.Border.Add(kRow);
				}
            }
 
			
			if (IsWithinBounds(iCol))
			{
				var nextColor = _biomeMapData[iCol.X, iCol.Y];
				if (nextColor != color)
				{
					_currentRegion.Border.Add(iCol);
				}
            }
			if (IsWithinBounds(dCol))
			{
				var nextColor = _biomeMapData[dCol.X, dCol.Y];
				if (nextColor != color)
				{
					_currentRegion.Border.Add(dCol);
				}
            }

			// Claims the pixel for the current region; the flood fill has already set visited
			// before calling, so the last write repeats it.
			var flattenedIndex = y * _biomeMapWidth + x;
			_currentRegion.Domain.Add(coordinate);
			_biomeLookup[flattenedIndex] = _currentRegion;
			_visited[flattenedIndex] = true;
		};
	}

	/// <summary>
	/// Destroys the pipelines, layout, descriptor objects and the four buffers; the early return
	/// stops a second call from destroying the same handles again.
	/// </summary>
	private void DisposeRenderPipeline()
	{
		if (!_pipelineBuilt)
			return;

		_renderer.Device.DestroyPipeline(_kernelSizesPipeline, null);
		_renderer.Device.DestroyPipeline(_maxFilterPipeline, null);
		_renderer.Device.DestroyPipeline(_boxBlurPipeline, null);

		_renderer.Device.DestroyPipelineLayout(_pipelineLayout, null);

		_renderer.Device.DestroyDescriptorSetLayout(_descriptorSetLayout, null);
		_renderer.Device.DestroyDescriptorPool(_descriptorPool, null);

		_inputIdColorsBuffer.Dispose();
        _outputKernelSizesBuffer.Dispose();
        _outputIdColorsBuffer.Dispose();
        _outputControlColorsBuffer.Dispose();

        _pipelineBuilt = false;
    }

	/// <summary>
	/// Runs the full export in a fixed order, where each step needs the results of the one before
	/// it.
	/// </summary>
	private void Generate()
	{
        // Tears down any GPU objects from a previous run before building new ones for this run.
        DisposeRenderPipeline();
        BuildRenderPipeline();

		_allRegions.Clear();
		// _visited must be all false before the fills, or pixels from the previous run would be
		// skipped and left out of every region.
		Array.Fill(_visited, false);

		// All fills must finish before adjacency is built, because ConstructAdjacencyListFor looks
		// up border pixels in _biomeLookup, which is complete only once every pixel has been
		// filled.
		IdentifyBiomeRegions();
		IdentifyAdjacentBiomes();

		// Colouring runs on the full region set. RemoveTinyRegions then folds small regions into
		// neighbours whose IdColor their pixels inherit, and RecolorNearbyRegions works on the
		// merged adjacency and lookup.
		ColorRegionsDSatur();
		RemoveTinyRegions();
		RecolorNearbyRegions();

		CreateResult(_allRegions);
    }

	/// <summary>
	/// Cleans up the source map in two passes, each parallel over columns. The first pass writes
	/// the most frequent colour of each pixel's 3x3 window into a scratch array; the window wraps
	/// in x and is clipped in y, so pixels in the top and bottom rows see six samples. The second
	/// pass writes back into _biomeMapData and changes a pixel only when it differs from all four
	/// of its neighbours in the scratch array.
	/// </summary>
	private void DespecklePrepass()
	{
		var result = new float4[_biomeMapWidth, _biomeMapHeight];
		// Each column reads only _biomeMapData and writes only its own column of result, so
		// parallel columns never see each other's writes.
		Parallel.For(0, _biomeMapWidth, x =>
		{
			var counts = new Dictionary<float4, int>();
            var y = 0;
            while (y < _biomeMapHeight)
            {
                counts.Clear();
                for (var innerX = -1; innerX <= 1; innerX++)
				    for (var innerY = -1; innerY <= 1; innerY++)
				    {
					    var idx = Wrap(new int2(innerX + x, innerY + y));

					    if (!IsWithinBounds(idx))
						    continue;

					    var color = _biomeMapData[idx.X, idx.Y];
					    if (!counts.TryAdd(color, 1))
						    counts[color]++;
				    }

				var color2 = float4.Zero;
				var maxS = -1;
				// Ties keep the first colour met in the dictionary's enumeration, because only a
				// strictly higher count replaces the choice.
				foreach (var kvp in counts)
				{
					if (kvp.Value <= maxS)
						continue;

					maxS = kvp.Value;
					color2 = kvp.Key;
				}

				result[x, y] = color2;
                y++;
			}
		});

		Parallel.For(0, _biomeMapWidth, x =>
		{
			var counts = new Dictionary<float4, int>();
			for (var y = 0; y < _biomeMapHeight; y++)
			{
				var idx1 = Wrap(new int2(x - 1, y));
				var idx2 = Wrap(new int2(x + 1, y));
				var idx4 = Wrap(new int2(x, y + 1));
				var idx5 = Wrap(new int2(x, y - 1));

				var clr = result[x, y];

				// Missing top or bottom neighbours default to the pixel's own colour, so pixels in
				// the first and last rows never count as isolated.
				var lclr = clr;
				var rclr = clr;
				var tclr = clr;
				var bclr = clr;

				if (IsWithinBounds(idx1))
				{
				    lclr = result[idx1.X, idx1.Y];
                }
                if (IsWithinBounds(idx2))
                {
				    rclr = result[idx2.X, idx2.Y];
                }
                if (IsWithinBounds(idx4))
                {
				    tclr = result[idx4.X, idx4.Y];
                }

                if (IsWithinBounds(idx5))
                {
				    bclr = result[idx5.X, idx5.Y];
                }
					
				// A pixel is isolated when all four neighbours differ from it; it then takes a
				// colour from the tally of those neighbour colours, and otherwise keeps the
				// first-pass result.
				if (clr != lclr && clr != rclr && clr != tclr && clr != bclr)
				{
					if (!counts.TryAdd(lclr, 1))
						counts[lclr]++;

                    if (!counts.TryAdd(rclr, 1))
						counts[rclr]++;

                    if (!counts.TryAdd(tclr, 1))
						counts[tclr]++;

                    if (!counts.TryAdd(bclr, 1))
						counts[bclr]++;

                    var color = float4.Zero;
					var maxS = -1;
					foreach (var kvp in counts)
					{
						if (kvp.Value <= maxS)
							continue;

						maxS = kvp.Value;
						color = kvp.Key;
					}

					_biomeMapData[x, y] = color;
				}
				else
				{
					_biomeMapData[x, y] = clr;
				}
			}
		});
	}

	/// <summary>
	/// Scans every pixel and starts a new Region at each one not yet visited, so each connected
	/// patch of one colour becomes exactly one region. The fill predicate compares colours exactly,
	/// so colours that differ in any float component form separate regions.
	/// </summary>
	private void IdentifyBiomeRegions()
	{
        for (var x = 0; x < _biomeMapWidth; x++)
            for (var y = 0; y < _biomeMapHeight; y++)
            {
                var flattenedIndex = y * _biomeMapWidth + x;
                if (_visited[flattenedIndex])
                    continue;

                var col = _biomeMapData[x, y];
                // The capacities are only starting sizes; the lists grow as the fill adds pixels.
                _currentRegion = new Region(new List<int2>(256), new List<int2>(128), col);

                // _onFill adds each claimed pixel to _currentRegion, which is why the field is set
                // just before this call.
                FloodFillScanlineWrapped(
                    new int2(x, y),
                    _biomeMapWidth, _biomeMapHeight,
                    (fx, fy) => _biomeMapData[fx, fy] == col, _visited, _onFill);

                _allRegions.Add(_currentRegion);
            }
    }

    private void IdentifyAdjacentBiomes()
	{
		foreach (var region in _allRegions)
		{
            ConstructAdjacencyListFor(region);
        }
    }

    /// <summary>
    /// Turns a region's Border pixels into the set of distinct regions that own them, and the
    /// HashSet collapses repeated border entries. Each edge between two pixels is recorded from
    /// both sides, so the adjacency comes out symmetric: if A lists B, B lists A.
    /// </summary>
    private void ConstructAdjacencyListFor(Region region)
	{
		var found = new HashSet<Region>();

		foreach (var selectedCoordinate in region.Border)
		{
			var col = selectedCoordinate.Y * _biomeMapWidth +  selectedCoordinate.X;
			var adjacentRegion = _biomeLookup[col];

			// The entry is null only for a pixel that no fill has claimed; after
			// IdentifyBiomeRegions every pixel has an owner.
			if (adjacentRegion == null)
			{
                continue;
            }

			if (adjacentRegion == region)
			{
                continue;
            }

			found.Add(adjacentRegion);
		}

		region.Adjacent = found;
	}

	/// <summary>
	/// These are one-hot channel colours: each region is tagged with exactly one of R, G, B or A,
	/// so CreateResult writes its biome ID into that channel only.
	/// </summary>
	private readonly float4 _red = new(1, 0, 0, 0);
	private readonly float4 _green = new(0, 1, 0, 0);
	private readonly float4 _blue = new(0, 0, 1, 0);

    private readonly float4 _alpha = new(0, 0, 0, 1);

    /// <summary>
    /// Maps each source colour to its biome ID, filled in first-seen order by
    /// PopulateBiomeColorMapping and editable in the UI; CreateResult needs an entry for every
    /// region's Color, because the indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    private readonly Dictionary<float4, int> _biomeColorMapping = new();
    /// <summary>
    /// Holds every region of the current run; RemoveTinyRegions shrinks it, and CreateResult writes
    /// pixels only for regions still in it.
    /// </summary>
    private readonly List<Region> _allRegions = [];

    /// <summary>
    /// Four-colours the region graph by depth-first backtracking. Each step picks the uncoloured
    /// region whose neighbours already use the most distinct palette colours; ties go to the region
    /// with more neighbours and then to the lower index. It tries each palette colour those
    /// neighbours do not use and recurses, and on a dead end it undoes the colour and the neighbour
    /// bookkeeping. After assignment it counts adjacent pairs that still share a colour and logs
    /// them.
    /// </summary>
    private void ColorRegionsDSatur()
    {
        var palette = new[] { _red, _green, _blue, _alpha };
        var numRegions = _allRegions.Count;
        // Maps each Region to its slot, so assignment and neighborColors can be indexed from
        // Adjacent entries.
        var regionIndex = new Dictionary<Region, int>(numRegions);
        for (var i = 0; i < numRegions; i++)
            regionIndex[_allRegions[i]] = i;

        var assignment   = new int[numRegions];       // -1 = unassigned, else palette index
        Array.Fill(assignment, -1);

        var neighborColors = new HashSet<int>[numRegions]; // palette indices already used by neighbours
        for (var i = 0; i < numRegions; i++)
            neighborColors[i] = new HashSet<int>();


        var sw = Stopwatch.StartNew();
        // The recursion goes one frame deeper per coloured region, so its depth reaches the region
        // count.
        var success = Backtrack(numRegions);
        sw.Stop();

        if (!success)
        {
            Log.Error("Biome Map Exporter: Biome map generation failed, unable to assign unique colours to each region without adjacent colour conflicts");
        }

        // Translates palette indices into the one-hot colours stored on each region.
        for (var i = 0; i < numRegions; i++)
            _allRegions[i].IdColor = palette[assignment[i]];

        var count = 0;
        foreach (var region in _allRegions)
        {
            // Adjacency is symmetric, so every clashing pair is counted once from each side;
            // halving gives the pair count, so 6 hits mean 3 pairs.
            foreach (var r in region.Adjacent)
                if (region.IdColor == r.IdColor)
                    count++;
        }
        count = count / 2;

        if (count > 0)
        {
            Log.Error("Biome Map Exporter: Failed to colour " + count + " regions without adjacent colour conflicts");
        }

        bool Backtrack(int remaining)
        {
            // All regions are coloured, so the current assignment is kept as the answer.
            if (remaining == 0) return true;

            // Choose next node: uncoloured with most colours conflicts with its neighbours, or highest adjacent
            var best       = -1;
            var bestConfl  = -1;
            var bestAdj    = -1;
            for (var i = 0; i < numRegions; i++)
            {
                if (assignment[i] != -1) continue;
                var c = neighborColors[i].Count;
                var a = _allRegions[i].Adjacent.Count;
                if (c > bestConfl || (c == bestConfl && a > bestAdj))
                {
                    bestConfl = c;
                    bestAdj   = a;
                    best      = i;
                }
            }

            // Try each palette colour not already used by a neighbour
            for (var col = 0; col < palette.Length; col++)
            {
                if (neighborColors[best].Contains(col)) continue;

                assignment[best] = col;

                // Tell neighbours they now have a new coloured parent
                var changed = new List<int>();
                foreach (var nbr in _allRegions[best].Adjacent)
                {
                    var ni = regionIndex[nbr];
                    // Only uncoloured neighbours are updated, and only when the colour is new to
                    // their set. Recording exactly those in changed lets the undo remove what this
                    // step added and nothing that another coloured neighbour had already
                    // contributed.
                    if (assignment[ni] != -1 || !neighborColors[ni].Add(col)) continue;
                    changed.Add(ni);
                }

                // The first full colouring found wins, and no further colours are tried for this
                // region.
                if (Backtrack(remaining - 1)) return true;

                // Dead end — undo
                assignment[best] = -1;
                foreach (var ni in changed)
                    neighborColors[ni].Remove(col);
            }

            // Every palette colour either clashes or leads to a dead end, so the caller must try
            // its next colour.
            return false;
        }
    }

    /// <summary>
    /// Runs a second colour pass for regions whose IdColor also appears within _mapKernelSize
    /// pixels of their border. For each border pixel it scans a square of side 2k+1 (121 offsets
    /// for k = 5) and sums, per IdColor, the offset lengths to pixels of other regions. A flagged
    /// region first moves to a palette colour that no adjacent region uses and that is absent from
    /// those windows; failing that, it takes the colour unused by neighbours whose nearby hits have
    /// the largest average distance. Regions are updated in list order, so later regions see
    /// earlier changes.
    /// </summary>
    private void RecolorNearbyRegions()
    {
        // Palette in order
        var palette = new []{ _red, _green, _blue, _alpha };

		var neighboringPaletteColours = new HashSet<float4>();
        var colorArea        = new Dictionary<float4, (float SumDist, int Count)>();

		foreach (var region in _allRegions)
		{
            // Accumulate total distance to each neighbouring biome's colour
            colorArea.Clear();
            var biomeNearby = false;

            // Border pixels lie just outside the region, so each window is centred on a
            // neighbour's pixel, and repeated border entries count their window more than once.
            var hasBorder = region.Border;
            foreach (var rb in hasBorder)
            {
                for (var dx = -_mapKernelSize; dx <= _mapKernelSize; dx++)
                    for (var dy = -_mapKernelSize; dy <= _mapKernelSize; dy++)
                    {
                        var wrapped = Wrap(new int2(rb.X + dx, rb.Y + dy));
                        if (!IsWithinBounds(wrapped)) continue;

                        var col = wrapped.Y * _biomeMapWidth + wrapped.X;
                        var owner = _biomeLookup[col];
                        if (owner == null || owner == region) continue;

                        // This is the distance from the border pixel; an offset of (3, 4) gives 5.
                        var dist = new float2(dx, dy).Length();
                        if (colorArea.TryGetValue(owner.IdColor, out var acc))
                            colorArea[owner.IdColor] = (acc.SumDist + dist, acc.Count + 1);
                        else
                            colorArea.Add(owner.IdColor, (dist, 1));

                        // The flag is set only when a pixel of another region within the window
                        // shares this region's IdColor; regions without such a clash are left as
                        // they are.
                        if (owner.IdColor == region.IdColor)
                            biomeNearby = true;
                    }
            }

            // Can skip this region if it's not near any other regions
            if (!biomeNearby)
                continue;

            // Gather colors already claimed by neighbours
            neighboringPaletteColours.Clear();
			foreach (var adjacentRegion in region.Adjacent)
				neighboringPaletteColours.Add(adjacentRegion.IdColor);

            // First try to find a palette color with no adjacent colour clash and no colour from any nearby biome
            var changed = false;
            foreach (var c in palette)
            {
                // The current colour is never kept here, since it is the colour that clashed
                // nearby.
                if (c == region.IdColor)
                    continue;
                if (neighboringPaletteColours.Contains(c))
                    continue;
                if (colorArea.ContainsKey(c))
                    continue;

                region.IdColor = c;
                changed = true;
                break;
            }

            if (changed)
                continue;

            // Failing to find a colour, pick the closest colour that has no adjacent clash but is found
            // nearby
            var greatness   = float.MinValue;
            var mostCommon  = region.IdColor;
            var changed2     = false;
            foreach (var c in palette)
            {
                if (c == region.IdColor)
                    continue;
                if (neighboringPaletteColours.Contains(c))
                    continue;
                if (!colorArea.TryGetValue(c, out var data))
                    continue;

                // Gives the average offset length per colour, so hits at distances 2 and 4 give 3;
                // a higher average means that colour lies farther away on average.
                var aveDist = data.SumDist / data.Count;
                if (aveDist > greatness)
                {
                    greatness = aveDist;
                    mostCommon = c;
                    changed2    = true;
                }
            }

            // If every other colour is taken by an adjacent region, the region keeps its clashing
            // colour.
            if (changed2)
                region.IdColor = mostCommon;
        }
    }

    // Remove regions if they are too small, with some kernel options
    private void RemoveTinyRegions()
    {
        // Regions under 9 pixels, smaller than a 3x3 block, are merged into their neighbour with
        // the most pixels. Removal from _allRegions waits until the end because the loop indexes
        // the list.
        var removed = new List<Region>();

        for (var i = 0; i < _allRegions.Count; i++)
        {
            var region = _allRegions[i];
            // Domain counts include pixels merged in earlier in this loop, so a tiny region that
            // has absorbed others may pass the threshold by the time it is reached.
            if (region.Domain.Count >= 9)
                continue;

            // Find largest neighbour
            Region largest = null;
            foreach (var neighbour in region.Adjacent)
            {
                // A neighbour must be strictly larger to win, so ties keep the first one in set
                // order; an empty Adjacent, as on a map of one colour, leaves largest null.
                if (neighbour.Domain.Count > (largest?.Domain.Count ?? -1))
                    largest = neighbour;
            }

            // No neighbours or no suitable one? Skip this one
            if (largest == null)
                continue;

            // Merge this into largest
            largest.Domain.AddRange(region.Domain);
            // Border and Adjacent are merged too, so later merges and RecolorNearbyRegions see the
            // combined region; removing the absorbed region and largest itself keeps largest out
            // of its own set.
            largest.Border.AddRange(region.Border);
            largest.Adjacent.UnionWith(region.Adjacent);
            largest.Adjacent.Remove(region);
            largest.Adjacent.Remove(largest);
            // Every other neighbour now points at largest instead, so the absorbed region drops
            // out of all adjacency sets and cannot be picked as a merge target later.
            foreach (var neighbour in region.Adjacent)
            {
                if (neighbour == largest)
                    continue;
                neighbour.Adjacent.Remove(region);
                neighbour.Adjacent.Add(largest);
            }

            // The lookup is repointed next, so RecolorNearbyRegions sees the absorbed pixels as
            // belonging to largest.
            removed.Add(region);

            // Reassign lookup entries
            foreach (var c in region.Domain)
                _biomeLookup[c.Y * _biomeMapWidth + c.X] = largest;
        }

        // Region does not override equality, so List.Remove matches by reference here.
        foreach (var r in removed)
            _allRegions.Remove(r);
    }

    /// <summary>
    /// Builds the starting ID image on the CPU, then records and runs the three GPU passes and
    /// saves their outputs. Each pixel takes its region's one-hot IdColor scaled by that region's
    /// biome ID plus one, so ID 3 on a green region gives (0, 4, 0, 0), and ID 0 writes 1, never
    /// the 0 left in unused channels. Values clamp to 0..255, so IDs of 254 or more give 255 and
    /// IDs of -1 or less give 0.
    /// </summary>
    private void CreateResult(List<Region> regions)
    {
        var colors = new byte4[_biomeMapWidth * _biomeMapHeight];

        // Regions own disjoint pixel sets, so the parallel writes to colors never hit the same
        // index.
        Parallel.ForEach(regions, region =>
        {
            foreach (var c in region.Domain)
            {
                var col = c.Y * _biomeMapWidth + c.X;
                var color = region.IdColor * (_biomeColorMapping[region.Color] + 1);

                colors[col] = new byte4(
                    (byte)float.Clamp(color.X, 0, 255),
                    (byte)float.Clamp(color.Y, 0, 255),
                    (byte)float.Clamp(color.Z, 0, 255),
                    (byte)float.Clamp(color.W, 0, 255)
                );
            }
        });

        // One primary command buffer carries all three dispatches and their barriers; ReadbackData
        // ends, submits and frees it.
        var commandBuffer = _renderer.Device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo()
        {
	        CommandPool = _renderer.GraphicsAndComputeCommandPool,
	        Level = VkCommandBufferLevel.Primary,
        });

        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        var kernelSize = _mapKernelSize;
        // ComputeKernelSizes also writes colors into the mapped input buffer while recording; host
        // writes made before the submit in ReadbackData are visible to the GPU at submission.
        ComputeKernelSizes(commandBuffer, colors, kernelSize);
        FilterIdMap(commandBuffer);
        FilterControlMap(commandBuffer);
        // Blocks until the GPU finishes; the results are the ID map, the control map and the
        // kernel-size buffer, in that order.
        var (outColors1, outColors2, outColors3) = ReadbackData(commandBuffer);

        // The file names are fixed under the exports folder and shared by every run.
        var folder1 = Path.Combine(ExportsFolderPath, "_BiomeIdMap.png");
        var folder2 = Path.Combine(ExportsFolderPath, "_BiomeControlMap.png");
        var folder3 = Path.Combine(ExportsFolderPath, "_BiomeKernelControlMap.png");

        SaveTexture(folder1, outColors1);
        SaveTexture(folder2, outColors2);
        SaveTexture(folder3, outColors3);
    }

	/// <summary>
	/// Copies the CPU ID image into the mapped input buffer and records the kernel-size dispatch
	/// with the slider radius. Work groups are 8x8 and the group counts are width / 8 and height /
	/// 8 with integer division, so a 2048x1024 map dispatches 256x128 groups.
	/// </summary>
	private void ComputeKernelSizes(CommandBuffer commandBuffer, byte4[] rawIdColors, int kernelSize)
	{
		// Upload temporary host buffer
		using (var mapping = _inputIdColorsBuffer.Map())
		{
			var destSpan = mapping.AsSpan<byte4>();
			// The mapped span must hold at least width * height texels, since Span.CopyTo throws
			// when the destination is shorter.
			rawIdColors.AsSpan().CopyTo(destSpan);

			_pushConstData.BiomeMapWidth = _biomeMapWidth;
			_pushConstData.BiomeMapHeight = _biomeMapHeight;
			_pushConstData.KernelSize = kernelSize;
			_pushConstData.RegionCount = _biomeColorMapping.Count;
			commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _pipelineLayout, 0, [_descriptorSet]);
			commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _kernelSizesPipeline);
			commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Compute, 0, _pushConstData);

			var gxb = 8;
			var gyb = 8;
			var gx = _biomeMapWidth / gxb;
			var gy = _biomeMapHeight / gyb;

			commandBuffer.Dispatch(gx, gy, 1);

	        // Barrier before the filter passes read the kernel sizes
	        VkBufferMemoryBarrier outputKernelBarrier = new VkBufferMemoryBarrier
	        {
		        SrcAccessMask = VkAccessFlags.ShaderWrite,
		        DstAccessMask = VkAccessFlags.ShaderRead,
		        Buffer = _outputKernelSizesBuffer.VkBuffer,
		        Offset = ByteSize.Zero,
		        Size = VK.WHOLE_SIZE,
	        };

	        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: [outputKernelBarrier]);
		}
    }

    /// <summary>
    /// Records the max-filter dispatch and a barrier that makes _outputIdColorsBuffer readable by
    /// the host once the fence signals. The kernel size is pushed as 1 because the previous pass
    /// pushed the slider value.
    /// </summary>
    private void FilterIdMap(CommandBuffer commandBuffer)
    {
        _pushConstData.BiomeMapWidth = _biomeMapWidth;
        _pushConstData.BiomeMapHeight = _biomeMapHeight;
        _pushConstData.KernelSize = 1;
        _pushConstData.RegionCount = _biomeColorMapping.Count;
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _pipelineLayout, 0, [_descriptorSet]);
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _maxFilterPipeline);
        commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Compute, 0, _pushConstData);

        var gxb = 8;
        var gyb = 8;
        var gx = _biomeMapWidth / gxb;
        var gy = _biomeMapHeight / gyb;

        commandBuffer.Dispatch(gx, gy, 1);

        // Acquire barrier before downloading results
        VkBufferMemoryBarrier outputKernelBarrier = new VkBufferMemoryBarrier
        {
	        SrcAccessMask = VkAccessFlags.ShaderWrite,
	        DstAccessMask = VkAccessFlags.HostRead,
	        Buffer = _outputIdColorsBuffer.VkBuffer,
	        Offset = ByteSize.Zero,
	        Size = VK.WHOLE_SIZE,
        };

        // The Host destination stage lets ReadbackData read the mapped memory after it waits on
        // the fence.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.Host, bufferMemoryBarriers:[outputKernelBarrier]);
    }

    /// <summary>
    /// Follows the same steps as FilterIdMap but uses the box-blur pipeline, and its barrier covers
    /// _outputControlColorsBuffer.
    /// </summary>
    private void FilterControlMap(CommandBuffer commandBuffer)
    {
        _pushConstData.BiomeMapWidth = _biomeMapWidth;
        _pushConstData.BiomeMapHeight = _biomeMapHeight;
        _pushConstData.KernelSize = 1;
        _pushConstData.RegionCount = _biomeColorMapping.Count;
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _pipelineLayout, 0, [_descriptorSet]);
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _boxBlurPipeline);
        commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Compute, 0, _pushConstData);

        var gxb = 8;
        var gyb = 8;
        var gx = _biomeMapWidth / gxb;
        var gy = _biomeMapHeight / gyb;

        commandBuffer.Dispatch(gx, gy, 1);

        // Acquire barrier before downloading results
        VkBufferMemoryBarrier outputKernelBarrier = new VkBufferMemoryBarrier
        {
	        SrcAccessMask = VkAccessFlags.ShaderWrite,
	        DstAccessMask = VkAccessFlags.HostRead,
	        Buffer = _outputControlColorsBuffer.VkBuffer,
	        Offset = ByteSize.Zero,
	        Size = VK.WHOLE_SIZE,
        };

        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.Host, bufferMemoryBarriers: [outputKernelBarrier]);
    }

    /// <summary>
    /// Ends recording, submits on the graphics-and-compute queue with a new fence and waits with no
    /// timeout, then frees the command buffer and copies the three output buffers into new arrays.
    /// Mapping happens only after the wait, so the copies see finished GPU writes.
    /// </summary>
    private (byte4[], byte4[], byte4[]) ReadbackData(CommandBuffer commandBuffer)
    {
	    var outColors1 = new byte4[_biomeMapWidth * _biomeMapHeight];
        var outColors2 = new byte4[_biomeMapWidth * _biomeMapHeight];
        var outColors3 = new byte4[_biomeMapWidth * _biomeMapHeight];

        commandBuffer.End();

        var fence = ((DORDERENDeviceContextEx)_renderer).Device.CreateFence(new VkFenceCreateInfo());
        _renderer.GraphicsAndCompute.Submit([], [], [commandBuffer], [], fence);
        ((DORDERENDeviceContextEx)_renderer).Device.WaitForFences([fence], true, ulong.MaxValue);

        ((DORDERENDeviceContextEx)_renderer).Device.DestroyFence(fence);

        // The command buffer is freed here, so CreateResult allocates a new one for each run.
        _renderer.Device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, commandBuffer);

        using (var mapping = _outputIdColorsBuffer.Map())
        {
	        var srcSpan = mapping.AsSpan<byte4>();
	        srcSpan.CopyTo(outColors1.AsSpan());
        }

        using (var mapping = _outputControlColorsBuffer.Map())
        {
	        var srcSpan = mapping.AsSpan<byte4>();
	        srcSpan.CopyTo(outColors2.AsSpan());
        }

        // The kernel-size buffer is read back as one byte4 per pixel and saved as the third image.
        using (var mapping = _outputKernelSizesBuffer.Map())
        {
	        var srcSpan = mapping.AsSpan<byte4>();
	        srcSpan.CopyTo(outColors3.AsSpan());
        }

        return (outColors1, outColors2, outColors3);
    }

	/// <summary>
	/// Flattens byte4 texels into an RGBA byte array, with texel i at bytes 4i to 4i+3, and writes
	/// it as an uncompressed R8G8B8A8_UNorm image of the map's size.
	/// </summary>
	private void SaveTexture(string filePath, byte4[] data)
	{
        var pixelData = new byte[_biomeMapWidth * _biomeMapHeight * 4];
        Parallel.For(0, data.Length, i =>
        {
	        var x = data[i];
	        pixelData[i * 4] = x.X;
	        pixelData[i * 4 + 1] = x.Y;
	        pixelData[i * 4 + 2] = x.Z;
	        pixelData[i * 4 + 3] = x.W;
        });

        var uncompressedTexture = GenericTexture.Defaults.Uncompressed(TextureFormat.R8G8B8A8_UNorm, new int2(_biomeMapWidth, _biomeMapHeight), 1, 1, 1);
        pixelData.CopyTo(uncompressedTexture.Data);
        TextureWriter.SaveToFile(uncompressedTexture, filePath);
    }

    /// <summary>
    /// Holds an inclusive horizontal run X1..X2 on row Y; inside this class the name hides
    /// System.Span.
    /// </summary>
    private struct Span
	{
        public readonly int X1, X2, Y;

        public Span(int a, int b, int c)
        {
            X1 = a;
            X2 = b;
            Y  = c;
        }
    }

	/// <summary>
	/// Runs a scanline flood fill that wraps in x and is clipped in y. Popped spans are already
	/// filled; the loop extends each one left and right with wrap, then PushSpansForRow fills and
	/// pushes every fillable run in the rows above and below. Each pixel is checked and marked
	/// visited before onFill runs, so onFill runs at most once per pixel. The span stack is rented
	/// from ArrayPool and returned at the end.
	/// </summary>
	private static void FloodFillScanlineWrapped(
        int2 start, int width, int height, Func<int, int, bool> shouldFill, bool[] visited, Action<int, int> onFill = null)
    {
        // A seed that is outside the map, already visited or not fillable returns without touching
        // visited or calling onFill.
        if (start.X < 0 || start.X >= width || start.Y < 0 || start.Y >= height) return;
        var seedIdx = start.Y * width + start.X;
        if (visited[seedIdx] || !shouldFill(start.X, start.Y)) return;

        // Worst‑case stack size can be large on wide rows; 1<<20 (1M) is safe.
        var maxStack = Math.Min(width * height, 1 << 20);
        var pool = ArrayPool<Span>.Shared;
        // The growth cap is width * height spans or 1<<20, whichever is smaller; the first rental
        // asks for at most 1024 and at least 4.
        var stack = pool.Rent(Math.Max(4, Math.Min(maxStack, 1024)));
        var sp = 0; // stack pointer
        stack[sp++] = new Span(start.X, start.X, start.Y);

        // Mark seed row now
        visited[seedIdx] = true;
        onFill?.Invoke(start.X, start.Y);

        while (sp > 0)
        {
            var span = stack[--sp];
            var y = span.Y;
            var x1 = span.X1;
            var x2 = span.X2;

            // --- Expand left (wrap + shouldFill + !visited), but stop if we've wrapped around full width ---
            var count = 0;
            var fill = x1;
            // count ends the walk after width steps, so a row that is fillable all the way round
            // cannot loop forever.
            while (count < width)
            {
                var candidate = (fill - 1 + width) % width;
                var idx = y * width + candidate;
                if (visited[idx] || !shouldFill(candidate, y))
                    break;

                visited[idx] = true;
                onFill?.Invoke(candidate, y);
                fill = candidate;
                count++;

                // If we wrapped round to just past the right end, the whole row is now covered.
                if (fill == ((x2 + 1) % width))
                    break;
            }
            // With width 8 and a popped span 0..1, the walk fills 7, 6 and so on down to 2, then
            // stops because 2 == (1 + 1) % 8, giving x1 = 2 and x2 = 1; the run wraps and is
            // pushed below as 2..7 and 0..1.
            x1 = fill;

            // --- Expand right ---
            var count2 = 0;
            var fill2 = x2;
            while (count2 < width)
            {
                var candidate = (fill2 + 1) % width;
                var idx = y * width + candidate;
                if (visited[idx] || !shouldFill(candidate, y))
                    break;

                visited[idx] = true;
                onFill?.Invoke(candidate, y);
                fill2 = candidate;
                count2++;

                // If we arrived back at (x1-1), we've progressed through the row fully.
                if (fill2 == ((x1 - 1 + width) % width))
                    break;
            }
            x2 = fill2;

            // --- Normalize x1/x2 to [0,width) in case of negative mod edge cases ---
            x1 = ((x1 % width) + width) % width;
            x2 = ((x2 % width) + width) % width;

            // --- Push new spans in adjacent rows (handle possible wrap‑split) ---
            if (x1 <= x2)
            {
                // x1 <= x2 means the run did not cross the seam, so one range per adjacent row is
                // enough.
                PushSpansForRow(y - 1, x1, x2, width, height, shouldFill, visited, ref stack, ref sp, onFill);
                PushSpansForRow(y + 1, x1, x2, width, height, shouldFill, visited, ref stack, ref sp, onFill);
            }
            else
            {
                // The filled run crossed the seam: [x1..width-1] and [0..x2]
                PushSpansForRow(y - 1, x1, width - 1, width, height, shouldFill, visited, ref stack, ref sp, onFill);
                PushSpansForRow(y - 1, 0, x2, width, height, shouldFill, visited, ref stack, ref sp, onFill);
                PushSpansForRow(y + 1, x1, width - 1, width, height, shouldFill, visited, ref stack, ref sp, onFill);
                PushSpansForRow(y + 1, 0, x2, width, height, shouldFill, visited, ref stack, ref sp, onFill);
            }

            // Ensure stack has room for a few pushes (grow if needed)
            if (sp >= stack.Length - 4)
            {
                // Doubles the capacity up to maxStack and copies the whole old array; ArrayPool
                // may hand back an array larger than requested.
                var newSize = Math.Min(maxStack, stack.Length *  2);
                var bigger = pool.Rent(newSize);
                Array.Copy(stack, 0, bigger, 0, stack.Length);

                pool.Return(stack);
                stack = bigger;
            }
        }

        pool.Return(stack);
    }

    /// <summary>
    /// Scans row ry from left to right inclusive and skips blocked or visited pixels. Each maximal
    /// fillable run is filled at once, setting visited and calling onFill per pixel, and pushed as
    /// one Span, so a popped span only needs its ends extended. Rows outside 0..height-1 are
    /// ignored, which is where the vertical clipping happens. When the stack is full it doubles by
    /// renting a new array and copying the sp live entries.
    /// </summary>
    private static void PushSpansForRow(
        int ry, int left, int right, int width, int height, Func<int, int, bool> shouldFill, bool[] visited, ref Span[] stack, ref int sp, Action<int, int> onFill)
    {
        if (ry < 0 || ry >= height) return;

        var row = ry * width;
        var x = left;

        while (x <= right)
        {
            // Skip blocked/visited
            var idx = row + x;
            while (x <= right && (visited[idx] || !shouldFill(x, ry)))
            {
                x++;
                // idx is refreshed only while x is still in range, so it never indexes past the
                // scanned part of the row.
                if (x <= right) idx = row + x;
            }
            if (x > right) return;

            // Start of a new run
            var runStart = x;

            while (x <= right)
            {
                idx = row + x;
                if (visited[idx] || !shouldFill(x, ry))
                    break;

                visited[idx] = true;
                onFill?.Invoke(x, ry);
                x++;
            }

            // x stops on the first blocked pixel or at right + 1, so the run ends one pixel before
            // it.
            var runEnd = x - 1;
            if (sp >= stack.Length)
            {
                var bigger = ArrayPool<Span>.Shared.Rent(stack.Length * 2);
                Array.Copy(stack, 0, bigger, 0, sp);
                ArrayPool<Span>.Shared.Return(stack);
                stack = bigger;
            }
            stack[sp++] = new Span(runStart, runEnd, ry);
        }
    }

	/// <summary>
	/// Assigns IDs 0, 1, 2 and so on to source colours in order of first appearance, scanning rows
	/// top to bottom and each row left to right; clearing first drops any IDs edited in the UI for
	/// a previous map.
	/// </summary>
	private void PopulateBiomeColorMapping()
	{
		_biomeColorMapping.Clear();

		for (var y = 0; y < _biomeMapHeight; y++)
		{
			for (var x = 0; x < _biomeMapWidth; x++)
			{
				var color = _biomeMapData[x, y];

				// Skip if color already exists
				if (_biomeColorMapping.ContainsKey(color))
					continue;

				// Use Count as the ID so IDs are sequential: 0, 1, 2...
                var newIndex = _biomeColorMapping.Count;
				_biomeColorMapping[color] = newIndex;
			}
		}
	}

	/// <summary>
	/// Packs a 0..1 colour as RRGGBBAA with truncation; (1, 0.5, 0, 1) gives R 255, G 127 (127.5
	/// truncated), B 0 and A 255.
	/// </summary>
	public uint EncodeFloat4ToUint(float4 rgba)
	{
		// 1. Scale 0-1 floats to 0-255 bytes
		var r = (uint)float.Clamp(rgba.X * 255.0f, 0, 255);
		var g = (uint)float.Clamp(rgba.Y * 255.0f, 0, 255);
		var b = (uint)float.Clamp(rgba.Z * 255.0f, 0, 255);
		var a = (uint)float.Clamp(rgba.W * 255.0f, 0, 255);

		// 2. Pack into uint: RRGGBBAA layout
		// shift R to High byte (24), G to (16), B to (8), A stays Low (0)
		return (r << 24) | (g << 16) | (b << 8) | a;
	}

	/// <summary>
	/// Uses the same RRGGBBAA packing for channels already in 0..255, such as CreateResult's scaled
	/// IDs; (4, 0, 0, 0) packs to 4 &lt;&lt; 24.
	/// </summary>
	public static uint EncodeInt4ToUint_NoScale(float4 rgba)
	{
		var r = (uint)float.Clamp(rgba.X, 0, 255);
		var g = (uint)float.Clamp(rgba.Y, 0, 255);
		var b = (uint)float.Clamp(rgba.Z, 0, 255);
		var a = (uint)float.Clamp(rgba.W, 0, 255);

		// 2. Pack into uint: RRGGBBAA layout
		// shift R to High byte (24), G to (16), B to (8), A stays Low (0)
		return (r << 24) | (g << 16) | (b << 8) | a;
	}

	/// <summary>
	/// Reverses EncodeFloat4ToUint only up to truncation; a packed 127 unpacks to about 0.498, not
	/// the 0.5 that was packed.
	/// </summary>
	public static float4 DecodeUintToFloat4(uint encoded)
	{
		// 1. Extract bytes using shifts and masks, then divide by 255.0f
		var r = ((encoded >> 24) & 0xFF) / 255.0f;
		var g = ((encoded >> 16) & 0xFF) / 255.0f;
		var b = ((encoded >> 8) & 0xFF) / 255.0f;
		var a = ((encoded) & 0xFF) / 255.0f;

		return new float4(r, g, b, a);
	}

	/// <summary>
	/// Scales the ID colour to unit length, so (4, 0, 0, 0) becomes (1, 0, 0, 0), which recovers
	/// the one-hot channel from a scaled ID.
	/// </summary>
	private float4 GetIdMask(float4 id)
	{
		return float4.Normalize(id);
    }

    // ---------------------------------------------------------
    // UI LOGIC
    // ---------------------------------------------------------
    private readonly GenericImGuiViewport _viewport = new();

    /// <summary>
    /// Holds the file name without its extension, relative to the imports folder; ValidatePath
    /// appends .png.
    /// </summary>
    private string _fileToLoad = "Ike2";

    /// <summary>
    /// Sets the radius used by RecolorNearbyRegions and pushed to the kernel-size pass; the slider
    /// keeps it in 1..16.
    /// </summary>
    private int _mapKernelSize = 5;
	/// <summary>
	/// Holds the region being filled; _onFill writes into it, so it only has meaning during
	/// IdentifyBiomeRegions.
	/// </summary>
	private Region _currentRegion;
    private Action<int, int> _onFill;
    /// <summary>
    /// Starts false, so the invalid-path message shows until a Load finds the file.
    /// </summary>
    private bool _fileFound;

    /// <summary>
    /// Draws the exporter window each frame, with a 25% controls column and an image column.
    /// ImGui's close button clears Enabled, and that frame disposes the GPU resources before ending
    /// the window.
    /// </summary>
    public void OnDrawUI()
    {
        ImGui.SetNextWindowSize(new float2(1280, 700), ImGuiCond.Once);
        ImGui.Begin("Planet Biome Exporter"u8, ref Enabled, ImGuiWindowFlags.MenuBar | ImGuiWindowFlags.NoScrollbar);

        if (!Enabled)
        {
            Dispose();
			// ImGui.End is still required after Begin, even when the window's content is skipped.
			ImGui.End();
			return;
        }

        var availWindowSpace = ImGui.GetContentRegionAvail();
        var columnLeftWidth = availWindowSpace.X * 0.25f; // 25 %
        var columnRightWidth = availWindowSpace.X - columnLeftWidth;

        ImGui.BeginChild("ControlsColumn"u8, new float2(columnLeftWidth, 0));
        DrawControls();
        ImGui.EndChild();

        ImGui.SameLine();

        // ---------- right column ----------
        ImGui.BeginChild("ImageColumn"u8, new float2(columnRightWidth, 0));
        DrawImage();
        ImGui.EndChild();

        ImGui.End();
	}

	/// <summary>
	/// Shows the loaded texture at full column width with a 2:1 aspect, so 960 wide gives 480 high;
	/// the viewport turns drag and zoom into the UV range passed to Image.
	/// </summary>
	private void DrawImage()
	{
		if (_biomeMapTexture == null)
			return;

		var availWindowSpace = ImGui.GetContentRegionAvail();
		var width = availWindowSpace.X;
		var height = width / 2.0f;

		var imageSize = new float2(width, height);
		_viewport.CreateDraggableZoomableViewport(imageSize, out var uv0, out var uv1);

		ImGui.Image(_biomeMapImGuiId, imageSize, uv0, uv1);
	}

	private void DrawControls()
	{
		ImGuiHelper.DrawInput(ImportsFolderPath, ref _fileToLoad, false);

		if (!_fileFound)
			ImGui.Text("Invalid file path."u8);

		if (ImGui.Button("Load"u8))
		{
			// The path is built without an extension; ValidatePath checks path plus .png, and
			// LoadBiomeMap receives the same path and extension.
			var path = Path.Combine(ImportsFolderPath, _fileToLoad);
			_fileFound = ValidatePath(path, ".png");
			if (_fileFound)
			{
				LoadBiomeMap(path, ".png");
			}
		}

		ImGuiHelper.DrawSliderInt("Kernel Size"u8, ref _mapKernelSize, false, 1, 16);

		if (_fileFound && _biomeMapTexture != null)
		{
			DrawBiomeControls();
		}
	}

	/// <summary>
	/// Lists each source colour as an opaque swatch beside its editable ID. Edits write straight
	/// into _biomeColorMapping, and Generate uses whatever IDs are set when the button is clicked.
	/// </summary>
	private void DrawBiomeControls()
	{
		ImGui.Separator();
		ImGui.Text("Mapping:"u8);

		// Use columns for a clean table layout
		ImGui.Columns(2);
		ImGui.SetColumnWidth(0, 65);

		ImGui.Text("Biome"u8);
		ImGui.NextColumn();
		ImGui.Text("ID"u8);
		ImGui.NextColumn();

		int index = 0;
		// Iterate over the dictionary to create UI for each unique biome
		foreach (var kvp in _biomeColorMapping)
		{
			var color = kvp.Key;
			var idValue = kvp.Value; // The int ID assigned to this color (0, 1, 2...)

			// Display the color patch
			ImGui.ColorButton(""u8, new float4(color.X, color.Y, color.Z, 1.0f),
				ImGuiColorEditFlags.NoAlpha | ImGuiColorEditFlags.NoTooltip, new float2(50, 25));

			ImGui.NextColumn();

			// Display the ID pixel box
			var idStr = $"##{index}";
			// The ## prefix gives each input a hidden label and a unique ImGui ID per row.
			if (ImGui.InputInt(idStr, ref idValue))
			{
				// Update the dictionary
				_biomeColorMapping[color] = idValue;
			}

			ImGui.NextColumn();
			index++;
		}

		ImGui.Columns(1);

		if (ImGui.Button("Generate Maps"u8))
		{
			// Runs the whole export inside this UI call, including the fence wait in ReadbackData,
			// so the frame stalls until the files are written.
			Generate();
		}
	}

	private bool ValidatePath(string path, string extension)
	{
        return File.Exists(path + extension);
    }

	/// <summary>
	/// Toggles the window from outside; switching it off disposes at once, as the close path in
	/// OnDrawUI does.
	/// </summary>
	public void ToggleEnabled()
	{
        Enabled = !Enabled;
        if (!Enabled)
            Dispose();
    }

	/// <summary>
	/// Reads one RGBA8 texel at byte offset y * rowPitch + x * bytesPerTexel and scales it to 0..1;
	/// with rowPitch 4096, 4 bytes per texel and (3, 2), the offset is 8204.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	private static float4 SampleR8G8B8A8UNorm(ReadOnlySpan<byte> data, int x, int y, ByteSize rowPitch, ByteSize bytesPerTexel)
	{
        var index = (int)(y * rowPitch + x * bytesPerTexel);

        return new float4(
            data[index    ] / 255f,
            data[index + 1] / 255f,
            data[index + 2] / 255f,
            data[index + 3] / 255f
        );
    }

    /// <summary>
    /// Checks only y; callers pass x either through Wrap or from a pixel already in range.
    /// </summary>
    private bool IsWithinBounds(int2 coord)
    {
        return !(coord.Y < 0 || coord.Y >= _biomeMapHeight);
    }

    /// <summary>
    /// Wraps x only and gives the right result for any x from -width upward; with width 100, -1
    /// maps to 99 and 100 maps to 0.
    /// </summary>
    private int2 Wrap(int2 coord)
    {
        coord.X = (coord.X + _biomeMapWidth) % _biomeMapWidth;
        return coord;
    }

    /// <summary>
    /// Waits for the device to go idle so no in-flight work still uses the objects, then releases
    /// the pipelines, buffers, texture, image view and sampler. Each handle is reset afterwards,
    /// and Vulkan accepts a null handle in DestroySampler, so a repeated call destroys nothing
    /// twice.
    /// </summary>
    public void Dispose()
	{
        // Cleanup Vulkan resources
        _renderer.Device.WaitIdle();

		DisposeRenderPipeline();

		if (_biomeMapVkImageView != null)
		{
            _renderer.Device.DestroyImageView(_biomeMapVkImageView.Value, null);
			_biomeMapVkImageView = null;
		}
		if (_biomeMapVkTexture != null)
		{
            _biomeMapVkTexture.Dispose();
			_biomeMapVkTexture = null;
		}


        _renderer.Device.DestroySampler(_pointClampSampler, null);
        _pointClampSampler = default;
    }
    #region Break down Functions

    /// <summary>
    /// Represents one connected patch of a single source colour. Domain holds its pixels, Border
    /// the pixels of other regions just across its edge (with repeats), Color the source colour
    /// used as the key into _biomeColorMapping, IdColor the one-hot channel set by the colouring
    /// passes, and Adjacent the neighbouring regions.
    /// </summary>
    public class Region
    {
        public readonly List<int2> Domain;
        public readonly List<int2> Border;
        public float4 Color;
        public HashSet<Region> Adjacent;
        public float4 IdColor;

        public Region(List<int2> domain, List<int2> border, float4 color)
        {
            Domain = domain;
            Border = border;
            Color = color;
            Adjacent = [];
        }

        /// <summary>
        /// Returns true when any adjacent region already carries the given IdColor.
        /// </summary>
        public bool AdjacentIsIdColor(float4 color)
        {
            foreach (var region in Adjacent)
                if (region.IdColor == color)
                    return true; // early-out on match
            return false;
        }
    }
    #endregion

	private ImTextureRef _biomeMapImGuiId;
    private SimpleVkTexture _biomeMapVkTexture;
    private VkImageView? _biomeMapVkImageView;
    private VkSampler _pointClampSampler;
}
