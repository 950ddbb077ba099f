/*
 * Holds the XML-bound description of a body's atmosphere in two halves: visual scattering data
 * (Rayleigh, Mie and ozone) and physical data (sea-level pressure, density and scale height).
 * After deserialization, OnDataLoad walks the tree top-down, so each leaf reference is loaded
 * before its owner derives values from it. Each half then computes a boundary height where its
 * exponential profile falls below fixed thresholds. Rescale and Thicken calls change the
 * scattering coefficients in place and recompute the visual boundary. Static helpers evaluate
 * pressure and dynamic pressure at a camera's or vehicle's altitude from the physical profile.
 */
using System;
using DORDEREN;
using System.Xml.Serialization;
using Ellatix.Numerics;
using Ellatix.Logging;
using System.Globalization;

namespace DORDEREN
{
    public class AtmosphereReference : IDataReference
    {
        [XmlElement("Visual")]
        public VisualAtmosphereReference Visual = new();
        [XmlElement("Physical")]
        public PhysicalAtmosphereReference Physical = new();

        public bool IsValid() => Visual.IsValid() && Physical.IsValid();

        /// <summary>
        /// The two halves load independently, and each ends by recomputing its own boundary height.
        /// </summary>
        public void OnDataLoad(Mod mod)
        {
            Visual.OnDataLoad(mod);
            Physical.OnDataLoad(mod);
        }

        /// <summary>
        /// Forwards to the visual half only, so the physical profile and its boundary height stay
        /// as they were.
        /// </summary>
        public void RescaleVisual(double scale)
        {
            Visual.RescaleAtmosphere(scale);
        }

        public void ThickenVisual(double scale)
        {
            Visual.ThickenAtmosphere(scale);
        }

        public void ToConsole()
        {
            var tree = TreeString.Node("Atmosphere Reference");
            Visual.AppendAttributes(tree);
            Physical.AppendAttributes(tree);
            tree.ToConsole();
        }
    }

    /// <summary>
    /// Scattering parameters for the sky. Height is the derived top of the visible atmosphere and
    /// is only meaningful after OnDataLoad, RescaleAtmosphere or ThickenAtmosphere has run
    /// CalculateBoundaryHeight.
    /// </summary>
    public class VisualAtmosphereReference : IDataReference
    {
        [XmlElement("RayleighScattering")]
        public RayleighScatteringReference RayleighScattering = new();
        [XmlElement("MieScattering")]
        public MieScatteringReference MieScattering = new();
        [XmlElement("Ozone")]
        public OzoneReference Ozone = new();
        [XmlElement("StartHeight")]
        public DistanceReference StartHeight = new DistanceReference(0, DistanceUnit.Kilometers);

        /// <summary>
        /// Private with a getter-only property, so the XML serializer neither reads nor writes it;
        /// the 1 km start value is overwritten by every CalculateBoundaryHeight call.
        /// </summary>
        private DistanceReference _height = new DistanceReference(1, DistanceUnit.Kilometers);
        public DistanceReference Height => _height;

        public bool IsValid() =>
            MieScattering.IsValid() &&
            RayleighScattering.IsValid() &&
            Ozone.IsValid() &&
            StartHeight.IsValid();

        public void OnDataLoad(Mod mod)
        {
            RayleighScattering.OnDataLoad(mod);
            MieScattering.OnDataLoad(mod);
            Ozone.OnDataLoad(mod);
            StartHeight.OnDataLoad(mod);
            // Must come last: it reads the scale heights and the R, G, B fields, which the calls
            // above convert (the coefficients are divided by 1000 in their own OnDataLoad).
            CalculateBoundaryHeight();
        }

        /// <summary>
        /// Each profile is modelled as coefficient × exp(-h / H), so the height where the strongest
        /// channel drops to epsilon is h = -H·ln(epsilon / max(R, G, B)). The larger of the
        /// Rayleigh and Mie heights, lifted by StartHeight, becomes the boundary. Example: H = 8000
        /// m and a strongest channel of 5.8e-6 give ln(1.72e-5) ≈ -10.97, so about 87.7 km above
        /// StartHeight.
        /// </summary>
        public void CalculateBoundaryHeight()
        {
            var epsilon = 1.0E-10;

            // If the strongest channel is already below epsilon, the log is positive and this term
            // comes out negative, so the other profile decides the maximum.
            var rayleighHeight = -RayleighScattering.ScaleHeight.InMeters() * Math.Log(epsilon / Math.Max(RayleighScattering.Coefficients.R, Math.Max(RayleighScattering.Coefficients.G, RayleighScattering.Coefficients.B)));
            var mieHeight = -MieScattering.ScaleHeight.InMeters() * Math.Log(epsilon / Math.Max(MieScattering.Coefficients.R, Math.Max(MieScattering.Coefficients.G, MieScattering.Coefficients.B)));
            _height = DistanceReference.FromMeters(Math.Max(rayleighHeight, mieHeight) + StartHeight.InMeters());
        }

