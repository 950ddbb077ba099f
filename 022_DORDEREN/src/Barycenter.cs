using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A barycenter is a point in space nobody lives on.
/// </summary>
public class Barycenter : Astronomical, IIndependentRoot
{
    private readonly BarycenterTemplate _template;
    private readonly double3 _positionEcl;

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Never;
    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Never;

    /// <summary>
    /// The body's template.
    /// </summary>
    public override BarycenterTemplate BodyTemplate => _template;

    /// <summary>
    /// Initializer.
    /// </summary>
    /// <param name="system">The system we're in.</param>
    /// <param name="bodyTemplate">The barycenter's template.</param>
    /// <param name="id">External data identifier.</param>
    public Barycenter(CelestialSystem system, BarycenterTemplate bodyTemplate, string id = "")
        : base(system, bodyTemplate, id, true)
    {
        _template = bodyTemplate;
        // The position is read once here and never updated, so later changes to the template do
        // not move an existing barycenter.
        _positionEcl = bodyTemplate.Position.Value;
    }

    /// <summary>
    /// Get the ECI position of the body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetPositionEcl()
    {
        return _positionEcl;
    }

    /// <summary>
    /// Get the ECI velocity of the body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetVelocityEcl()
    {
        // A fixed point, so its velocity is always zero and its position never changes with time.
        return double3.Zero;
    }

    /// <summary>
    /// The barycenter neither rotates nor has an orbit, so every frame conversion is the identity,
    /// with or without a time argument.
    /// </summary>
    public doubleQuat GetOrb2Cci()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCci2Orb()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCci2Cce()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCce2Cci()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCcf2Cce()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCce2Ccf()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCcf2Cci()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCci2Ccf()
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCcf2Cci(UniverseTime gameTime)
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCci2Ccf(UniverseTime gameTime)
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCcf2Cce(UniverseTime gameTime)
    {
        return doubleQuat.Identity;
    }

    public doubleQuat GetCce2Ccf(UniverseTime gameTime)
    {
        return doubleQuat.Identity;
    }

    /// <summary>
    /// Total mass of child stars in system.
    /// </summary>
    public double Mass { get; private set; }

    /// <summary>
    /// Overwrites any earlier mass rather than adding to it, so calling it again with the same
    /// children is harmless.
    /// </summary>
    public void SetMassFromStars(IEnumerable<AstronomicalTemplate> children)
    {
        Mass = MassOf(children);
    }

    /// <summary>
    /// Sums the mass of all direct children that are stellar bodies on a barycentric orbit.
    /// </summary>
    /// <param name="children">This system's children.</param>
    /// <returns>Their combined mass.</returns>
    public static double MassOf(
        IEnumerable<AstronomicalTemplate> children
    )
    {
        double mass = 0;

        foreach (var child in children)
        {
            var child1 = child.Resolve();
            // Only stellar templates with an explicitly true barycentric orbit count; planets,
            // other barycenters and stars with the flag unset or false add nothing. References are
            // resolved first so the check sees the actual template.
            if (child1 is not (StellarBodyTemplate bo and { Orbit.Barycentric.Value:true } ))
            {
                continue;
            }

            // For example, two barycentric stars of 2e30 and 1e30 kg give 3e30; an empty or
            // all-skipped list gives 0.
            mass += (double) bo.Mass;
        }

        return mass;
    }

    /// <summary>
    /// SOI rank in the hierarchy.
    /// </summary>
    public uint Rank => 0;

    /// <summary>
    /// SOI color.
    /// </summary>
    public byte4 SoiColor => default;

    /// <summary>
    /// SOI radius.
    /// </summary>
    public double SphereOfInfluence => double.PositiveInfinity;

    /// <summary>
    /// SOI visibility.
    /// </summary>
    public bool ShowSphereOfInfluence { get; set; }

    /// <summary>
    /// Get angular velocity.
    /// </summary>
    /// <returns>Angular velocity in radians per second.</returns>
    public double GetAngularVelocity()
    {
        return 0;
    }

