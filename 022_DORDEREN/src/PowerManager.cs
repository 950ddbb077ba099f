using System;

using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;

namespace DORDEREN;

public class PowerManager : ResourceManagerBase<Battery, BatteryState>
{
	protected override ConnectorCapability RequiredCapability => ConnectorCapability.Electricity;

	/// <summary>
	/// Cached circuit this participant is energized from, or -1 while unresolved.
	/// </summary>
	private int _circuit = -1;

	/// <summary>
	/// Generation of <see cref="ElectricalCircuits"/> the cached binding is valid for.
	/// </summary>
	private int _boundVersion = -1;

	/// <summary>
	/// The active electrical circuits this participant's part belongs to.
	/// </summary>
	private ElectricalCircuits? _circuits;

	/// <summary>
	/// Whether the cached circuit's source graph is currently parameterized on screen.
	/// </summary>
	private bool _displayGraphBuilt;

	public PowerManager(Part subPart) : base(subPart)
	{
	}

	/// <summary>
	/// Batteries in the same electrical circuit as this participant's part. Empty while unowned.
	/// Round robin transfer order. Should not be cached between physics ticks.
	/// </summary>
	public ReadOnlySpan<Battery> Batteries
	{
		get
		{
			var tree = _part.FullPart.Tree;
			// A part with no tree has no batteries, so Consume and Produce return false.
			if (tree == null) return [];
			var circuits = tree.ElectricalCircuits;

			// Rebinds when the tree's circuit set is replaced or its Version changes. The circuit
			// index is then resolved again.
			if (!ReferenceEquals(circuits, _circuits) || circuits.Version != _boundVersion)
			{
				_circuits = circuits;
				_boundVersion = circuits.Version;
				_circuit = circuits.IndexFor(_part.FullPart);
			}

			return circuits.Batteries(_circuit);
		}
	}

	/// <summary>
	/// Tries to remove <paramref name="joulesChange"/> worth of charge from the circuit's batteries.
	/// Returns true if the full amount was removed, otherwise false.
	/// Will go through the batteries in round robin order.
	/// </summary>
	/// <param name="batteryStates">span of raw state data</param>
	/// <param name="joulesChange">amount to change, must be positive</param>
	/// <param name="amountChanged">how much energy was removed</param>
	public bool Consume(Span<BatteryState> batteryStates, Joules joulesChange, out Joules amountChanged)
	{
		amountChanged = Joules.Zero;
		var remaining = joulesChange;
		// A zero or negative request succeeds at once and moves nothing.
		if (remaining <= Joules.Zero) return true;

		var batteries = Batteries;
		if (batteries.IsEmpty) return false;

		// A non-empty battery list means Batteries has bound _circuits. The cursor belongs to the
		// circuit, so every participant shares one rotation, and Produce advances the same cursor.
		ref int cursor = ref _circuits!.Cursor(_circuit);
		int start = cursor;

		for (int i = 0; i < batteries.Length; i++)
		{
			int index = start + i;
			// Wraps the walk around. With 3 batteries and start 2, the order is 2, 0, 1.
			if (index >= batteries.Length) index -= batteries.Length;

			var battery = batteries[index];
			var consumed = battery.ConsumeCharge(ref batteryStates[battery.StatesIdx], remaining);
			amountChanged += consumed;
			remaining -= consumed;

			if (remaining <= Joules.Zero)
			{
				// The next call starts after the battery that finished this request, spreading use
				// across batteries. Finishing on the last of 3 sets the cursor to 0.
				cursor = index + 1 >= batteries.Length ? 0 : index + 1;
				return true;
			}
		}

		// The request could not be met in full. amountChanged holds the partial amount, and the
		// rotation restarts at battery 0.
		cursor = 0;
		return false;
	}

	/// <summary>
	/// Tries to add <paramref name="joulesChange"/> worth of charge from the circuit's batteries.
	/// Returns true if the full amount was added, otherwise false.
	/// Will go through the batteries in round robin order.
	/// </summary>
	/// <param name="batteryStates">span of raw state data</param>
	/// <param name="joulesChange">amount to change, must be positive</param>
	/// <param name="producedAmount">how much energy was added</param>
	public bool Produce(Span<BatteryState> batteryStates, Joules joulesChange, out Joules producedAmount)
	{
		producedAmount = Joules.Zero;
		var remaining = joulesChange;
		if (remaining <= Joules.Zero) return true;

		var batteries = Batteries;
		if (batteries.IsEmpty) return false;

		ref int cursor = ref _circuits!.Cursor(_circuit);
		int start = cursor;

		for (int i = 0; i < batteries.Length; i++)
		{
			int index = start + i;
			if (index >= batteries.Length) index -= batteries.Length;

			var battery = batteries[index];
			var produced = battery.ProduceCharge(ref batteryStates[battery.StatesIdx], remaining);
			producedAmount += produced;
			remaining -= produced;

			if (remaining <= Joules.Zero)
			{
				// Same rotation rule as Consume, on the shared cursor.
				cursor = index + 1 >= batteries.Length ? 0 : index + 1;
				return true;
			}
		}

		cursor = 0;
		return false;
	}

	public override bool ResourceAvailable(ReadOnlySpan<BatteryState> batteryStates)
	{
		// An empty circuit reports no resource.
		foreach (ref readonly var battery in Batteries)
			if (batteryStates[battery.StatesIdx].Charge > Joules.Zero)
				return true;
		return false;
	}

	public override void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
	{
		// The flow graph is built only once, the first time ShowFlow is on. Nothing here resets
		// the flag, so later circuit changes do not rebuild it.
		if (ShowFlow && !_displayGraphBuilt)
		{
			_displayGraphBuilt = true;

			SeedRootEntries();
			PopulateGraph(_part.FullPart, 0, null, false);

			CreateOrders();
		}

		base.OnDrawUi(inViewport, matrixVehicleAsmb2Ego);
	}

	/// <summary>
	/// A collapsing header per battery (its part and index, with an id unique under this manager)
	/// opening onto the battery's capacity and stored charge.
	/// </summary>
	protected override void DrawEntryInfo(Battery battery, ReadOnlySpan<BatteryState> batteryStates,
		ulong id, ImGuiTreeNodeFlags sectionFlags)
	{
		var partId = battery.Parent.InstanceId;
		Span<char> buffer = stackalloc char[128];
		SpanBuilder builder = new(buffer);
		builder.Append("Battery '");
		builder.Append(partId);
		builder.Append("' Index '");
		builder.Append(id);
		// The text after "###" is the widget id, so the label can change without the header
		// losing its open state.
		builder.Append("'###");
		builder.Append(partId);
		builder.Append(battery.InstanceId);
		builder.Append(_part.InstanceId);

		if (ImGui.CollapsingHeader(builder, sectionFlags))
			battery.DrawStateInfo(in batteryStates[battery.StatesIdx]);
	}

	protected override void DrawEntries(ReadOnlySpan<BatteryState> batteryStates, ImGuiTreeNodeFlags sectionFlags)
	{
		var entries = Batteries;
		foreach (ref readonly var entry in entries)
			DrawEntryInfo(entry, batteryStates, entry.InstanceId, sectionFlags);
	}
}
