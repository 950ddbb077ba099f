/*
 * Reads right ascension and declination from XML and, once loaded, combines them into one rotation
 * matrix that converts implicitly to float4x4.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class GalacticPlane : IDataReference
{
    [XmlElement("RightAscension")]
    public RadianReference RightAscension = new ();

    [XmlElement("Declination")]
    public RadianReference Declination = new ();

    public bool IsValid() => RightAscension.IsValid() && Declination.IsValid();

    private float4x4 _rotation;

    public void OnDataLoad(Mod mod)
    {
        RightAscension.OnDataLoad(mod);
        Declination.OnDataLoad(mod);

        // The matrix is built only here, so a conversion before OnDataLoad returns the unset
        // field.
        _rotation = float4x4.CreateRotationX((float)(double)Declination) * float4x4.CreateRotationZ((float)(double)RightAscension);
    }

    public static implicit operator float4x4(GalacticPlane plane) => plane._rotation;
}