        /// <summary>
        /// Dividing the coefficients by scale while multiplying the scale heights by it keeps their
        /// product, and so the optical depth of each exponential column, unchanged; e.g. scale 2
        /// halves the coefficients and doubles the heights. Ozone is not touched.
        /// </summary>
        public void RescaleAtmosphere(double scale)
        {
            RayleighScattering.Rescale(scale);
            MieScattering.Rescale(scale);
            CalculateBoundaryHeight();
        }

        /// <summary>
        /// Multiplies only the Rayleigh and Mie coefficients, which raises optical depth by scale.
        /// The boundary rises by H·ln(scale); e.g. scale 10 lifts a profile with an 8 km scale
        /// height by about 18.4 km.
        /// </summary>
        public void ThickenAtmosphere(double scale)
        {
            RayleighScattering.Thicken(scale);
            MieScattering.Thicken(scale);
            CalculateBoundaryHeight();
        }

        public void AppendAttributes(TreeString tree)
        {
            var atmosphereTree = TreeString.Node("Visual", tree);
            RayleighScattering.AppendAttributes(TreeString.Node("Rayleigh Scattering", atmosphereTree));
            MieScattering.AppendAttributes(TreeString.Node("Mie Scattering", atmosphereTree));
            TreeString.Variable("Boundary Height", $"{_height * 0.001} km", atmosphereTree);
        }
    }

    /// <summary>
    /// Exponential pressure and density model sharing one scale height, plus static helpers that
    /// evaluate it for a camera or vehicle near a body.
    /// </summary>
    public class PhysicalAtmosphereReference : IDataReference
    {
        [XmlElement("SeaLevelPressure")]
        public PressureReference SeaLevelPressure = new(101325);
        [XmlElement("SeaLevelDensity")]
        public DensityReference SeaLevelDensity = new(1.225);
        [XmlElement("ScaleHeight")]
        public DistanceReference ScaleHeight = new(1, DistanceUnit.Kilometers);
        
        private DistanceReference _height = new DistanceReference(1, DistanceUnit.Kilometers);
        public DistanceReference Height => _height;

        /// <summary>
        /// Thresholds for CalculateBoundaryHeight: the boundary is where pressure or density has
        /// decayed to these values, in the same units as SeaLevelPressure and SeaLevelDensity.
        /// </summary>
        public const double MIN_PRESSURE = 1.0E-04;
        public const double MIN_DENSITY = 1.0E-09;

        public bool IsValid() => ScaleHeight.IsValid() && SeaLevelDensity.IsValid() && SeaLevelPressure.IsValid();

        public void SetScaleHeight(double value, DistanceUnit unit)
        {
            ScaleHeight = new DistanceReference(value, unit);
        }

        public void OnDataLoad(Mod mod)
        {
            ScaleHeight.OnDataLoad(mod);
            SeaLevelPressure.OnDataLoad(mod);
            SeaLevelDensity.OnDataLoad(mod);
            // Runs after the three loads above because it reads all three values.
            CalculateBoundaryHeight();
        }

        /// <summary>
        /// Solves SeaLevel × exp(-h / H) = minimum for h, for both density and pressure, and keeps
        /// the higher result. With the defaults (1.225, 101325, H = 1 km), density gives
        /// -1000·ln(8.16e-10) ≈ 20.9 km and pressure ≈ 20.7 km, so the boundary is about 20.9 km.
        /// Unlike the visual boundary, no start height is added.
        /// </summary>
        public void CalculateBoundaryHeight()
        {
            var densityHeight = -ScaleHeight.InMeters() * Math.Log(MIN_DENSITY / SeaLevelDensity);
            var pressureHeight = -ScaleHeight.InMeters() * Math.Log(MIN_PRESSURE / SeaLevelPressure);
            _height = DistanceReference.FromMeters(Math.Max(densityHeight, pressureHeight));
        }

