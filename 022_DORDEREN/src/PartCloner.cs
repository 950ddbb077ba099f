using System;
using System.Collections.Generic;

namespace DORDEREN;

/// <summary>
///     Clones source part subtrees and grafts the clone onto a compatible attachment point
/// </summary>
/// <remarks>
///     Cloning is synchronous and leaves the source tree untouched
/// </remarks>
public static class PartCloner
{


	/// <summary>
	///     One gathered connector connection or surface mount, stored as the clone index of
	///     the connector part and of the other attached part (the index of the parent for a
	///     tree link)
	/// </summary>
	private readonly record struct ConnectorRecord
		( int ConnectorIndex, int OtherIndex )
	{
	}
	private static readonly List<Part> _sources = new List<Part>();

	private static readonly List<Part> _clones = new List<Part>();

	private static readonly List<int> _parentIndices = new List<int>();

	private static readonly List<int> _recordStarts = new List<int>();

	// Indexed by part index, valid over [RecordStarts[i],RecordStarts[i+1])
	private static readonly List<PartCloner.ConnectorRecord> _records = new List<PartCloner.ConnectorRecord>();

	// Clone-module save data paired with the index of the part it belongs to
	private static readonly List<PendingSaveData> _saveData = new List<PendingSaveData>();

	// Source instance id to clone index of the gathered subtree
	private static readonly Dictionary<uint, int> _sourceIndices = new Dictionary<uint, int>();

	private static bool _cloning;

	private static int _batchGenerationCounter;

	private static int _activeBatchGeneration;


	/// <summary>
	///     Opens a batch of clones of one source subtree, to be grafted one after another as
	///     many times as required. The source subtree is not modified
	/// </summary>
	/// <remarks>
	///     The subtree is gathered once here, so all clones in the batch describe the source
	///     exactly as it is now, regardless of later edits
	/// </remarks>
	/// <param name="source">Root of the subtree to clone, which must belong to a tree</param>
	public static PartCloner.Batch BeginBatch(Part source)
	{
		BeginClone();
		try
		{
			Gather(source, 1U);
		}
		catch
		{
			Clear();
			throw;
		}
		// Each batch gets a fresh nonzero generation, so a stale or copied batch handle from an
		// earlier batch no longer reports as active after a new one opens.
		_activeBatchGeneration = (_batchGenerationCounter = _batchGenerationCounter + 1);
		return new PartCloner.Batch(_activeBatchGeneration);
	}

	/// <summary>
	///     Clones the subtree rooted at <paramref name="source" /> and makes the clone a child
	///     of <paramref name="newParent" />, joining the clone's tree to parent's tree
	/// </summary>
	/// <remarks>
	///     For repeated clones of one source, <see cref="BeginBatch(Part)" /> is cheaper
	///     because it gathers the source subtree only once
	/// </remarks>
	/// <param name="source">Root of the subtree to clone, which must belong to a tree</param>
	/// <param name="newParent">Part that receives the cloned subtree</param>
	/// <returns>The root of the cloned subtree, now belonging to <paramref name="newParent" />'s tree</returns>
	public static Part CloneSubtreeInto(Part source, Part newParent)
	{
		using PartCloner.Batch batch = BeginBatch(source);
		return batch.CloneInto(newParent);
	}

	/// <summary>
	///     Clones a subtree into a fresh standalone tree
	/// </summary>
	/// <param name="source">Root of the subtree to clone, which must belong to a tree</param>
	/// <param name="firstLocalId">First module local id to assign in the new tree</param>
	/// <returns>A new tree whose root is the clone of <paramref name="source" /></returns>
	public static PartTree CloneSubtreeAsTree(Part source, uint firstLocalId = 1U)
	{
		BeginClone();
		try
		{
			Gather(source, firstLocalId);
			PartTree cloned_tree = PartTree.CreateFromNewPartTree(BuildClone());
			ApplySaveData(cloned_tree);
			Finish(cloned_tree);
			// Bounds are updated only after derived data is recomputed for the whole tree.
			for (int i = 0; i < _clones.Count; i++)
			{
				_clones[i].UpdateBoundsVehicleAsmb();
			}
			return cloned_tree;
		}
		finally
		{
			// Runs on success too, so no source or clone parts stay referenced by the static
			// lists.
			Clear();
		}
	}

