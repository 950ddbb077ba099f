using Ellatix.Numerics;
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

    private const float ZOOM_STEP = 1.25f;
    private const float MAX_ZOOM = 64f;
    private static readonly ImColor8 PoiColor = 0xFF00FFFFu;

    /// <summary>
    /// Shows the texture as a longitude/latitude map, 2:1 and as wide as the window, with the point
    /// of interest and its radius (in km) circled. The wheel zooms about the mouse and a right drag
    /// pans; a left click or drag puts the point under the mouse and sets needsUpdate. A texture
    /// without an ImGui binding is asked for one, and the map stays blank until it has it.
    /// </summary>
    public void DrawPlanetTexturePreview(Celestial celestial, TextureReference texture,
        PoiReference location, DoubleReference radiusKm, ref bool needsUpdate)
    {
        var width = ImGui.GetContentRegionAvail().X;
        _prevBaseSize = new float2(width, width / 2f);
        var min = ImGui.GetCursorScreenPos();
        var mouseOffset = (ImGui.GetMousePos() - min) / _prevBaseSize;
        var hovered = ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(min, min + _prevBaseSize, true);
        var visible = float2.One / _zoom;
        if (hovered)
            _lastMouseUv = _pan + mouseOffset * visible;

        var wheel = ImGui.GetIO().MouseWheel;
        if (hovered && wheel != 0f)
        {
            _zoom = Math.Clamp(_zoom * MathF.Pow(ZOOM_STEP, wheel), 1f, MAX_ZOOM);
            visible = float2.One / _zoom;
            _pan = _lastMouseUv - mouseOffset * visible;
        }

        if (hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Right))
        {
            _dragging = true;
            _dragStartTexCoord = _lastMouseUv;
        }
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Right))
            _dragging = false;
        if (_dragging)
            _pan = _dragStartTexCoord - mouseOffset * visible;
        _pan = float2.Clamp(_pan, float2.Zero, float2.One - visible);

        // U runs with longitude from -180° to 180°, V from the north pole down to the south pole.
        if (hovered && ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            var uv = float2.Clamp(_pan + mouseOffset * visible, float2.Zero, float2.One);
            location.Longitude.Radians = (uv.X - 0.5) * 2.0 * Math.PI;
            location.Latitude.Radians = (0.5 - uv.Y) * Math.PI;
            needsUpdate = true;
        }

        if (texture.ImguiTextureRef is ImTextureRef textureRef)
        {
            ImGui.Image(textureRef, _prevBaseSize, _pan, _pan + visible);
        }
        else
        {
            texture.AddToImgui();
            ImGui.Dummy(_prevBaseSize);
        }

        var poiUv = new float2((float)(location.Longitude.Radians / (2.0 * Math.PI) + 0.5), (float)(0.5 - location.Latitude.Radians / Math.PI));
        var poiScreen = min + (poiUv - _pan) / visible * _prevBaseSize;
        // The radius is an arc on the surface, so it spans radius / planet radius radians of
        // longitude at the equator.
        var angularRadius = radiusKm.Value / (celestial.MeanRadius / 1000.0);
        var circleRadius = (float)(angularRadius / (2.0 * Math.PI)) * _prevBaseSize.X * _zoom;
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddCircle(poiScreen, MathF.Max(circleRadius, 2f), PoiColor);
        drawList.AddCircleFilled(poiScreen, 3f, PoiColor);
    }
}
