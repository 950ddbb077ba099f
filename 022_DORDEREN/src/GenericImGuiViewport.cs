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
}
