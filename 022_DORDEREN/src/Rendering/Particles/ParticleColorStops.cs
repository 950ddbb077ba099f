/*
 * Three-stop colour gradient, with `MidAt` (default 0.5) placing the mid stop; `OnDataLoad` passes
 * the mod to each colour.
 */
using System.Xml.Serialization;

namespace DORDEREN.Rendering.Particles;

public sealed class ParticleColorStops
{
    [XmlAttribute] public float MidAt = 0.5f;
    public ColorRgbReference Start = new();
    public ColorRgbReference Mid   = new();
    public ColorRgbReference End   = new();

    public void OnDataLoad(Mod mod)
    {
        Start.OnDataLoad(mod);
        Mid.OnDataLoad(mod);
        End.OnDataLoad(mod);
    }
}
