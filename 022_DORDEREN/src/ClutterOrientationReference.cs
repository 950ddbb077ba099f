/*
 * Holds a clutter orientation mode read from the XML attribute Mode, which defaults to Up; it is
 * valid only when it is a named member, and loading does nothing.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class ClutterOrientationReference : IDataReference
{
    /// <summary>
    /// Placement parameters cast Mode to uint, so the order of these members fixes the numbers
    /// passed on.
    /// </summary>
    public enum OrientationMode
    {
        Up,
        SurfaceNormal,
        SurfaceNormalAndGradient,
        SurfaceNormalSmooth,
    }
    
    [XmlAttribute("Mode")]
    public OrientationMode Mode = OrientationMode.Up;

    public ClutterOrientationReference() { }

    public ClutterOrientationReference(OrientationMode mode)
    {
        Mode = mode;
    }
    
    public bool IsValid()
    {
        return Enum.IsDefined(typeof(OrientationMode), Mode);
    }

    public void OnDataLoad(Mod mod)
    {
        // no-op
    }
}
