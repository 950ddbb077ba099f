using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// A vehicle's ground track: the points below it on the body it flies over, taken once a frame
/// and drawn on a longitude/latitude map of that body (east to the right, north up).
/// </summary>
public class GroundTrackWindow : ImGuiWindow
{
    private const int MAX_POINTS = 4096;

    private readonly Vehicle _vehicle;
    /// <summary>Longitude and latitude in radians, oldest first.</summary>
    private readonly List<double2> _track = [];
    private Celestial? _celestial;

    private GroundTrackWindow(Vehicle vehicle) : base(new float2(720f, 360f), lockAspectRatio: true)
    {
        _vehicle = vehicle;
        SetWindowTitle($"{vehicle.Id} Ground Track");
    }

    public static GroundTrackWindow CreateFor(Vehicle vehicle) => new(vehicle);

    /// <summary>
    /// Adds the frame's point below the vehicle, in the body-fixed frame of the celestial; another
    /// celestial starts a new track.
    /// </summary>
    public void RenderGroundTrackMap(CommandBuffer commandBuffer, Celestial celestial, Viewport viewport, int frameIndex)
    {
        if (celestial != _celestial)
        {
            _track.Clear();
            _celestial = celestial;
        }

        var positionCcf = celestial.GetPositionCceFromEcl(_vehicle.GetPositionEcl())
            .Transform(doubleQuat.Concatenate(celestial.GetCce2Cci(), celestial.GetCci2Ccf()));
        var distance = positionCcf.Length();
        if (distance <= 0) return;

        if (_track.Count == MAX_POINTS) _track.RemoveAt(0);
        _track.Add(new double2(Math.Atan2(positionCcf.Y, positionCcf.X), Math.Asin(positionCcf.Z / distance)));
    }

    public override void DrawContent(Viewport viewport)
    {
        var min = ImGui.GetCursorScreenPos();
        var size = ImGui.GetContentRegionAvail();
        var max = min + size;
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddRect(in min, in max, ConsoleStyle.FrameU32);

        var center = min + size * 0.5f;
        drawList.AddLine(new float2(min.X, center.Y), new float2(max.X, center.Y), ConsoleStyle.HairlineU32);
        drawList.AddLine(new float2(center.X, min.Y), new float2(center.X, max.Y), ConsoleStyle.HairlineU32);

        for (var i = 1; i < _track.Count; i++)
        {
            // A step across the antimeridian would draw across the whole map.
            if (Math.Abs(_track[i].X - _track[i - 1].X) > Math.PI) continue;
            drawList.AddLine(ToMap(_track[i - 1]), ToMap(_track[i]), ConsoleStyle.PendingU32, 1.5f);
        }

        if (_track.Count > 0)
            drawList.AddCircleFilled(ToMap(_track[^1]), 4f, ConsoleStyle.TextPrimaryU32);

        ImGui.Dummy(in size);

        float2 ToMap(double2 point) => new(
            center.X + (float)(point.X / Math.PI) * size.X * 0.5f,
            center.Y - (float)(point.Y / (Math.PI * 0.5)) * size.Y * 0.5f);
    }
}