    /// <summary>
    /// Children in the hierarchy.
    /// </summary>
    public List<IOrbiter> Children = new();

    /// <summary>
    /// The explicit interface member returns the same list as the public field, so changes made
    /// through either are seen by both.
    /// </summary>
    List<IOrbiter> IParentBody.Children => Children;

    /// <summary>
    /// Determine whether there are children.
    /// </summary>
    /// <returns>True when there is at least one child.</returns>
    public bool HasChildren()
    {
        return Children.Count > 0;
    }

    /// <summary>
    /// The mean radius.
    /// </summary>
    public override double MeanRadius => 0.0;

    /// <summary>
    /// The body-fixed frame orientation.
    /// </summary>
    public override doubleQuat GetBodyFixed2Ecl()
    {
        return doubleQuat.Identity;
    }

    /// <summary>
    /// Get body's rotation rates.
    /// </summary>
    public override double3 GetBodyRates()
    {
        return double3.Zero;
    }

    /// <summary>
    /// The body's class.
    /// </summary>
    public override string Class => nameof(Barycenter);

    /// <summary>
    /// Is the body a star?
    /// </summary>
    /// <returns>True if the body is a star.</returns>
    public override bool IsStar()
    {
        return false;
    }

    /// <summary>
    /// Does the body have an orbit defined.
    /// </summary>
    /// <returns>True if the body has an orbit.</returns>
    public override bool HasOrbit()
    {
        return false;
    }

    /// <summary>
    /// Re-compute statistics for observers.
    /// </summary>
    public override void UpdatePerFrameData() {}


    /// <summary>
    /// Add items to the string.
    /// </summary>
    /// <param name="tree">The string we're building.</param>
    protected override void AppendAttributesTo(TreeString tree) {}

    /// <summary>
    /// Add lines, if applicable.
    /// </summary>
    /// <param name="inViewport">The viewport we're rendering in.</param>
    public override void AddLineInstances(Viewport inViewport) { }

    /// <summary>
    /// Draw axes, if applicable.
    /// </summary>
    /// <param name="inViewport">The viewport we're rendering in.</param>
    public override void DrawAxes(Viewport inViewport) { }

    /// <summary>
    /// Handle prerender.
    /// </summary>
    /// <param name="inViewport">The viewport we're rendering in.</param>
    public override void OnPreRender(Viewport inViewport) { }

    /// <summary>
    /// Draw this body's UI.
    /// </summary>
    /// <param name="inViewport">The visible viewport.</param>
    /// <returns>True if the body gained focus by clicking in the viewport.</returns>
    public override bool OnDrawUi(Viewport inViewport)
    {
        return DrawUi(inViewport);
    }

    /// <summary>
    /// Draw this body's UI.
    /// </summary>
    /// <param name="inViewport">The visible viewport.</param>
    /// <returns>True if the body gained focus by clicking in the viewport.</returns>
    protected override bool DrawUi(Viewport inViewport)
    {
        return IIndependentRoot.DrawSystemLabel(this, inViewport);
    }

    /// <summary>
    /// Draw this body's orbit view.
    /// </summary>
    public override void DrawOrbitView()
    {
        // Only children that are astronomical bodies draw; other orbiters in the list are skipped.
        foreach (var child in Children)
        {
            if (child is Astronomical astro)
            {
                astro.DrawOrbitView();
            }
        }
    }

    /// <summary>
    /// Print data to the console.
    /// </summary>
    public override void ToConsole()
    {
        TreeString.Node($"{nameof(Barycenter)} '{Id}'", null).ToConsole();
    }

    /// <summary>
    /// Dump into a shared string. Used to build big strings.
    /// </summary>
    /// <param name="tree">A shared string.</param>
    /// <returns>The same tree.</returns>
    public override TreeString AppendTo(TreeString tree)
    {
        // Children are appended under the node returned by the base, so the printed tree nests
        // them beneath this barycenter.
        var node = base.AppendTo(tree);
        foreach (var child in Children)
        {
            if (child is Astronomical astro)
            {
                astro.AppendTo(node);
            }
        }

        return node;
    }
}