        /// <summary>
        /// Pressure at the camera's altitude above its nearby body's mean radius, scaled by the
        /// reciprocal of Constants.STANDARD_ATMOSPHERE_TO_PASCAL. Returns 0 when there is no
        /// camera, no nearby body or no atmosphere reference.
        /// </summary>
        public static double GetAtmosphericPressure(Camera camera)
        {
            if (camera?.NearbyCelestial?.BodyTemplate.AtmosphereReference == null)
                return 0;

            var cameraToBodyInEcl = camera.PositionEcl - camera.NearbyCelestial.GetPositionEcl();
            var cameraDistFromCentre = cameraToBodyInEcl.Length();
            // Altitude is measured from the mean radius, so a camera below it gets a negative
            // altitude and a pressure above the sea-level value.
            var cameraAltitude = cameraDistFromCentre - camera.NearbyCelestial.MeanRadius;

            return camera.NearbyCelestial.BodyTemplate.AtmosphereReference.Physical.GetAtmosphericPressureAtAltitude(cameraAltitude) * (1.0 / Constants.STANDARD_ATMOSPHERE_TO_PASCAL);
        }
        /// <summary>
        /// The as cast yields null for anything that is not a Vehicle, and the overload below turns
        /// that into 0.
        /// </summary>
        public static double GetDynamicPressure(IFollowable followable) => GetDynamicPressure(followable as Vehicle);
        /// <summary>
        /// Dynamic pressure q = ½·ρ·v², using the density at the vehicle's altitude above its
        /// parent's mean radius and the speed from GetSurfaceSpeed; e.g. ρ = 1.225 and v = 100 give
        /// 0.5 × 1.225 × 10000 = 6125. Returns 0 for a null vehicle or a parent without an
        /// atmosphere.
        /// </summary>
        public static double GetDynamicPressure(Vehicle vehicle)
        {
            var atmosphere = vehicle?.Parent.GetAtmosphereReference();
            if (atmosphere == null)
                return 0;

            var vehicleToBodyInEcl = vehicle.GetPositionEcl() - vehicle.Parent.GetPositionEcl();
            var vehicleAltitude = vehicleToBodyInEcl.Length() - vehicle.Parent.MeanRadius;
            var atmosphericDensity = atmosphere.Physical.GetAtmosphericDensityAtAltitude(vehicleAltitude);
            var vehicleSpeed = vehicle.GetSurfaceSpeed();
            
            return atmosphericDensity * Math.Pow(vehicleSpeed, 2) * 0.5;
        }
        /// <summary>
        /// Falls by a factor of e per scale height: at altitude H the result is about 0.368 ×
        /// SeaLevelPressure, and at 2H about 0.135 × SeaLevelPressure.
        /// </summary>
        public double GetAtmosphericPressureAtAltitude(double altitudeInMeters)
        {
            return SeaLevelPressure * Math.Exp(-altitudeInMeters/ScaleHeight.InMeters());
        }

        /// <summary>
        /// Uses the same scale height as pressure, so density and pressure keep a fixed ratio at
        /// every altitude.
        /// </summary>
        public double GetAtmosphericDensityAtAltitude(double altitudeInMeters)
        {
            return SeaLevelDensity * Math.Exp(-altitudeInMeters/ScaleHeight.InMeters());
        }

        public void AppendAttributes(TreeString tree)
        {
            var physicalTree = TreeString.Node("Physical", tree);
            TreeString.Variable("Sea Level Pressure", SeaLevelPressure, physicalTree);
            TreeString.Variable("Sea Level Density", SeaLevelDensity, physicalTree);
            TreeString.Variable("Scale Height", ScaleHeight, physicalTree);
            TreeString.Variable("Boundary Height", $"{_height * 0.001} km", physicalTree);
        }
    }

    /// <summary>
    /// Rayleigh layer: per-channel coefficients with an exponential scale height. IsValid always
    /// returns true, so validation never rejects these values.
    /// </summary>
    public class RayleighScatteringReference : IDataReference
    {
        [XmlElement("Coefficients")]
        public ScatteringCoefficientsReference Coefficients = new();
        [XmlElement("ScaleHeight")]
        public DistanceReference ScaleHeight = new DistanceReference(1, DistanceUnit.Kilometers);

        public bool IsValid() => true;

        public void OnDataLoad(Mod mod)
        {
            Coefficients.OnDataLoad(mod);
            ScaleHeight.OnDataLoad(mod);
        }

        public void AppendAttributes(TreeString tree)
        {
            Coefficients.AppendAttributes(tree);
            TreeString.Variable("Scale Height", ScaleHeight, tree);
        }

        public void Rescale(double scale)
        {
            Coefficients.Rescale(1.0 / scale);
            ScaleHeight.Rescale(scale);
        }

        public void Thicken(double scale)
        {
            Coefficients.Rescale(scale);
        }

