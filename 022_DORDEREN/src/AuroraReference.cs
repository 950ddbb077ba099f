/*
 * Describes an aurora read from XML: oval position in L, width, brightness, altitude scale,
 * airglow, pole orientation and two colours. OnDataLoad loads the nested references and then
 * derives the pole rotation and the oval's latitude and half-width from them. Until it runs, those
 * derived values keep their defaults of identity and zero.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class AuroraReference : IDataReference
    {
        [XmlAttribute("L")]
        public double L = 7d;
        [XmlAttribute("Width")]
        public double Width = 2d;
        [XmlAttribute("Brightness")]
        public double Brightness = 1d;
        [XmlAttribute("AltitudeScale")]
        public double AltitudeScale = 1d;
        [XmlAttribute("Airglow")]
        public double Airglow = 1d;
        [XmlElement("PoleLatitude")]
        public RadianReference PoleLatitude = new(Math.PI * 0.5d);
        [XmlElement("PoleLongitude")]
        public RadianReference PoleLongitude = new(0d);

        [XmlIgnore]
        public doubleQuat Pole2Ccf { get; private set; } = doubleQuat.Identity;

        [XmlElement("Green")]
        public ColorRgbReference Green = new(new float3(0.3f, 1f, 0.15f));
        [XmlElement("Red")]
        public ColorRgbReference Red = new(new float3(1f, 0.15f, 0.25f));

        [XmlIgnore]
        public double OvalLatitude { get; private set; }
        [XmlIgnore]
        public double OvalHalfWidth { get; private set; }

        /// <summary>
        /// Returns true if this reference has valid properties.
        /// </summary>
        public bool IsValid()
        {
            return L > 1d
                && Width > 0d
                && Width < 2d * (L - 1d)
                && Brightness >= 0d
                && AltitudeScale > 0d
                && Airglow >= 0d
                && PoleLatitude.IsValid()
                && PoleLongitude.IsValid()
                && Math.Abs(PoleLatitude) <= Math.PI * 0.5d;
        }

        /// <summary>
        /// Scales linearly: with AltitudeScale 1 this is 500000, with 2 it is 1000000.
        /// </summary>
        public double TopAltitude => 500000d * AltitudeScale;

        public void OnDataLoad(Mod mod)
        {
            PoleLatitude.OnDataLoad(mod);
            PoleLongitude.OnDataLoad(mod);
            // The pole angles are loaded first, before they are passed on for the rotation.
            Pole2Ccf = Radiation.ComputePole2Ccf(PoleLatitude, PoleLongitude);
            Green.OnDataLoad(mod);
            Red.OnDataLoad(mod);
            OvalLatitude = Radiation.ComputeFootLatitude(L);
            // Half the latitude span between the oval's edges. For L = 7 and Width = 2, it is half
            // the difference of the foot latitudes at L = 8 and L = 6.
            OvalHalfWidth = 0.5d * (Radiation.ComputeFootLatitude(L + 0.5d * Width) - Radiation.ComputeFootLatitude(L - 0.5d * Width));
        }       
    }
}
