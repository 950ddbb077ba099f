/*
 * Envelope with start, peak and end values, defaulting to 1, and `PeakAt` at 0.5.
 */
using System.Xml.Serialization;

namespace DORDEREN.Rendering.Particles;

public sealed class ParticleEnvelopeStops
{
    [XmlAttribute] public float Start  = 1f;
    [XmlAttribute] public float Peak   = 1f;
    [XmlAttribute] public float PeakAt = 0.5f;
    [XmlAttribute] public float End    = 1f;
}