	/// <summary>
	///     Opens a clone region that only one caller may occupy at a time
	/// </summary>
	private static void BeginClone()
	{
		// All scratch state is static and shared, so a second clone started while a batch is open
		// would corrupt the first.
		if (PartCloner._cloning)
		{
			throw new InvalidOperationException("PartCloner cannot start a clone while another is in progress");
		}
		PartCloner._cloning = true;
	}

	/// <summary>
	///     Gathers the source subtree and everything needed to rebuild it
	/// </summary>
	private static void Gather(Part source, uint firstLocalId)
	{
		PartTree source_tree = source.Tree;
		if (source_tree == null)
		{
			throw new InvalidOperationException($"cannot clone '{source.Id}' as it belongs to no tree");
		}
		Walk(source);
		PartCloner.RecordConnections();
		GatherSaveData(source_tree.States, firstLocalId);
	}

	/// <summary>
	///     Rebuilds the gathered subtree and returns its root
	/// </summary>
	private static Part BuildClone()
	{
		Construct();
		Link();
		PartCloner.Connect();
		return _clones[0];
	}

	/// <summary>
	///     Walks the subtree and records each part's parent and construction order
	/// </summary>
	private static void Walk(Part source)
	{
		PartTreeIterator walker = new PartTreeIterator(source);
		while (true)
		{
			Part visited_part = walker.GetNextNode();
			if (visited_part == null)
			{
				break;
			}
			PartCloner._parentIndices.Add((object) visited_part == (object) source ? -1 : _sourceIndices[visited_part.TreeParent.InstanceId]);
			// A part's index is assigned only after its parent's, because the iterator yields
			// parents before children; a child's lookup of its parent's index would otherwise
			// fail. Index 0 is always the source root, with parent index -1.
			_sourceIndices[visited_part.InstanceId] = _sources.Count;
			_sources.Add(visited_part);
		}
	}

	/// <summary>
	///     Records every connector connection or surface mount held by a gathered part
	/// </summary>
	private static void RecordConnections()
	{
		for (int part_index = 0; part_index < _sources.Count; part_index++)
		{
			Part part = _sources[part_index];
			PartCloner._recordStarts.Add(PartCloner._records.Count);
			for (int connector_index = 0; connector_index < part.Connectors.Length; connector_index++)
			{
				Part.Connection connection = part.Connectors[connector_index].Connection;
				if (connection != null)
				{
					Part other_part = connection.OtherPart(part);
					if ((object) other_part == (object) part.TreeParent)
					{
						// Tree links are recorded from the child side only
						if (part_index > 0)
						{
							PartCloner._records.Add(new ConnectorRecord(connector_index, PartCloner._parentIndices[part_index]));
						}
					}
					else if ((object) other_part.TreeParent == (object) part)
					{
						// Owner side of an owner-child surface mount; skipping the
						// reverse side keeps the connection from being duplicated
						_records.Add(new PartCloner.ConnectorRecord(connector_index, PartCloner._sourceIndices[other_part.InstanceId]));
					}
				}
			}
		}
		// A closing entry so that part i's records span [recordStarts[i], recordStarts[i+1]) even
		// for the last part; Connect and FindConnectorRecordTo rely on this.
		PartCloner._recordStarts.Add(PartCloner._records.Count);
	}

	/// <summary>
	///     Pre-synthesizes clone-module save data while source module attachments are known
	/// </summary>
	/// <remarks>
	///     Local ids continue from <paramref name="firstLocalId" />
	/// </remarks>
	private static void GatherSaveData(ModuleStateList sourceStates, uint firstLocalId)
	{
		uint local_running_id = firstLocalId;
		for (int part_index = 0; part_index < PartCloner._sources.Count; part_index++)
		{
			Part part = PartCloner._sources[part_index];
			// Each part and each subpart consumes one local id before its modules take theirs;
			// starting at 1, a part with two modules that each take one id uses 2 for the part,
			// then 3 and 4.
			local_running_id++;
			GatherModuleSaveData(part, part_index, -1, sourceStates, ref local_running_id);
			ReadOnlySpan<Part> subparts = part.SubParts;
			for (int subPart_index = 0; subPart_index < subparts.Length; subPart_index++)
			{
				local_running_id++;
				GatherModuleSaveData(subparts[subPart_index], part_index, subPart_index, sourceStates, ref local_running_id);
			}
		}
	}

