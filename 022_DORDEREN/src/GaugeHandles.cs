using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{

// Screen-space drag handles. Operate on a uniform EditorTarget so the same
// 8-point rectangle dragger works when the active selection is a Canvas
// (its outer-bounds UV box from pivot/offset/size), a Component (anchor/
// offset/pivot/size), or a named Rect (x/y/z/w).
public static partial class GaugeHandles
{
	public enum Handle { None, NW, N, NE, W, E, SW, S, SE, Move, Pivot, Anchor }

	private const float HANDLE_HALF_SIZE = 5.0f;
	private const float HANDLE_HIT_PADDING = 2.0f;
	// Pivot is a circle; Anchor is a triangle pointing up.
	private const float PIVOT_HANDLE_RADIUS = 6.0f;
	private const float ANCHOR_HANDLE_RADIUS = 7.0f;

	/// <summary>
	/// Hover and drag state is static, so only one handle drag exists at a time, whatever the
	/// target.
	/// </summary>
	private static Handle _hover = Handle.None;
	private static Handle _drag = Handle.None;
	private static float2 _dragStartMouse;
	private static float4 _dragStartRect;
	private static EditorTarget? _dragTargetRef;
	private static float2 _dragStartPivotUv;
	private static float2 _dragStartAnchorUv;
	private static float2 _dragStartOffsetPixels;
	private static float4 _dragStartRectXYZW;
	private static float2 _dragStartPivotScreen;
	private static float2 _dragStartAnchorScreen;

	public static bool MouseConsumed => _hover != Handle.None || _drag != Handle.None;

	/// <summary>
	/// Call this every frame. A drag lasts while the left button is held and ends on the first
	/// frame it is up. With no target, hover and drag are cleared.
	/// </summary>
	public static void BeginFrame()
	{
		EditorTarget? target = GaugeEditor.CurrentTarget;
		if (target == null) { _hover = Handle.None; _drag = Handle.None; return; }

		// While dragging there is no hit test. The captured handle keeps the drag even when the
		// pointer leaves it.
		if (_drag != Handle.None)
		{
			if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
			{
				EndDrag();
			}
			else
			{
				SetCursor(_drag);
				// Every drag frame is measured from the values captured at the click, not from the
				// previous frame, so deltas never accumulate.
				ApplyDrag(ImGui.GetMousePos());
			}
			return;
		}

		float4 r = target.GetScreenRect();
		float2 pivotScreen = target.GetPivotScreen();
		float2 anchorScreen = target.GetAnchorScreen();
		bool isMulti = target is MultiTarget;
		_hover = HitTest(ImGui.GetMousePos(), r, pivotScreen, anchorScreen, isMulti);
		if (_hover == Handle.None) return;
		SetCursor(_hover);
		if (ImGui.IsMouseClicked(ImGuiMouseButton.Left, false))
		{
			_drag = _hover;
			_dragStartMouse = ImGui.GetMousePos();
			_dragStartRect = r;
			_dragStartPivotScreen = pivotScreen;
			_dragStartAnchorScreen = anchorScreen;
			// Edge, corner and Move drags write to this captured target. Pivot and anchor drags
			// read the current editor selection instead.
			_dragTargetRef = target;
			if (target is MultiTarget mt)
			{
				mt.BeginDrag();
			}
			if (_drag == Handle.Pivot)
			{
				CapturePivotDragStart();
			}
			if (_drag == Handle.Anchor)
			{
				CaptureAnchorDragStart();
			}
		}
	}

	/// <summary>
	/// The checks run in the order rect, then component, then canvas, matching the branches of
	/// ApplyPivotDrag.
	/// </summary>
	private static void CapturePivotDragStart()
	{
		// Capture state needed to convert a screen-space drag delta into the
		// correct coordinate delta for the active selection's pivot field.
		GaugeCanvas? canvas = GaugeEditor.SelectedCanvas;
		GaugeComponent? comp = GaugeEditor.SelectedComponent;
		GaugeRectReference? rect = GaugeEditor.SelectedRect;
		if (canvas == null) return;
		if (rect != null && comp != null)
		{
			_dragStartRectXYZW = new float4((float)rect.X, (float)rect.Y, (float)rect.Z, (float)rect.W);
			return;
		}
		if (comp != null)
		{
			float2 compPixels = canvas.GetPixelsSize();
			_dragStartPivotUv = comp.Pivot.ToUv(compPixels);
			_dragStartOffsetPixels = comp.Offset.ToPixels(compPixels);
			return;
		}
		_dragStartPivotUv = canvas.Pivot.ToUv();
		_dragStartOffsetPixels = canvas.Offset.ToPixels();
	}

	private static void CaptureAnchorDragStart()
	{
		GaugeCanvas? canvas = GaugeEditor.SelectedCanvas;
		GaugeComponent? comp = GaugeEditor.SelectedComponent;
		GaugeRectReference? rect = GaugeEditor.SelectedRect;
		if (canvas == null) return;
		if (rect != null && comp != null)
		{
			_dragStartRectXYZW = new float4((float)rect.X, (float)rect.Y, (float)rect.Z, (float)rect.W);
			return;
		}
		if (comp != null)
		{
			float2 compPixels = canvas.GetPixelsSize();
			_dragStartAnchorUv = comp.Anchor.ToUv(compPixels);
			_dragStartOffsetPixels = comp.Offset.ToPixels(compPixels);
			return;
		}
		// A canvas anchor is a UV of the window size, while its offset is read with the
		// no-argument ToPixels.
		int2 windowSize = Program.GetWindow().Size;
		float2 windowPixels = float2.Unpack(windowSize);
		_dragStartAnchorUv = canvas.Anchor.ToUv(windowPixels);
		_dragStartOffsetPixels = canvas.Offset.ToPixels();
	}

	private static void EndDrag()
	{
		// A canvas is flagged for resize only once, when the drag ends, not on every drag frame.
		if (_dragTargetRef is CanvasTarget ct) ct.Canvas.NeedsResize = true;
		_drag = Handle.None;
		_dragTargetRef = null;
	}

	public static void Draw()
	{
		EditorTarget? target = GaugeEditor.CurrentTarget;
		if (target == null) return;
		float4 r = target.GetScreenRect();
		ImDrawListPtr drawList = ImGui.GetForegroundDrawList(default);

		if (GaugeEditor.ShowMove)
		{
			DrawHandle(drawList, HandleCenter(r, Handle.NW), Handle.NW);
			DrawHandle(drawList, HandleCenter(r, Handle.N), Handle.N);
			DrawHandle(drawList, HandleCenter(r, Handle.NE), Handle.NE);
			DrawHandle(drawList, HandleCenter(r, Handle.E), Handle.E);
			DrawHandle(drawList, HandleCenter(r, Handle.SE), Handle.SE);
			DrawHandle(drawList, HandleCenter(r, Handle.S), Handle.S);
			DrawHandle(drawList, HandleCenter(r, Handle.SW), Handle.SW);
			DrawHandle(drawList, HandleCenter(r, Handle.W), Handle.W);
		}

		// Aggregate target stays on the bounding-box UI — Pivot/Anchor handles
		// would be ambiguous across heterogeneous children.
		if (target is MultiTarget) return;

		// Pivot and anchor handles of a rect are drawn gray. Dragging either one still moves the
		// whole rect.
		bool isRect = target is RectTarget;
		if (GaugeEditor.ShowPivot)
		{
			DrawPivotHandle(drawList, target.GetPivotScreen(), isRect);
		}
		if (GaugeEditor.ShowAnchor)
		{
			DrawAnchorHandle(drawList, target.GetAnchorScreen(), isRect);
		}
	}

	private static void DrawPivotHandle(ImDrawListPtr drawList, float2 center, bool disabled)
	{
		byte4 fill = disabled ? Color.Gray.AsByte4 : Color.White.AsByte4;
		byte4 color = (_hover == Handle.Pivot || _drag == Handle.Pivot)
			? Color.Magenta.AsByte4
			: fill;
		drawList.AddCircleFilled(center, PIVOT_HANDLE_RADIUS, (ImColor8)color, 0);
		drawList.AddCircle(center, PIVOT_HANDLE_RADIUS, (ImColor8)Color.Black.AsByte4, 0, 1.0f);
	}

	private static void DrawAnchorHandle(ImDrawListPtr drawList, float2 center, bool disabled)
	{
		byte4 fill = disabled ? Color.Gray.AsByte4 : Color.White.AsByte4;
		byte4 color = (_hover == Handle.Anchor || _drag == Handle.Anchor)
			? Color.Magenta.AsByte4
			: fill;
		// Up-pointing triangle (apex at top, base at bottom).
		float2 apex = new(center.X, center.Y - ANCHOR_HANDLE_RADIUS);
		// 0.866 and 0.5 are cos 30° and sin 30°, so all three vertices lie on a circle of radius 7
		// and form an equilateral triangle.
		float2 baseLeft = new(center.X - ANCHOR_HANDLE_RADIUS * 0.866f, center.Y + ANCHOR_HANDLE_RADIUS * 0.5f);
		float2 baseRight = new(center.X + ANCHOR_HANDLE_RADIUS * 0.866f, center.Y + ANCHOR_HANDLE_RADIUS * 0.5f);
		drawList.AddTriangleFilled(apex, baseLeft, baseRight, (ImColor8)color);
		drawList.AddTriangle(apex, baseLeft, baseRight, (ImColor8)Color.Black.AsByte4, 1.0f);
	}

	/// <summary>
	/// The handle under the mouse, among those Draw shows: the anchor, then the pivot (drawn over
	/// the rest, and neither for a multi-selection), then the eight resize handles, each hit
	/// within its box plus padding, then Move anywhere inside the rect.
	/// </summary>
	private static Handle HitTest(float2 mouse, float4 r, float2 pivotScreen, float2 anchorScreen, bool isMulti)
	{
		if (!isMulti)
		{
			if (GaugeEditor.ShowAnchor && (mouse - anchorScreen).Length() <= ANCHOR_HANDLE_RADIUS + HANDLE_HIT_PADDING)
				return Handle.Anchor;
			if (GaugeEditor.ShowPivot && (mouse - pivotScreen).Length() <= PIVOT_HANDLE_RADIUS + HANDLE_HIT_PADDING)
				return Handle.Pivot;
		}

		if (!GaugeEditor.ShowMove) return Handle.None;

		const float reach = HANDLE_HALF_SIZE + HANDLE_HIT_PADDING;
		ReadOnlySpan<Handle> handles = [Handle.NW, Handle.NE, Handle.SE, Handle.SW, Handle.N, Handle.E, Handle.S, Handle.W];
		foreach (var h in handles)
		{
			float2 center = HandleCenter(r, h);
			if (MathF.Abs(mouse.X - center.X) <= reach && MathF.Abs(mouse.Y - center.Y) <= reach)
				return h;
		}

		bool inside = mouse.X >= r.X && mouse.X <= r.Z && mouse.Y >= r.Y && mouse.Y <= r.W;
		return inside ? Handle.Move : Handle.None;
	}

	private static float2 HandleCenter(float4 r, Handle h)
	{
		float
			mx = (r.X + r.Z) * 0.5f,
			my = (r.Y + r.W) * 0.5f;
		return h switch
		{
			Handle.NW => new float2(r.X, r.Y),
			Handle.N => new float2(mx, r.Y),
			Handle.NE => new float2(r.Z, r.Y),
			Handle.E => new float2(r.Z, my),
			Handle.SE => new float2(r.Z, r.W),
			Handle.S => new float2(mx, r.W),
			Handle.SW => new float2(r.X, r.W),
			Handle.W => new float2(r.X, my),
			_ => new float2(mx, my),
		};
	}

	private static void SetCursor(Handle h)
	{
		ImGuiMouseCursor cursor = h switch
		{
			Handle.NW or Handle.SE => ImGuiMouseCursor.ResizeNwse,
			Handle.NE or Handle.SW => ImGuiMouseCursor.ResizeNesw,
			Handle.N or Handle.S => ImGuiMouseCursor.ResizeNs,
			Handle.W or Handle.E => ImGuiMouseCursor.ResizeEw,
			Handle.Move => ImGuiMouseCursor.ResizeAll,
			Handle.Pivot => ImGuiMouseCursor.Hand,
			Handle.Anchor => ImGuiMouseCursor.Hand,
			_ => ImGuiMouseCursor.Arrow,
		};
		ImGui.SetMouseCursor(cursor);
	}

	private static void DrawHandle(ImDrawListPtr drawList, float2 center, Handle h)
	{
		float2 half = new(HANDLE_HALF_SIZE);
		byte4 color = (h == _hover || h == _drag) ? Color.Magenta.AsByte4 : Color.White.AsByte4;
		drawList.AddRectFilled(center - half, center + half, (ImColor8)color, 0.0f, 0);
		drawList.AddRect(center - half, center + half, (ImColor8)Color.Black.AsByte4, 0.0f, 0, 1.0f);
	}

	private static void ApplyDrag(float2 mouse)
	{
		if (_drag == Handle.Pivot)
		{
			ApplyPivotDrag(mouse);
			return;
		}
		if (_drag == Handle.Anchor)
		{
			ApplyAnchorDrag(mouse);
			return;
		}
		float2 delta = mouse - _dragStartMouse;
		bool shift = ImGui.GetIO().KeyShift;
		float4 newRect = _dragStartRect; // x=left,y=top,z=right,w=bottom in screen pixels
		switch (_drag)
		{
			case Handle.NW: newRect.X += delta.X; newRect.Y += delta.Y; break;
			case Handle.N: newRect.Y += delta.Y; break;
			case Handle.NE: newRect.Z += delta.X; newRect.Y += delta.Y; break;
			case Handle.E: newRect.Z += delta.X; break;
			case Handle.SE: newRect.Z += delta.X; newRect.W += delta.Y; break;
			case Handle.S: newRect.W += delta.Y; break;
			case Handle.SW: newRect.X += delta.X; newRect.W += delta.Y; break;
			case Handle.W: newRect.X += delta.X; break;
			case Handle.Move:
			{
				float dxd = delta.X;
				float dyd = delta.Y;
				if (shift)
				{
					// Constrain to dominant axis.
					if (MathF.Abs(dxd) >= MathF.Abs(dyd)) dyd = 0.0f; else dxd = 0.0f;
				}
				newRect.X += dxd; newRect.Z += dxd; newRect.Y += dyd; newRect.W += dyd;
				break;
			}
		}
		// Aspect-ratio lock applies only to corner handles, not edges/Move.
		// Keeps the dominant axis length and derives the other from start ratio.
		bool lockAspect = shift
			&& (_drag == Handle.NW || _drag == Handle.NE || _drag == Handle.SW || _drag == Handle.SE);
		if (lockAspect)
		{
			float startW = _dragStartRect.Z - _dragStartRect.X;
			float startH = _dragStartRect.W - _dragStartRect.Y;
			// A start rect with zero width or height skips the lock instead of dividing by zero.
			if (startW > 0.0f && startH > 0.0f)
			{
				float ratio = startW / startH;
				float newW = newRect.Z - newRect.X;
				float newH = newRect.W - newRect.Y;
				// For example, start 100x50 (ratio 2) dragged to 130x55 gives xGrow 0.3 and yGrow
				// 0.1. Width 130 is kept and height becomes 65. The corner opposite the handle
				// stays fixed.
				float xGrow = MathF.Abs(newW - startW) / startW;
				float yGrow = MathF.Abs(newH - startH) / startH;
				if (xGrow >= yGrow) newH = newW / ratio;
				else newW = newH * ratio;
				newRect = _drag switch
				{
					Handle.NW => new float4(_dragStartRect.Z - newW, _dragStartRect.W - newH, _dragStartRect.Z, _dragStartRect.W),
					Handle.NE => new float4(_dragStartRect.X, _dragStartRect.W - newH, _dragStartRect.X + newW, _dragStartRect.W),
					Handle.SE => new float4(_dragStartRect.X, _dragStartRect.Y, _dragStartRect.X + newW, _dragStartRect.Y + newH),
					Handle.SW => new float4(_dragStartRect.Z - newW, _dragStartRect.Y, _dragStartRect.Z, _dragStartRect.Y + newH),
					_ => newRect,
				};
			}
		}
		// Snapping runs after the aspect lock, so a snapped edge can move off the locked ratio.
		SnapNewRect(ref newRect, _drag);
		// The 2 px minimum always moves the right or bottom edge. Dragging W past the right edge
		// therefore pushes the right edge along with it.
		if (newRect.Z - newRect.X < 2.0f) newRect.Z = newRect.X + 2.0f;
		if (newRect.W - newRect.Y < 2.0f) newRect.W = newRect.Y + 2.0f;
		_dragTargetRef?.ApplyScreenRect(newRect);
	}

	private static void SnapNewRect(ref float4 r, Handle h)
	{
		// Grid is GLOBAL (no parent coupling). Snap the edge being resized to
		// the nearest grid line; Move drags snap the pivot position.
		if (GaugeEditor.GridSnap <= 0) return;
		switch (h)
		{
			case Handle.Move:
			{
				// Pivot's offset from the rect's top-left at drag start.
				float pivotOffX = _dragStartPivotScreen.X - _dragStartRect.X;
				float pivotOffY = _dragStartPivotScreen.Y - _dragStartRect.Y;
				float sx = GaugeEditor.SnapToGrid(r.X + pivotOffX) - (r.X + pivotOffX);
				float sy = GaugeEditor.SnapToGrid(r.Y + pivotOffY) - (r.Y + pivotOffY);
				r.X += sx; r.Z += sx; r.Y += sy; r.W += sy;
				return;
			}
			case Handle.NW: r.X = GaugeEditor.SnapToGrid(r.X); r.Y = GaugeEditor.SnapToGrid(r.Y); break;
			case Handle.N: r.Y = GaugeEditor.SnapToGrid(r.Y); break;
			case Handle.NE: r.Z = GaugeEditor.SnapToGrid(r.Z); r.Y = GaugeEditor.SnapToGrid(r.Y); break;
			case Handle.E: r.Z = GaugeEditor.SnapToGrid(r.Z); break;
			case Handle.SE: r.Z = GaugeEditor.SnapToGrid(r.Z); r.W = GaugeEditor.SnapToGrid(r.W); break;
			case Handle.S: r.W = GaugeEditor.SnapToGrid(r.W); break;
			case Handle.SW: r.X = GaugeEditor.SnapToGrid(r.X); r.W = GaugeEditor.SnapToGrid(r.W); break;
			case Handle.W: r.X = GaugeEditor.SnapToGrid(r.X); break;
		}
	}

	// Snap a screen-space handle delta so its result lands on the nearest grid
	// line.
	private static float2 SnapHandleDelta(float2 rawDelta, float2 startScreen)
	{
		if (GaugeEditor.GridSnap <= 0) return rawDelta;
		// The absolute handle position is snapped, not the delta, so the handle lands on a grid
		// line even when its start point was off-grid.
		return GaugeEditor.SnapToGrid(startScreen + rawDelta) - startScreen;
	}

	private static void ApplyPivotDrag(float2 mouse)
	{
		GaugeCanvas? canvas = GaugeEditor.SelectedCanvas;
		GaugeComponent? comp = GaugeEditor.SelectedComponent;
		GaugeRectReference? rect = GaugeEditor.SelectedRect;
		if (canvas == null) return;

		// Convert screen delta into the active selection's local UV space by
		// dividing by the parent canvas pixel size (or the component's render
		// size when the selection is a Rect or a Component).
		float2 delta = SnapHandleDelta(mouse - _dragStartMouse, _dragStartPivotScreen);

		// A rect is edited only when a component is selected too. A rect without a component falls
		// through to the canvas branch.
		if (rect != null && comp != null)
		{
			float2 compPixels = canvas.GetPixelsSize();
			if (compPixels.X <= 0.0f || compPixels.Y <= 0.0f) return;
			// Render size is canvas pixels times the component's Size UV. For example, 800x600
			// with Size (0.5, 0.25) gives 400x150, so a 40 px drag becomes 0.1 UV in X.
			float2 renderSize = compPixels * comp.Size.ToUv(compPixels);
			if (renderSize.X <= 0.0f || renderSize.Y <= 0.0f) return;
			// All four edges shift by the same UV delta, so the rect moves without resizing.
			float2 uvDelta = delta / renderSize;
			rect.X = _dragStartRectXYZW.X + uvDelta.X;
			rect.Z = _dragStartRectXYZW.Z + uvDelta.X;
			rect.Y = _dragStartRectXYZW.Y + uvDelta.Y;
			rect.W = _dragStartRectXYZW.W + uvDelta.Y;
			// NaN clears the Width/Height override, as in RectTarget.ApplyScreenRect.
			rect.Width = double.NaN;
			rect.Height = double.NaN;
			rect.UpdateCache();
			// Live instance has captured the old x/y/z/w — push the new ones
			// or the visible shape stays at the rect's authored position.
			int rectIdx = comp.Rects.IndexOf(rect);
			if (rectIdx >= 0) comp.UpdateRectInstance(rect, rectIdx);
		}
		else if (comp != null)
		{
			float2 compPixels = canvas.GetPixelsSize();
			if (compPixels.X <= 0.0f || compPixels.Y <= 0.0f) return;
			float2 compRenderSize = compPixels * comp.Size.ToUv(compPixels);
			if (compRenderSize.X <= 0.0f || compRenderSize.Y <= 0.0f) return;
			// Pivot and offset both move by the same delta. Pivot is in component render UVs,
			// while offset is stored as a fraction of canvas pixels.
			float2 pivotUv = _dragStartPivotUv + delta / compRenderSize;
			float2 offsetPixels = _dragStartOffsetPixels + delta;
			float2 offsetUv = offsetPixels / compPixels;
			comp.Pivot = new UvReference(pivotUv.X, pivotUv.Y);
			comp.Offset = new UvReference(offsetUv.X, offsetUv.Y);
			comp.Pivot.OnDataLoad(Mod.Empty);
			comp.Offset.OnDataLoad(Mod.Empty);
		}
		else
		{
			float2 canvasPixels = canvas.GetPixelsSize();
			if (canvasPixels.X <= 0.0f || canvasPixels.Y <= 0.0f) return;
			float2 pivotUv = _dragStartPivotUv + delta / canvasPixels;
			float2 offsetPixels = _dragStartOffsetPixels + delta;
			// Canvas offsets go through ScreenReference.PixelsToUv, not a division by the canvas
			// size as for components.
			float2 offsetUv = ScreenReference.PixelsToUv(offsetPixels);
			canvas.Pivot = new UvReference(pivotUv.X, pivotUv.Y);
			canvas.Offset = new UvReference(offsetUv.X, offsetUv.Y);
			canvas.Pivot.OnDataLoad(Mod.Empty);
			canvas.Offset.OnDataLoad(Mod.Empty);
			// Reload the canvas and rebuild its transform so the new
			// Pivot/Offset take effect.
			canvas.OnDataLoad(Mod.Empty);
			canvas.EditorRebuildTransform();
			// Mark the editor window dirty so the move shows up.
			canvas.MarkEditorWindowDirty();
		}
	}

	private static void ApplyAnchorDrag(float2 mouse)
	{
		// Anchor is the parent's UV origin in the parent's local pixel frame.
		// On CanvasTarget the parent is the window; on ComponentTarget the
		// parent is the canvas; on RectTarget the rect is moved in the
		// component's UV frame (same math as the pivot drag).
		GaugeCanvas? canvas = GaugeEditor.SelectedCanvas;
		GaugeComponent? comp = GaugeEditor.SelectedComponent;
		GaugeRectReference? rect = GaugeEditor.SelectedRect;
		if (canvas == null) return;

		float2 delta = SnapHandleDelta(mouse - _dragStartMouse, _dragStartAnchorScreen);

		if (rect != null && comp != null)
		{
			// Dragging the anchor moves the rect in the component's UV frame —
			// same as moving the rect origin.
			float2 compPixels = canvas.GetPixelsSize();
			if (compPixels.X <= 0.0f || compPixels.Y <= 0.0f) return;
			float2 renderSize = compPixels * comp.Size.ToUv(compPixels);
			if (renderSize.X <= 0.0f || renderSize.Y <= 0.0f) return;
			float2 uvDelta = delta / renderSize;
			rect.X = _dragStartRectXYZW.X + uvDelta.X;
			rect.Z = _dragStartRectXYZW.Z + uvDelta.X;
			rect.Y = _dragStartRectXYZW.Y + uvDelta.Y;
			rect.W = _dragStartRectXYZW.W + uvDelta.Y;
			rect.Width = double.NaN;
			rect.Height = double.NaN;
			rect.UpdateCache();
			// Live instance has captured the old x/y/z/w — push the new ones
			// or the visible shape stays at the rect's authored position.
			int rectIdx = comp.Rects.IndexOf(rect);
			if (rectIdx >= 0) comp.UpdateRectInstance(rect, rectIdx);
		}
		else if (comp != null)
		{
			float2 compPixels = canvas.GetPixelsSize();
			if (compPixels.X <= 0.0f || compPixels.Y <= 0.0f) return;
			// A component anchor moves in canvas UVs, not render-size UVs. For example, 40 px on
			// an 800 px wide canvas is 0.05.
			float2 anchorUv = _dragStartAnchorUv + delta / compPixels;
			// Compensate the offset in the opposite direction so the rect
			// stays put while the anchor moves.
			float2 offsetPixels = _dragStartOffsetPixels - delta;
			float2 offsetUv = offsetPixels / compPixels;
			comp.Anchor = new UvReference(anchorUv.X, anchorUv.Y);
			comp.Offset = new UvReference(offsetUv.X, offsetUv.Y);
			comp.Anchor.OnDataLoad(Mod.Empty);
			comp.Offset.OnDataLoad(Mod.Empty);
		}
		else
		{
			int2 windowSize = Program.GetWindow().Size;
			float2 windowPixels = float2.Unpack(windowSize);
			if (windowPixels.X <= 0.0f || windowPixels.Y <= 0.0f) return;
			float2 anchorUv = _dragStartAnchorUv + delta / windowPixels;
			// As for components, the offset moves opposite to the anchor so the canvas stays in
			// place on screen.
			float2 offsetPixels = _dragStartOffsetPixels - delta;
			float2 offsetUv = ScreenReference.PixelsToUv(offsetPixels);
			canvas.Anchor = new UvReference(anchorUv.X, anchorUv.Y);
			canvas.Offset = new UvReference(offsetUv.X, offsetUv.Y);
			canvas.Anchor.OnDataLoad(Mod.Empty);
			canvas.Offset.OnDataLoad(Mod.Empty);
			// Same refresh path as the pivot drag.
			canvas.OnDataLoad(Mod.Empty);
			canvas.EditorRebuildTransform();
			canvas.MarkEditorWindowDirty();
		}
	}
}

} // namespace DORDEREN
