/*
 * Describes a planet's magnetic field as read from XML: polarity, pole direction, an offset of the
 * field centre, equatorial strength, inflation, an optional flow pressure, radiation belts and an
 * optional aurora. IsValid checks every part. OnDataLoad loads the parts and then caches the
 * rotations and offset that ToMag and FromMag use to move positions between the planet's CCF and
 * the field's frame. These cached values stay at identity or zero until OnDataLoad runs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class MagnetosphereReference: IDataReference
    {
        [XmlAttribute("Polarity")]
        public MagneticPolarity Polarity;
        [XmlElement("PoleLatitude")]
        public RadianReference PoleLatitude = new(Math.PI * 0.5d);
        [XmlElement("PoleLongitude")]
        public RadianReference PoleLongitude = new(0d);
        [XmlElement("Offset")]
        public PositionReference Offset = new PositionReference();
        [XmlElement("EquatorialFieldMicroTesla")]
        public DoubleReference EquatorialFieldMicroTesla = new();
        [XmlElement("Inflation")]
        public DoubleReference Inflation = new(1d);
        [XmlElement("CorotatingFlowPressure")]
        public PressureReference CorotatingFlowPressure;
        [XmlElement("Belt")]
        public List<RadiationBeltReference> Belts = [];
        [XmlElement("Aurora")]
        public AuroraReference Aurora;

        [XmlIgnore]
        public double3 OffsetCcf { get; private set; }

        [XmlIgnore]
        public doubleQuat Mag2Ccf { get; private set; } = doubleQuat.Identity;

        [XmlIgnore]
        public doubleQuat Ccf2Mag { get; private set; } = doubleQuat.Identity;

        /// <summary>
        /// Returns true if this reference has valid properties.
        /// </summary>
        public bool IsValid()
        {
            // Optional parts pass when they are absent. A null CorotatingFlowPressure yields null,
            // and null is not false, so it is not rejected.
            if (!Enum.IsDefined(Polarity)
                || !PoleLatitude.IsValid()
                || !PoleLongitude.IsValid()
                || Math.Abs(PoleLatitude) > Math.PI * 0.5d
                || EquatorialFieldMicroTesla.Value <= 0d
                || Inflation.Value <= 0d
                || CorotatingFlowPressure?.IsValid() is false)
            {
                return false;
            }

            // Each belt must be valid; an empty list passes.
            foreach (var belt in Belts)
            {
                if (!belt.IsValid())
                {
                    return false;
                }
            }

            // A missing aurora counts as valid.
            return Aurora?.IsValid() ?? true;

        }


        public void OnDataLoad(Mod mod)
        {
            PoleLatitude.OnDataLoad(mod);
            PoleLongitude.OnDataLoad(mod);
            Offset.OnDataLoad(mod);
            EquatorialFieldMicroTesla.OnDataLoad(mod);
            Inflation.OnDataLoad(mod);
            CorotatingFlowPressure?.OnDataLoad(mod);
            foreach (var belt in Belts)
            {
                belt.OnDataLoad(mod);
            }

            Aurora?.OnDataLoad(mod);
            Mag2Ccf = Radiation.ComputePole2Ccf(PoleLatitude, PoleLongitude);
            // The inverse is computed once here, so ToMag does not recompute it on each call.
            Ccf2Mag = Mag2Ccf.Inverse();
            OffsetCcf = Offset.Value;
        }

        /// <summary>
        /// Returns a position (translate, rotate) from the planet's CCF to the magnetosphere's own frame.
        /// </summary>
        public double3 ToMag(double3 positionCcf)
        {
            // Translates first, then rotates. FromMag does the same steps in reverse order, so
            // FromMag(ToMag(p)) returns p up to rounding.
            return Double3Ex.Transform(positionCcf - OffsetCcf, Ccf2Mag);
        }

        /// <summary>
        /// Returns a position (rotate, translate) from the magnetosphere's own frame to the planet's CCF.
        /// </summary>
        public double3 FromMag(double3 positionMag)
        {
            return Double3Ex.Transform(positionMag, Mag2Ccf) + OffsetCcf;
        }
    }
}
