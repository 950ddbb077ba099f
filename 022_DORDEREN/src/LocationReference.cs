/*
 * Base for surface locations read from XML with latitude, longitude and an optional static object
 * id. OnDataLoad turns latitude and longitude into a unit direction in the body-fixed frame, and
 * GetAxesCcf builds the local up, east and north frame from it. Once ResolveStaticObject has found
 * an object, UpdateStaticObjectRenderData rotates that frame into the body's CCE and places the
 * object on the surface.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Base for named surface locations on a celestial body. Each location computes
/// its CCF direction from Lat/Lon once at load.
/// </summary>
public abstract class LocationReference : SerializedId
{
    public abstract string Class { get; }

    [XmlElement("Latitude")]
    public RadianReference Latitude = new();

    [XmlElement("Longitude")]
    public RadianReference Longitude = new();

    [XmlAttribute("StaticObject")]
    public string StaticObjectId = string.Empty;

    private StaticObject? _staticObject;
    private bool _staticObjectResolved;

    [XmlIgnore]
    private string _infoBoxId = string.Empty;

    [XmlIgnore]
    public double3 ForwardCcf { get; private set; }

    public const float CLUTTER_CLEARANCE_METERS = 50f;

    private const float LOCATION_CHIP_INDENT = 12f;

    public virtual bool ShowGroundMarker => false;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Latitude.OnDataLoad(mod);
        Longitude.OnDataLoad(mod);

        double latRad = Latitude.GetRadians();
        double lonRad = Longitude.GetRadians();
        double sinLat = Math.Sin(latRad);
        double cosLat = Math.Cos(latRad);
        double sinLon = Math.Sin(lonRad);
        double cosLon = Math.Cos(lonRad);

        // Spherical to Cartesian: latitude 0, longitude 90° gives (0, 1, 0) and latitude 90° gives
        // (0, 0, 1); the normalize only absorbs rounding.
        double nx = cosLat * cosLon;
        double ny = cosLat * sinLon;
        double nz = sinLat;
        ForwardCcf = double3.Normalize(new double3(nx, ny, nz));
        _infoBoxId = $"###LocationInfobox{Id}";
    }

    public override LocationReference Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create(
    [
        Id,
        Latitude.ToStringDegrees(),
        Longitude.ToStringDegrees()
    ]);

    public StaticObject? GetStaticObject() => _staticObject;

    internal void ResolveStaticObject()
    {
        // The flag is set before the lookup, so a missing object is logged once and not searched
        // again; an empty id leaves the flag unset.
        if (_staticObjectResolved || string.IsNullOrEmpty(StaticObjectId)) return;
        _staticObjectResolved = true;
        _staticObject = DORDEREN.StaticObject.Find(StaticObjectId);
        if (_staticObject == null)
        {
            DefaultCategory.Log.Error(
                $"Location '{Id}' references unknown static object '{StaticObjectId}'");
        }
    }

    /// <summary>
    /// Tangent-frame axes (CCF) at this location: up, east and north.
    /// </summary>
    public void GetAxesCcf(out double3 upCcf, out double3 eastCcf, out double3 northCcf)
    {
        upCcf = ForwardCcf;
        // At latitude 0, longitude 0 (up = X) this yields (0, 0, -1), so east is Y and north is Z;
        // at the poles the inner cross product is zero and NormalizeOrZero leaves east and north
        // zero.
        double3 up = double3.Cross(double3.Cross(double3.UnitZ, upCcf), upCcf).NormalizeOrZero();
        eastCcf = double3.Cross(upCcf, up);
        northCcf = -up;
    }

    /// <summary>Builds the ground-marker transform for this location, if any.</summary>
    public void UpdateStaticObjectRenderData(
        Viewport viewport,
        Celestial celestial,
        int frameIndex)
    {
        // Stops early when this kind shows no marker, no static object was resolved, or the point
        // is not visible from the camera.
        if (!ShowGroundMarker) return;
        StaticObject? obj = GetStaticObject();
        if (obj == null) return;

        Camera camera = viewport.GetCamera();
        doubleQuat ccf2Cce = celestial.GetCcf2Cce();
        double3 forwardCce = ForwardCcf.Transform(ccf2Cce);
        if (!camera.IsVisibleTo(forwardCce, celestial)) return;

        double3 basePosEcl = celestial.GetSurfacePositionEclFromCce(forwardCce, true);
        double3 basePosEgo = camera.EclToEgo(basePosEcl);

        GetAxesCcf(out double3 upCcf, out double3 eastCcf, out double3 northCcf);
        double3 up = upCcf.Transform(ccf2Cce);
        double3 east = eastCcf.Transform(ccf2Cce);
        double3 north = northCcf.Transform(ccf2Cce);

        // The origin is the surface point in camera-relative space, lifted along local up by the
        // object's GroundOffset.
        double3 originEgo = basePosEgo + up * obj.GroundOffset;
        // The first three rows carry the up, east and north axes and the last row the origin.
        double4x4 modelEmc = new(
            up.X, up.Y, up.Z, 0d,
            east.X, east.Y, east.Z, 0d,
            north.X, north.Y, north.Z, 0d,
            originEgo.X, originEgo.Y, originEgo.Z, 1d);

        obj.UpdateRenderData(viewport, frameIndex, modelEmc);
    }
}