        public void SetScaleHeight(double value, DistanceUnit unit)
        {
            ScaleHeight = new DistanceReference(value, unit);
        }

        public void SetTint(double3 color) => Coefficients.SetTint(color);
        public void SetMagnitude(double magnitude) => Coefficients.SetMagnitude(magnitude);
    }

    /// <summary>
    /// Mie layer, which adds a phase asymmetry and an absorption multiplier to the Rayleigh data.
    /// IsValid only checks that ScaleHeight is not NaN, not its full validity.
    /// </summary>
    public class MieScatteringReference : IDataReference
    {
        //Scale Height in meters
        [XmlElement("Coefficients")]
        public ScatteringCoefficientsReference Coefficients = new();
        [XmlElement("ScaleHeight")]
        public DistanceReference ScaleHeight = new DistanceReference(1, DistanceUnit.Kilometers);
        //Asymmetry for forward and back scattering
        [XmlElement("PhaseFunctionAsymmetry")]
        public Vector3Reference PhaseFunctionAsymmetry = new Vector3Reference(0.8f);
        [XmlElement("AbsorptionMultiplier")]
        public DoubleReference AbsorptionMultiplier = new DoubleReference(1.1111111640930176); // 1/0.9

        public bool IsValid() => Coefficients.IsValid() && !ScaleHeight.IsNaN() && PhaseFunctionAsymmetry.IsValid();

        public void OnDataLoad(Mod mod)
        {
            Coefficients.OnDataLoad(mod);
            ScaleHeight.OnDataLoad(mod);
            PhaseFunctionAsymmetry.OnDataLoad(mod);
            AbsorptionMultiplier.OnDataLoad(mod);
        }

        public void AppendAttributes(TreeString tree)
        {
            Coefficients.AppendAttributes(tree);
            TreeString.Variable("Scale Height", $"{ScaleHeight*0.001} km", tree);
            TreeString.Variable("Phase Function Asymmetry", PhaseFunctionAsymmetry.ToString(), tree);
            TreeString.Variable("Absorption Multiplier", AbsorptionMultiplier.Value.ToString(), tree);
        }

        public void Rescale(double scale)
        {
            Coefficients.Rescale(1.0 / scale);
            ScaleHeight.Rescale(scale);
        }

        public void Thicken(double scale)
        {
            Coefficients.Rescale(scale);
        }

        public void SetScaleHeight(double value, DistanceUnit unit)
        {
            ScaleHeight = new DistanceReference(value, unit);
        }

        /// <summary>
        /// Passing Mod.Empty runs the new reference through the same load step that deserialized
        /// values get; the SetScaleHeight setters in this file do not do this.
        /// </summary>
        public void SetPhaseFunctionAsymmetry(float3 value)
        {
            PhaseFunctionAsymmetry = new Vector3Reference(value);
            PhaseFunctionAsymmetry.OnDataLoad(Mod.Empty);
        }

        public void SetAbsorptionMultiplier(float value)
        {
            AbsorptionMultiplier = new DoubleReference(value);
            AbsorptionMultiplier.OnDataLoad(Mod.Empty);
        }

        public void SetTint(double3 color) => Coefficients.SetTint(color);
        public void SetMagnitude(double magnitude) => Coefficients.SetMagnitude(magnitude);
    }

    /// <summary>
    /// Ozone layer placed by Altitude and Extent. Unlike Rayleigh and Mie, it is not changed by
    /// RescaleAtmosphere or ThickenAtmosphere and does not enter the boundary height.
    /// </summary>
    public class OzoneReference : IDataReference
    {
        [XmlElement("Coefficients")]
        public ScatteringCoefficientsReference Coefficients = new();
        [XmlElement("Altitude")]
        public DistanceReference Altitude = new DistanceReference(0, DistanceUnit.Kilometers);
        [XmlElement("Extent")]
        public DistanceReference Extent = new DistanceReference(0, DistanceUnit.Kilometers);

        public bool IsValid() => Coefficients.IsValid() && !Altitude.IsNaN() && Extent.IsValid();

        public void OnDataLoad(Mod mod)
        {
            Coefficients.OnDataLoad(mod);
            Altitude.OnDataLoad(mod);
            Extent.OnDataLoad(mod);
        }

        public void SetAltitude(double value, DistanceUnit unit)
        {
            Altitude = new DistanceReference(value, unit);
        }

        public void SetExtent(double value, DistanceUnit unit)
        {
            Extent = new DistanceReference(value, unit);
        }

