using Ellatix.Numerics;
using ImGuiNET;
using DORDEREN;
using System.Numerics;

namespace DORDEREN;

public class PlanetMapPoiDisplay
{
    /// <summary>
    /// Static, so every instance shares one drag state.
    /// </summary>
    private static bool _dragging = false;
    private float2 _dragStartTexCoord;
    private float _zoom = 1f;
    private float2 _pan = float2.Zero;
    private float2 _lastMouseUv = float2.Zero;
    private float2 _prevBaseSize = float2.Zero;
}
