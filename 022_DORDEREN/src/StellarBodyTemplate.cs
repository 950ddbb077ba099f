/*
 * Describes a star as XML template data and builds the runtime star from it. The template supplies
 * defaults for color, mass, radius and light color that XML may override, and OnDataLoad resolves
 * each reference and hands the Id to the space-weather settings. CreateInto makes a StellarBody,
 * which sits at the origin of the ecliptic frame with zero velocity, identity rotations for all
 * its frames, no spin and an unlimited sphere of influence. The star owns the list of its
 * orbiters, and orbit-view drawing and tree output recurse into those that are Astronomical.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class StellarBodyTemplate : AstronomicalTemplate
{
    [XmlElement("Color")]
    public ColorRgbReference ColorRgb;
    [XmlElement("Mass")]
    public MassReference Mass;
    [XmlElement("MeanRadius")]
    public DistanceReference MeanRadius;
    [XmlElement("Sunlight")]
    public ColorRgbReference LightColorRgb;
    /// <summary>
    /// A star whose XML omits it keeps the defaults: a quiet wind with no cycle and no eruptions.
    /// </summary>
    [XmlElement("SpaceWeather")]
    public SpaceWeather SpaceWeather = new();

    public
        StellarBodyTemplate() : base()
    {
        // Gray body color and white light are the fallbacks when XML leaves Color or Sunlight out.
        ColorRgb = new(Ellatix.Numerics.Color.Gray);
        Mass = new MassReference();
        MeanRadius = new DistanceReference();
        LightColorRgb = new(Ellatix.Numerics.Color.White);
    }

    public override void
        OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        ColorRgb.OnDataLoad(mod);
        Mass.OnDataLoad(mod);
        MeanRadius.OnDataLoad(mod);
        LightColorRgb.OnDataLoad(mod);
        SpaceWeather.OnDataLoad(mod, Id);
    }

    public override void
        ToConsole()
    {
        var bodyNode = TreeString.Node($"StellarBodyTemplate {Id}", null);
        bodyNode.ToConsole();
    }

    /// <summary>
    /// The parent argument is not used.
    /// </summary>
    public override StellarBody
        CreateInto(CelestialSystem celestialSystem, IParentBody _parent, string id = "")
        => new StellarBody(celestialSystem, this, id);

    public override TableString.Row
        ToRow()
        => TableString.Row.Create(["Star", Id]);
}

public class StellarBody
    : Astronomical, IParentBody
{
    private const string TYPE_NAME = "StellarBody";
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly StellarBodyTemplate _bodyTemplate;
    private readonly double _meanRadius;
    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Always;
    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Always;
    public override StellarBodyTemplate BodyTemplate => _bodyTemplate;

    /// <summary>
    /// HasChildren and the IParentBody view both read this same list, while only Astronomical
    /// entries are drawn or added to trees.
    /// </summary>
    public List<IOrbiter> Children = new();

    public StellarBody(CelestialSystem system, StellarBodyTemplate bodyTemplate, string id = "")
        : base(system, bodyTemplate, id, true)
    {
        _bodyTemplate = bodyTemplate;
        // Radius and mass are stored as numbers when the body is built, so later template changes
        // do not reach this instance.
        _meanRadius = bodyTemplate.MeanRadius;
        Mass = bodyTemplate.Mass;
        var c = bodyTemplate.ColorRgb.Value.AsByte4;
        // Alpha 0x33 is 51 of 255, about 20% opacity, for the sphere-of-influence tint.
        c.A = 0x33;
        SoiColor = c;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetPositionEcl()
        => double3.Zero;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetVelocityEcl()
        => double3.Zero;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetOrb2Cci()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCci2Orb()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCci2Cce()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCce2Cci()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCcf2Cce()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCce2Ccf()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCcf2Cci()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCci2Ccf()
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCcf2Cci(UniverseTime gameTime)
        => doubleQuat.Identity;

    /// <summary>
    /// The inverse overloads are derived from their forward rotation, so changing a forward method
    /// changes its inverse too.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCci2Ccf(UniverseTime gameTime)
        => QuaternionEx.Inverse(GetCcf2Cci(gameTime));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCcf2Cce(UniverseTime gameTime)
        => doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCce2Ccf(UniverseTime gameTime)
        => QuaternionEx.Inverse(GetCcf2Cce(gameTime));

    public bool ShowSphereOfInfluence { get; set; }
    public double SphereOfInfluence => double.PositiveInfinity;
    public byte4 SoiColor { get; protected set; }

    public double GetAngularVelocity() => 0;
    List<IOrbiter> IParentBody.Children => Children;
    public bool HasChildren() => Children.Count > 0;

    public override void
        UpdatePerFrameData()
    {
    }
    protected override void
        AppendAttributesTo(TreeString tree)
    {
    }

    public override string
        Class => TYPE_NAME;
    public float3
        GetColor()
        => BodyTemplate.ColorRgb.Value;
    public override double
        MeanRadius => _meanRadius;

    public override doubleQuat GetBodyFixed2Ecl()
        => doubleQuat.Identity;
    public override double3 GetBodyRates()
        => double3.Zero;
    public double Mass { get; protected set; }

    public uint Rank => 0;

    public override void
        DrawAxes(Viewport inViewport)
    {
    }

    public override bool
        OnDrawUi(Viewport inViewport)
        => DrawUi(inViewport);

    public override void OnPreRender(Viewport inViewport) => PrepareTechniques(inViewport);

    /// <summary>
    /// A star orbits nothing, so it has no orbit line.
    /// </summary>
    public override void AddLineInstances(Viewport inViewport)
    {
    }

    /// <summary>
    /// Lists the star as a menu item. While it is hovered, a middle click makes the hovered camera
    /// follow it and passes along the Ctrl state. Astronomical children are drawn indented beneath
    /// it.
    /// </summary>
    public override void
        DrawOrbitView()
    {
        ImGui.MenuItem(Id);

        if (ImGuiDorderenEx.IsItemHovered())
        {
            if (ImGui.IsMouseClicked(ImGuiMouseButton.Middle))
            {
                DefaultCategory.Log.Info($"following celestial '{Id}'");

                Program.GetHoveredCamera()?.SetFollow(this, ImGui.GetIO().KeyCtrl, true);
            }
        }

        ImGui.Indent(0);
        foreach (IOrbiter child in Children)
        {
            if (child is Astronomical a)
                a.DrawOrbitView();
        }
        ImGui.Unindent(0);
    }
    public override void
        ToConsole()
    {
        var bodyNode = TreeString.Node($"StellarBody '{Id}'", null);
        var orbitNode = TreeString.Node("Orbit", bodyNode);
        AppendAttributesTo(bodyNode);
        bodyNode.ToConsole();
    }

    /// <summary>
    /// Adds this body's node through the base class, then attaches each Astronomical child under
    /// it, so the tree mirrors the orbit hierarchy.
    /// </summary>
    public override TreeString
        AppendTo(TreeString tree)
    {
        var root = base.AppendTo(tree);
        foreach (IOrbiter c in Children)
        {
            if (c is Astronomical a)
                a.AppendTo(root);
        }
        return root;
    }
}