        public void SetTint(double3 color) => Coefficients.SetTint(color);
        public void SetMagnitude(double magnitude) => Coefficients.SetMagnitude(magnitude);
    }

    /// <summary>
    /// Per-channel scattering coefficients. After OnDataLoad or FromConsole, the stored values are
    /// 1/1000 of the entered ones, and _vector and _intensity cache them as a vector and its
    /// length. Every mutator below leaves R, G, B equal to _vector.
    /// </summary>
    public class ScatteringCoefficientsReference : IDataReference
    {
        [XmlAttribute("R")]
        public double R = 0;
        [XmlAttribute("G")]
        public double G = 0;
        [XmlAttribute("B")]
        public double B = 0;
 
        /// <summary>
        /// Length of _vector. It is 1 until OnDataLoad, FromConsole, Rescale or SetMagnitude sets
        /// it, and SetTint leaves it unchanged.
        /// </summary>
        public double Intensity { get => _intensity; }

        private double3 _vector;
        private double _intensity = 1;

        public bool IsValid() => !double.IsNaN(R) && !double.IsNaN(G) && !double.IsNaN(B);

        /// <summary>
        /// Returns the cached vector, which stays at its default until OnDataLoad or another
        /// mutator fills it; deserialized R, G, B alone do not set it.
        /// </summary>
        public static implicit operator double3(ScatteringCoefficientsReference reference) => reference._vector;

        /// <summary>
        /// Divides R, G, B in place, so it must run once per loaded instance; a second call would
        /// shrink them by another factor of 1000. Example: entered 3, 0, 4 become 0.003, 0, 0.004,
        /// with intensity 0.005.
        /// </summary>
        public void OnDataLoad(Mod mod)
        {
            R /= 1000.0;
            G /= 1000.0;
            B /= 1000.0;

            _vector = new double3(R, G, B);
            _intensity = _vector.Length();
        }

        /// <summary>
        /// Parses "r, g, b" with the invariant culture, so the decimal separator is a dot, and
        /// applies the same ×0.001 scaling as OnDataLoad. On a wrong component count or a parse
        /// error it logs and leaves every field as it was, because nothing is assigned until all
        /// three parses succeed.
        /// </summary>
        public void FromConsole(string input)
        {
            var components = input.Split(',');

            if (components.Length != 3)
            {
                Log.Error("Invalid format. Expected three comma-separated values for R, G, and B.");
                return;
            }

            try
            {
                var r = double.Parse(components[0].Trim(), CultureInfo.InvariantCulture);
                var g = double.Parse(components[1].Trim(), CultureInfo.InvariantCulture);
                var b = double.Parse(components[2].Trim(), CultureInfo.InvariantCulture);

                _vector = new double3(r, g, b) * 0.001;
                _intensity = _vector.Length();
                
                R = _vector.X;
                G = _vector.Y;
                B = _vector.Z; 
            }
            catch (FormatException)
            {
                Log.Error("Invalid numeric format. Ensure all values are valid numbers.");
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error while parsing: {ex.Message}");
            }
        }

        public double3 Get() => _vector;

        public void AppendAttributes(TreeString tree)
        {
            // Undoes the ×0.001 load scaling for display, e.g. 0.003 shows as 3.
            var temp = _vector / 0.001;
            TreeString.Variable("Coefficients", $"{temp.X}, {temp.Y}, {temp.Z} km^-1", tree);
        }

        /// <summary>
        /// Scales the fields and the cached vector together and recomputes the intensity, so all
        /// three stay in step.
        /// </summary>
        public void Rescale(double scale)
        {
            R *= scale;
            G *= scale;
            B *= scale;
            _vector *= scale;
            _intensity = _vector.Length();
        }

        /// <summary>
        /// Direction and size come from the tint times the current intensity, e.g. (1, 0, 0) with
        /// intensity 0.005 gives (0.005, 0, 0). _intensity is not recomputed, so it matches the new
        /// vector's length only for a tint of length 1.
        /// </summary>
        public void SetTint(double3 rayleighColor)
        {
            _vector = rayleighColor * _intensity;
            R = _vector.X;
            G = _vector.Y;
            B = _vector.Z;
        }

        /// <summary>
        /// Keeps the current direction and sets its length to magnitude, e.g. (0.003, 0, 0.004)
        /// with magnitude 0.01 becomes (0.006, 0, 0.008).
        /// </summary>
        public void SetMagnitude(double magnitude)
        {
            _intensity = magnitude;
            _vector = double3.NormalizeOrZero(_vector) * _intensity;
            R = _vector.X;
            G = _vector.Y;
            B = _vector.Z;
        }
    }
}
