using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN;

/// <summary>
/// Holds zoom and pan for a map view.
/// </summary>
public class GenericImGuiViewport
{
    private float2 _dragStartTexCoord;

    /// <summary>
    /// Restores zoom 1 and zero pan.
    /// </summary>
    public void ResetView() { _zoom = 1f; _pan = float2.Zero; }
    public float GetZoom() => _zoom;
    public float2 GetPan() => _pan;

    private float _zoom = 1f;
    private float2 _pan = float2.Zero;
    private bool _dragging = false;
    private float2 _prevBaseSize = float2.Zero;

    private const float ZOOM_STEP = 1.25f;
    private const float MAX_ZOOM = 64f;

    /// <summary>
    /// Over the area of the given size at the cursor, the mouse wheel zooms about the texel under
    /// the mouse and a left drag pans; the view never leaves the texture. Gives the texture window
    /// to draw the image with, and lays out nothing itself.
    /// </summary>
    public void CreateDraggableZoomableViewport(float2 size, out float2 uv0, out float2 uv1)
    {
        var min = ImGui.GetCursorScreenPos();
        var mouseOffset = (ImGui.GetMousePos() - min) / size;
        var hovered = ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(min, min + size, true);
        var visible = float2.One / _zoom;

        var wheel = ImGui.GetIO().MouseWheel;
        if (hovered && wheel != 0f)
        {
            var mouseUv = _pan + mouseOffset * visible;
            _zoom = Math.Clamp(_zoom * MathF.Pow(ZOOM_STEP, wheel), 1f, MAX_ZOOM);
            visible = float2.One / _zoom;
            _pan = mouseUv - mouseOffset * visible;
        }

        if (hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
        {
            _dragging = true;
            _dragStartTexCoord = _pan + mouseOffset * visible;
        }
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
            _dragging = false;
        // The texel grabbed at the start of the drag stays under the mouse.
        if (_dragging)
            _pan = _dragStartTexCoord - mouseOffset * visible;

        _pan = float2.Clamp(_pan, float2.Zero, float2.One - visible);
        uv0 = _pan;
        uv1 = _pan + visible;
    }
}