	/// <summary>
	///     Synthesizes the save data of a single source part's modules, in module order
	/// </summary>
	private static void GatherModuleSaveData(Part part, int partIndex, int subPartIndex, ModuleStateList states, ref uint localRunningId)
	{
		foreach (ModuleBase module in part.Modules.GetUsing<ModuleBase>())
		{
			ModuleBase.SaveDataBase saveData = module.GetSaveData(ref localRunningId, states);
			if (saveData != null)
			{
				_saveData.Add(new PartCloner.PendingSaveData(partIndex, subPartIndex, saveData));
			}
		}
	}

	/// <summary>
	///     Constructs the gathered parts without joining the new tree
	/// </summary>
	private static void Construct()
	{
		for (int i = 0; i < _sources.Count; i++)
		{
			int parent_index = _parentIndices[i];
			Part parent = ((parent_index >= 0) ? _clones[parent_index] : null);
			var part = new Part(_sources[i], parent);
			AddRuntimeSubParts(_sources[i], part);
			// Parts made without a parent are not finished here; the root is completed when it
			// joins a tree.
			if (parent != null)
			{
				part.FinishChildConstruction();
			}
			_clones.Add(part);
		}
	}

	/// <summary>
	///     Mirrors subparts added at runtime after construction, so the clone has the
	///     same subparts as its source
	/// </summary>
	private static void AddRuntimeSubParts(Part source, Part clone)
	{
		ReadOnlySpan<Part> subparts = clone.SubParts;
		// Starts at the clone's existing subpart count, so only subparts the source gained beyond
		// its constructed ones are copied.
		for (int i = subparts.Length; i < source.SubParts.Length; i++)
		{
			subparts = source.SubParts;
			var subpart = new Part(subparts[i], null);
			clone.AddSubPart(subpart);
			subpart.RefreshScale();
		}
	}

	/// <summary>
	///     Makes each clone a child of its clone parent
	/// </summary>
	private static void Link()
	{
		for (int i = 1; i < _clones.Count; i++)
		{
			Part parent = _clones[PartCloner._parentIndices[i]];
			_clones[i].TreeParent = parent;
			// Link only wires parent and child references; the physical connections are rebuilt
			// afterwards in Connect.
			parent.TreeChildren.Add(_clones[i]);
		}
	}

	/// <summary>
	///     Rebuilds the recorded connections and surface mounts
	/// </summary>
	/// <remarks>
	///     Connectors that are already connected are skipped to avoid duplicates
	/// </remarks>
	private static void Connect()
	{
		for (int part_index = 0; part_index < _clones.Count; part_index++)
		{
			Part part = _clones[part_index];
			for (int record_index = PartCloner._recordStarts[part_index]; record_index < PartCloner._recordStarts[part_index + 1]; record_index++)
			{
				ConnectorRecord record = PartCloner._records[record_index];
				Part.Connector part_connector = part.Connectors[record.ConnectorIndex];
				// A connector may already have been joined from the other side earlier in this
				// loop, so reconnecting it would create a duplicate.
				if (part_connector.Connection != null)
				{
					continue;
				}
				// Tree links are stored as a record to the parent index, so matching it here
				// reconnects to the clone parent rather than searching for a mirror record.
				if (record.OtherIndex == PartCloner._parentIndices[part_index])
				{
					Part.Connection.Connect(part_connector, part.TreeParent);
					continue;
				}
				Part other = _clones[record.OtherIndex];
				// When the other part also recorded a connector pointing back, both connectors are
				// joined directly; otherwise the connection attaches to the other part as a whole.
				int mirror_index = PartCloner.FindConnectorRecordTo(record.OtherIndex, part_index);
				if (mirror_index >= 0)
				{
					part_connector.Connect(other.Connectors[mirror_index]);
				}
				else
				{
					Part.Connection.Connect(part_connector, other);
				}
			}
			// Every non-root clone ends up attached to its parent: if no recorded connector joined
			// them, a surface mount is added as a fallback.
			if (part_index > 0 && !PartCloner.IsConnectedTo(part, part.TreeParent))
			{
				Part.Connection.ConnectSurfaceMount(part, part.TreeParent);
			}
		}
	}

	/// <summary>
	///     Finds the connector index of the part's record that connects to the given other part
	/// </summary>
	private static int FindConnectorRecordTo(int partIndex, int otherIndex)
	{
		for (int record_index = PartCloner._recordStarts[partIndex]; record_index < PartCloner._recordStarts[partIndex + 1]; record_index++)
		{
			if (PartCloner._records[record_index].OtherIndex == otherIndex
				&& _clones[partIndex].Connectors[PartCloner._records[record_index].ConnectorIndex].Connection == null)
			{
				return PartCloner._records[record_index].ConnectorIndex;
			}
		}
		return -1;
	}

