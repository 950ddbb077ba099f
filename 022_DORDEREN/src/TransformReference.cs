/*
 * Describes a transform as up to three optional vector references for position, rotation and
 * scale, which XmlSerializer maps to the Position, Rotation and Scale elements. The typed
 * properties read these as doubles, with defaults for any missing part. Create builds a Transform
 * from those values, and Apply overlays another reference's present parts onto this one.
 */
using Ellatix.Numerics;
using System.Xml.Serialization;

namespace DORDEREN;

public class TransformReference : IDataReference
{
    [XmlElement("Position")]
    public Vector3Reference? _positionRaw;

    [XmlElement("Rotation")]
    public Vector3Reference? _rotationRaw;

    [XmlElement("Scale")]
    public Vector3Reference? _scaleRaw;

    [XmlIgnore]
    public double3 PositionValue
    {
        get => _positionRaw?.ToDouble3() ?? double3.Zero;
        set => _positionRaw = new Vector3Reference(value);
    }

    [XmlIgnore]
    public doubleQuat RotationValue
    {
        // Rotation is stored as XYZ angles in radians, and a missing element reads as the
        // identity.
        get => _rotationRaw != null ? QuaternionEx.CreateFromXyzRadians(_rotationRaw.ToDouble3()) : doubleQuat.Identity;
        // The quaternion is normalized, or replaced by the identity, before it is converted to
        // angles.
        set => _rotationRaw = new Vector3Reference(QuaternionEx.ToXyzRadians(QuaternionEx.NormalizedOrIdentity(value)));
    }

    [XmlIgnore]
    public double3 ScaleValue
    {
        get => _scaleRaw?.ToDouble3() ?? double3.One;
        set => _scaleRaw = new Vector3Reference(value);
    }

    /// <summary>
    /// A missing component counts as valid, so an empty reference passes.
    /// </summary>
    public virtual bool IsValid() => (_positionRaw?.IsValid() ?? true) && (_rotationRaw?.IsValid() ?? true) && (_scaleRaw?.IsValid() ?? true);

    public Transform Create() => new Transform
    {
        Position = PositionValue,
        Rotation = RotationValue,
        Scale = ScaleValue
    };

    /// <summary>
    /// Only the parts present in other replace ours; absent parts leave ours unchanged.
    /// </summary>
    public void Apply(TransformReference other)
    {
        if (other._positionRaw is { } positionRaw)
            _positionRaw = positionRaw;

        if (other._rotationRaw is { } rotationRaw)
            _rotationRaw = rotationRaw;

        if (other._scaleRaw is { } scaleRaw)
            _scaleRaw = scaleRaw;
    }

    public virtual void OnDataLoad(Mod mod)
    {
        _positionRaw?.OnDataLoad(mod);
        _rotationRaw?.OnDataLoad(mod);
        _scaleRaw?.OnDataLoad(mod);
    }
}
