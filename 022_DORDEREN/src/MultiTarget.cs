using Ellatix.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORDEREN;

/// <summary>
/// An EditorTarget that wraps multiple underlying objects and exposes union/bbox logic.
/// A drag maps the union rect onto each member, scaling X and Y independently.
///
/// CanvasTarget is never a valid member (a whole canvas is never multi-selectable)
/// and any attempt to construct one with a MultiTarget is an argument exception.
/// </summary>
public sealed class MultiTarget : EditorTarget
{
	/// <summary>
	/// The drag snapshots stay null until the first BeginDrag, and ApplyScreenRect does nothing
	/// before it.
	/// </summary>
	readonly List<EditorTarget> _members;
	float4 _dragStartBbox;
	List<float4> _dragStartMemberRects;

	public override GaugeCanvas Canvas { get; }

	public override object UnderlyingObject => _members;

	public IReadOnlyList<EditorTarget> Members => _members;

	public int Count => _members.Count;

	public MultiTarget(IEnumerable<EditorTarget> members)
	{
		// Members are copied, so later changes to the source sequence have no effect.
		_members = members.ToList();
		if (_members.Count == 0)
			throw new ArgumentException("MultiTarget requires at least one member", nameof(members));

		// Validate all share the same canvas.
		for (var i = 0; i < _members.Count; i++)
		{
			if (_members[i] is CanvasTarget)
				throw new ArgumentException("MultiTarget cannot contain CanvasTargets");
			// Every member is compared with the first one, and canvas equality makes that cover
			// all pairs.
			if (i > 0 && !ShareParent(_members[0], _members[i]))
				throw new ArgumentException("MultiTarget members must share the same canvas");
		}

		Canvas = _members[0].Canvas;
	}

	/// <summary>Returns true when neither target is a canvas and both lie on the same canvas.</summary>
	public static bool ShareParent(EditorTarget a, EditorTarget b)
	{
		if (a is CanvasTarget || b is CanvasTarget) return false;
		return a.Canvas == b.Canvas;
	}

	public MultiKind Kind
	{
		get
		{
			// Members that are neither rects nor components set no flag. With no rects the result
			// is Components.
			var anyRect = false;
			var anyComp = false;
			foreach (var m in _members)
			{
				if (m is RectTarget) anyRect = true;
				else if (m is ComponentTarget) anyComp = true;
			}

			if (anyRect && anyComp) return MultiKind.Mixed;
			return anyRect ? MultiKind.Rects : MultiKind.Components;
		}
	}

	/// <summary>True if the given target is an exact member (reference equality on the underlying object).</summary>
	public bool Contains(EditorTarget target)
	{
		foreach (var m in _members)
		{
			// Targets are matched by underlying object, so two wrappers of one object count as one
			// member.
			if (ReferenceEquals(m.UnderlyingObject, target.UnderlyingObject))
				return true;
		}

		return false;
	}

	/// <summary>Adds target to the group. Returns false if already member or incompatible.</summary>
	public bool Add(EditorTarget target)
	{
		if (Contains(target)) return false;
		// ShareParent also rejects CanvasTargets, so Add keeps the no-canvas rule.
		if (!ShareParent(_members[0], target)) return false;

		_members.Add(target);
		return true;
	}

	/// <summary>Removes the target (reference equality). Returns false if not present.</summary>
	public bool Remove(EditorTarget target)
	{
		for (var i = 0; i < _members.Count; i++)
		{
			if (ReferenceEquals(_members[i].UnderlyingObject, target.UnderlyingObject))
			{
				_members.RemoveAt(i);
				return true;
			}
		}

		return false;
	}

	public override float4 GetScreenRect()
	{
		var first = _members[0].GetScreenRect();
		// Screen rects are (minX, minY, maxX, maxY), and the union takes the extremes of all
		// members.
		float minX = first.X, minY = first.Y, maxX = first.Z, maxY = first.W;
		for (var i = 1; i < _members.Count; i++)
		{
			var r = _members[i].GetScreenRect();
			if (r.X < minX) minX = r.X;
			if (r.Y < minY) minY = r.Y;
			if (r.Z > maxX) maxX = r.Z;
			if (r.W > maxY) maxY = r.W;
		}

		return new float4(minX, minY, maxX, maxY);
	}

	public override float2 GetPivotScreen()
	{
		var r = GetScreenRect();
		return new float2(0.5f * (r.X + r.Z), 0.5f * (r.Y + r.W));
	}

	public override float2 GetAnchorScreen()
	{
		var r = GetScreenRect();
		return new float2(r.X, r.Y);
	}

	public override EditorTarget GetParent()
	{
		// A non-rect first member gives its own parent. Rects spread over several components give
		// the canvas.
		if (_members[0] is not RectTarget firstRect)
			return _members[0].GetParent();

		for (var i = 1; i < _members.Count; i++)
		{
			if (_members[i] is not RectTarget rect || !ReferenceEquals(rect.Component, firstRect.Component))
				return new CanvasTarget(Canvas);
		}

		return new ComponentTarget(Canvas, firstRect.Component);
	}

	/// <summary>Called once when a drag starts, snapshotting the union bbox and each member's own screen rect.</summary>
	public void BeginDrag()
	{
		// Mapping from the start snapshot rather than current rects keeps repeated applies from
		// compounding.
		_dragStartBbox = GetScreenRect();
		if (_dragStartMemberRects == null)
		{
			_dragStartMemberRects = new List<float4>(_members.Count);
		}

		_dragStartMemberRects.Clear();
		foreach (var m in _members)
		{
			_dragStartMemberRects.Add(m.GetScreenRect());
		}
	}

	/// <summary>
	/// Apply a new union rect. Scales and translates each member from the original snapshot
	/// so relative positions are preserved after applying.
	/// </summary>
	public override void ApplyScreenRect(float4 newRect)
	{
		if (_dragStartMemberRects == null) return;

		var oldWidth = _dragStartBbox.Z - _dragStartBbox.X;
		var oldHeight = _dragStartBbox.W - _dragStartBbox.Y;
		// A zero-width or zero-height start box would divide by zero, so the apply is skipped.
		if (oldWidth <= 0 || oldHeight <= 0) return;

		var newWidth = newRect.Z - newRect.X;
		var newHeight = newRect.W - newRect.Y;
		var scaleX = newWidth / oldWidth;
		var scaleY = newHeight / oldHeight;

		for (var i = 0; i < _members.Count; i++)
		{
			var oldR = _dragStartMemberRects[i];
			// For example, with a start box of 0–100 wide and a new box of 0–200, a member at
			// 50–60 maps to 100–120.
			var mapped = new float4(
				newRect.X + (oldR.X - _dragStartBbox.X) * scaleX,
				newRect.Y + (oldR.Y - _dragStartBbox.Y) * scaleY,
				newRect.X + (oldR.Z - _dragStartBbox.X) * scaleX,
				newRect.Y + (oldR.W - _dragStartBbox.Y) * scaleY
			);
			_members[i].ApplyScreenRect(mapped);
		}
	}
}
