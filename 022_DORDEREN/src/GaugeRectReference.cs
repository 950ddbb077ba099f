/*
 * Holds a rectangle whose corners are stored in X, Y (min) and Z, W (max) as fractions of a parent
 * area. It gives each loaded instance a numbered debug title, tests whether a local UV point lies
 * inside, and draws its outline on the ImGui foreground layer.
 */
namespace DORDEREN;

using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using System.Xml.Serialization;

public class GaugeRectReference : Vector4Reference
{
    [XmlElement("Tooltip")]
    public StringReference Tooltip;

    [XmlIgnore]
    string _debugTitle = string.Empty;
    private static  int _nextId=0;
    public virtual string ClassName { get => "Rect"; }
    public override void OnDataLoad(Mod mod)
	{
		base.OnDataLoad(mod);
		// _nextId is static, so the counter is shared by every instance and keeps rising across
		// loads, giving titles such as GaugeRectReference_1 and GaugeRectReference_2.
		_nextId++;
		_debugTitle = $"{nameof(GaugeRectReference)}_{_nextId}";
	}

    public virtual uint4 PackData0() => uint4.Zero;
    public virtual uint4 PackData1() => uint4.Zero;

    /// <summary>Local hit-test against the rect's min (X, Y) and max (Z, W) corners.</summary>
    public bool Contains(float2 localUv)
    {
        // The bounds are inclusive, so a point lying exactly on an edge counts as inside.
        var min = new double2(X, Y);
        var max = new double2(Z, W);
        return localUv.X >= min.X && localUv.X <= max.X
            && localUv.Y >= min.Y && localUv.Y <= max.Y;
    }

    public void DrawBounds(float2 parentTopLeft, float2 size)
    {
        var dl = ImGui.GetForegroundDrawList();
        // The fractional corners are scaled by size and offset by the parent: a parent at (100,50)
        // of size (200,100) with X=0.25 puts the left edge at 100+200*0.25=150.
        var rectTopLeft = parentTopLeft + size * new float2((float)X, (float)Y);
        var rectBottomRight = parentTopLeft + size * new float2((float)Z, (float)W);
        var rect = new float4(rectTopLeft.X, rectTopLeft.Y, rectBottomRight.X, rectBottomRight.Y);
        ImGuiHelper.DrawRect(dl, rect, Color.Yellow.AsByte4, false);
    }
}
