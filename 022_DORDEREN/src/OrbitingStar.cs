/*
 * A star that orbits a parent body. The constructor builds its Orbit from the template, ranks it
 * one below its parent and fixes its sphere of influence. Each frame UpdatePerFrameData turns the
 * orbit's parent-relative state into ecliptic position and velocity, which the parameterless
 * getters return. The overloads that take a game time evaluate the orbit at that time instead.
 * Results from its CelestialUpdateTask reach the orbit through UpdateFromTaskResults, and a list
 * records which orbiters target this star.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public class OrbitingStar : StellarBody, IOrbiter
{
    /// <summary>
    /// In ImGui, text after "###" is the ID while the visible label is ignored, so appending id
    /// gives each star its own info box.
    /// </summary>
    private readonly string _infoBoxId;
    private readonly double _sphereOfInfluence;


    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;

    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Dynamic;

    public Orbit Orbit { get; private set; }

    public IParentBody Parent => Orbit.Parent;

    public CelestialUpdateTask UpdateTask { get; }

    private bool _showOrbit = true;
    /// <summary>
    /// Orbiters that target this star. SetTargetOf adds each orbiter once, so a single
    /// RemoveTargetOf call undoes it.
    /// </summary>
    private readonly List<IOrbiter> _targetOf = [];

    public OrbitingStar(CelestialSystem system, StellarBodyTemplate bodyTemplate, IParentBody parent, string id = "")
        : base(system, bodyTemplate, id)
    {
        _infoBoxId = "###CelestialInfobox" + id;
        OrbitColor = bodyTemplate.ColorRgb.Value.AsByte4;
        OrbitData oData = bodyTemplate.Orbit.Create(parent, (double)bodyTemplate.Mass);
        // The central-mass override comes from the template and depends on both the parent and
        // this star's mass.
        Orbit = Orbit.Create(parent, oData, OrbitColor, centralMassOverride: bodyTemplate.Orbit.GetCentralMassOverride(parent, (double)bodyTemplate.Mass));
        // Example: orbiting a fixed star of rank 0 gives rank 1.
        Rank = parent.Rank + 1;
        // With no template value, the sphere of influence is 0.9431 times the semi-major axis
        // times the mass ratio to the power 0.4. Example: a semi-major axis of 1e12 with a mass
        // ratio of 1e-5 gives 0.9431 × 1e12 × 0.01 = 9.431e9.
        _sphereOfInfluence = double.IsNaN((double)bodyTemplate.SphereOfInfluence) ? (0.943100d * Orbit.SemiMajorAxis * Math.Pow(Mass / parent.Mass, 0.40d)) : (double)bodyTemplate.SphereOfInfluence;
        // Created last, after Orbit and the other fields are set, because the task is given this
        // star.
        UpdateTask = new CelestialUpdateTask(this);
    }

    public override double SphereOfInfluence => _sphereOfInfluence;

    public override uint Rank { get; }

    public override bool HasOrbit() => true;

    /// <summary>
    /// Returned by reference so callers can write the flag directly, for example by passing it to a
    /// checkbox.
    /// </summary>
    public ref bool ShowOrbit => ref _showOrbit;

    public byte4 OrbitColor { get; }

    public bool ShowDebugVelocityArrow { get; set; }

    public double OrbitingUiClickTime { get; set; }

    /// <summary>
    /// This is false when no vehicle is controlled.
    /// </summary>
    public bool TargetOfControlledVehicle => Program.ControlledVehicle?.Target == this;

    public bool IsTarget => _targetOf.Count > 0;

    public void RemoveTargetOf(IOrbiter targetOf)
    {
        _targetOf.Remove(targetOf);
    }

    public void SetTargetOf(IOrbiter targetOf)
    {
        if (!_targetOf.Contains(targetOf))
        {
            _targetOf.Add(targetOf);
        }
    }

    public override doubleQuat GetOrb2Cci()
    {
        return Orbit.Orb2ParentCci;
    }

    public override doubleQuat GetCci2Orb()
    {
        return Orbit.Orb2ParentCci.Inverse();
    }

    private double3 _positionCce;
    private double3 _velocityCce;
    private double3 _positionEcl;
    private double3 _velocityEcl;

    public override void UpdatePerFrameData()
    {
        // Orbit state is held in the parent's CCI frame. It is rotated into CCE and then offset by
        // the parent's ecliptic values, so the parent's values must already be current for this
        // frame.
        doubleQuat cci2Cce = Parent.GetCci2Cce();
        _positionCce = Orbit.StateVectors.PositionCci.Transform(cci2Cce);
        _velocityCce = Orbit.StateVectors.VelocityCci.Transform(cci2Cce);
        _positionEcl = Parent.GetPositionEcl() + _positionCce;
        _velocityEcl = Parent.GetVelocityEcl() + _velocityCce;
    }

    /// <summary>
    /// Either result may be absent. Orbit points are handed over by ReleaseOrbitPoints.
    /// </summary>
    public void UpdateFromTaskResults(CelestialUpdateTask updateTask)
    {
        if (updateTask.NewStateVectors.HasValue)
        {
            Orbit.UpdatePosition(updateTask.NewStateVectors.Value);
        }

        if (updateTask.HasOrbitPoints)
        {
            Orbit.UpdateCachedPoints(updateTask.ReleaseOrbitPoints());
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetPositionEcl()
    {
        return _positionEcl;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetVelocityEcl()
    {
        return _velocityEcl;
    }

    /// <summary>
    /// Recurses through parents that are orbiters, adding each offset at the same time. The first
    /// parent that is not an orbiter converts the summed CCE offset itself.
    /// </summary>
    public double3 GetPositionEcl(UniverseTime gameTime)
    {
        double3 cce = GetPositionCce(gameTime);

        if (Parent is IOrbiter orbiter)
        {
            return orbiter.GetPositionEcl(gameTime) + cce;
        }
        else
        {
            // parent is not an orbiter, therefore there is no need to account for a parent's parent's transform
            return Parent.GetPositionEclFromCce(cce);
        }
    }

    /// <summary>
    /// The parent's velocity is added only when the parent is an orbiter. Otherwise the
    /// parent-relative CCE velocity is returned as it is.
    /// </summary>
    public double3 GetVelocityEcl(UniverseTime gameTime)
    {
        double3 cce = GetVelocityCce(gameTime);

        if (Parent is IOrbiter orbiter)
        {
            cce += orbiter.GetVelocityEcl(gameTime);
        }

        return cce;
    }


    public double3 GetPositionCce()
    {
        return _positionCce;
    }

    /// <summary>
    /// Each timed getter first maps the game time to time since periapsis on the current orbit,
    /// then evaluates the orbit there.
    /// </summary>
    public double3 GetPositionCce(UniverseTime gameTime)
    {
        return Orbit.GetPositionCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    public double3 GetPositionCci()
    {
        return Orbit.GetPositionCci();
    }

    public double3 GetPositionCci(UniverseTime gameTime)
    {
        return Orbit.GetPositionCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    public double3 GetPositionOrb()
    {
        return Orbit.GetPositionOrb();
    }

    public double3 GetPositionOrb(UniverseTime gameTime)
    {
        return Orbit.GetPositionOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    public double3 GetVelocityCce()
    {
        return _velocityCce;
    }

    public double3 GetVelocityCce(UniverseTime gameTime)
    {
        return Orbit.GetVelocityCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    public double3 GetVelocityCci()
    {
        return Orbit.GetVelocityCci();
    }

    public double3 GetVelocityCci(UniverseTime gameTime)
    {
        return Orbit.GetVelocityCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    public double3 GetVelocityOrb()
    {
        return Orbit.GetVelocityOrb();
    }

    public double3 GetVelocityOrb(UniverseTime gameTime)
    {
        return Orbit.GetVelocityOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    }

    /// <summary>
    /// The speed is taken relative to the parent, from the orbit's CCI velocity.
    /// </summary>
    public double OrbitalSpeed => GetVelocityCci().Length();

    protected override bool DrawUi(IGameViewport inViewport)
    {
        return IOrbiter.OnDrawUi(this, inViewport, _infoBoxId);
    }

    public override void OnPreRender(IViewport inViewport)
    {
        base.OnPreRender(inViewport);

        AddLineInstances(inViewport);
    }

    public override void AddLineInstances(IViewport inViewport)
    {
        // A hidden orbit is still drawn while this star is the controlled vehicle's target.
        if (ShowOrbit || TargetOfControlledVehicle)
        {
            if (ShouldDrawLines(this, inViewport, null))
            {
                Orbit.DrawLines(inViewport, inViewport.GetCamera().GetPositionEgo(this));
            }
        }
    }

    public override void DrawCelestialWindowData()
    {
        base.DrawCelestialWindowData();
        IOrbiter.DrawCelestialWindowData(this);
    }

    public override TableString.Row ToRow()
    {
        // The table row holds the star's id, its class and its parent's id.
        return TableString.Row.Create<string>([Id, Class, Parent.Id]);
    }
}