	/// <summary>
	///     Whether a part holds at least one connection to the given other part
	/// </summary>
	private static bool IsConnectedTo(Part part, Part other)
	{
		foreach (Part.Connection connection in part.Connections)
		{
			if ((object) connection.OtherPart(part) == (object) other)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	///     Replays pre-gathered module save data onto the cloned tree in gathered order
	/// </summary>
	private static void ApplySaveData(PartTree tree)
	{
		foreach (PendingSaveData entry in PartCloner._saveData)
		{
			Part part = _clones[entry.PartIndex];
			Part replay_part = ((entry.SubPartIndex < 0) ? part : part.SubParts[entry.SubPartIndex]);
			tree.ApplyModuleSaveData(replay_part, entry.Data);
		}
	}

	/// <summary>
	///     Completes a cloned tree so it is ready to simulate
	/// </summary>
	private static void Finish(PartTree tree)
	{
		tree.RecomputeAllDerivedData();
		tree.PerformanceSequences.SetDirty();
	}

	/// <summary>
	///     Clears the cloning scratch space so parts are not held past the operation
	/// </summary>
	private static void Clear()
	{
		PartCloner._cloning = false;
		_activeBatchGeneration = 0;
		_sources.Clear();
		_clones.Clear();
		_parentIndices.Clear();
		_recordStarts.Clear();
		_records.Clear();
		_saveData.Clear();
		_sourceIndices.Clear();
	}

	/// <summary>
	///     Clone-module save data with the index of the part of the clone it belongs to
	/// </summary>
	private readonly record struct PendingSaveData(int PartIndex, int SubPartIndex, ModuleBase.SaveDataBase Data);

	/// <summary>
	///     A pre-gathered source subtree that can clone repeatedly
	/// </summary>
	/// <remarks>
	///     The batch holds the cloning scratch space until it is disposed, so no other
	///     clone can start in the meantime; dispose it promptly
	/// </remarks>
	public readonly struct Batch : IDisposable
	{
		private readonly int _generation;


		/// <summary>
		///     Whether the batch is still open for cloning
		/// </summary>
		public bool IsActive
		{
			get
			{
				// A default-constructed batch has generation 0, which never matches an opened
				// batch.
				if (PartCloner._cloning && (this._generation != 0))
				{
					return this._generation == PartCloner._activeBatchGeneration;
				}
				return false;
			}
		}

		/// <summary>
		///     Creates a clone of the batch's subtree and makes it a child of the given
		///     part, joining the clone's tree to the parent's tree
		/// </summary>
		/// <param name="newParent">Part that receives the cloned subtree</param>
		/// <returns>The root of the cloned subtree</returns>
		public Part CloneInto(Part newParent)
		{
			this.EnsureActive();
			// Each clone in the batch rebuilds from the same gathered sources, so only the clone
			// list is reset; the records, parent indices and save data are reused.
			_clones.Clear();
			Part clone = PartCloner.BuildClone();
			// A parent outside any tree gets its own tree so the clone can still be adopted.
			PartTree tree = newParent.Tree ?? newParent.CreateOwnTree();
			tree.AdoptNewSubtree(newParent, clone);
			// Save data is replayed only after adoption, because it is applied through the tree
			// that now owns the clone.
			PartCloner.ApplySaveData(tree);
			Finish(tree);
			// Bounds are updated only after derived data is recomputed for the whole tree.
			for (int i = 0; i < _clones.Count; i++)
			{
				_clones[i].UpdateBoundsVehicleAsmb();
			}
			return clone;
		}

		/// <summary>
		///     Releases the batch if it is still active
		/// </summary>
		public void Dispose()
		{
			// Only the batch that currently owns the scratch space clears it; disposing an old or
			// default batch leaves a newer clone untouched.
			if (this.IsActive)
			{
				PartCloner.Clear();
			}
		}

		internal Batch(int generation)
		{
			this._generation = generation;
		}

		private void EnsureActive()
		{
			if (!this.IsActive)
			{
				throw new InvalidOperationException("PartCloner.Batch is not active; it was default-constructed or already disposed");
			}
		}
	}
}
