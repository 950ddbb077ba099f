using Ellatix.Numerics;
using System;
using System.Numerics;
using System.Collections.Generic;

namespace DORDEREN
{
	/// <summary>
	/// The only rows shown are these layout constants and reusable per-row buffers, so the
	/// row-to-height arithmetic is not visible here. Keep the header reserve, the margins and
	/// MAX_VISIBLE_ROWS consistent with the authored six-row canvas.
	/// </summary>
	public static class ResourcesPanel
	{
		// The canvas is authored to fit its longest substance list (6 accumulators).
		// A craft carries fewer substances, so once the visible rows are known the
		// canvas is shortened to the bottom of the last one instead of leaving a
		// band of empty panel.
		private const float SIDE_MARGIN_PX = 6f;
		private const float HEADER_RESERVED_PX = 52f;
		private const float BOTTOM_MARGIN_PX = 8f;
		private const float ROW_HEIGHT_MULTIPLIER = 1.8f;
		private const int MAX_VISIBLE_ROWS = 6;

		// The header label is authored for a canvas of this UV height. Its position and
		// height are rescaled by the canvas height so it keeps the same on-screen size
		// when the canvas is resized.
		private const float HEADER_LABEL_REFERENCE_CANVAS_HEIGHT_UV = 0.106667f;
		private const float HEADER_LABEL_AUTHORED_Y = 0.03f;
		private const float HEADER_LABEL_AUTHORED_HEIGHT = 0.146f;

		/// <summary>
		/// Only a canvas sized by a UvReference is resized. Any other size kind is left as
		/// authored.
		/// </summary>
		private static void ResizeCanvasToHeight(GaugeCanvas canvas, float heightPixels)
		{
			if (canvas.Size is not UvReference size)
				return;

			var heightUv = ScreenReference.PixelsToUv(new float2(0f, heightPixels)).Y;
			// A change of 0.0001 UV or less is ignored, so an unchanged height does not rebuild
			// and re-cache the transform.
			if (MathF.Abs((float)size.Y - heightUv) <= 0.0001f)
				return;

			canvas.Size = new UvReference((float)size.X, heightUv) { Locked = true };
			// The new size reference is loaded before the canvas that holds it, and both are
			// loaded before the transform is rebuilt and cached.
			canvas.Size.OnDataLoad(Mod.Empty);
			canvas.OnDataLoad(Mod.Empty);
			canvas.MarkDirty();
			canvas.EditorRebuildTransform();
			canvas.CacheTransform();
			canvas.MarkEditorWindowDirty();
		}

		private static void KeepHeaderLabelSizeConstant(GaugeCanvas canvas)
		{
			if (canvas.Size is not UvReference size || size.Y <= 0.0)
				return;

			// A canvas of 0.213334 UV gives a scale of 0.5, so the label goes to Y 0.015 with
			// height 0.073. Labels other than "RESOURCES" in "Labels" are left alone.
			var scale = HEADER_LABEL_REFERENCE_CANVAS_HEIGHT_UV / (float)size.Y;
			foreach (var component in canvas.Components)
			{
				if (component.Name != "Labels")
					continue;

				foreach (var rectReference in component.Rects)
				{
					if (rectReference is not GaugeLabelReference label || label.Label != "RESOURCES")
						continue;

					label.Y = HEADER_LABEL_AUTHORED_Y * scale;
					label.Height = HEADER_LABEL_AUTHORED_HEIGHT * scale;
					label.OnDataLoad(Mod.Empty);
				}
			}
		}

		private static readonly List<SubstancePhase> _phases = new();
		private static readonly List<float> _storedMass = new();
		private static readonly List<float> _storedVolume = new();
		private static readonly List<float> _capacityVolume = new();
	}
}
