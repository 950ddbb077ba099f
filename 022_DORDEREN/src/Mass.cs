/*
 * Defines two data-loaded quantities, a mass in kilograms and a mass flow rate in kilograms per
 * second, each read from optional XML unit attributes. Fields default to NaN, meaning not given;
 * OnDataLoad, also run by the valued constructors, converts every given field to the base unit and
 * sums them into a private value that the implicit double conversion exposes. Text output goes
 * through ContextReference and ToNearest, which picks a display unit by the value's size.
 */
using System;
using System.Xml.Serialization;
using Core;

namespace DORDEREN
{
    /// <summary>
    /// Applies a mass value in the constructor and supports conversions to various mass units.
    /// </summary>
    public class MassReference : ContextReference
    {
        /// <summary>
        /// Yields NaN for an instance built with the parameterless constructor until OnDataLoad
        /// runs.
        /// </summary>
        public static implicit operator double(MassReference m) => m._value;

        /// <summary>
        /// Any mix of fields is allowed and they add up: Kg = 1 with G = 500 loads as 1.5 kg.
        /// </summary>
        [XmlAttribute("Suns")] public double Suns = double.NaN;
        [XmlAttribute("Jupiters")] public double Jupiters = double.NaN;
        [XmlAttribute("Earths")] public double Earths = double.NaN;
        [XmlAttribute("Lunars")] public double Lunars = double.NaN;
        /// <summary>
        /// The XML attribute name Tonnes maps onto field T.
        /// </summary>
        [XmlAttribute("Tonnes")] public double T = double.NaN;
        [XmlAttribute("Yg")] public double Yg = double.NaN;
        [XmlAttribute("Zg")] public double Zg = double.NaN;
        [XmlAttribute("Eg")] public double Eg = double.NaN;
        [XmlAttribute("Pg")] public double Pg = double.NaN;
        [XmlAttribute("Tg")] public double Tg = double.NaN;
        [XmlAttribute("Gg")] public double Gg = double.NaN;
        [XmlAttribute("Mg")] public double Mg = double.NaN;
        [XmlAttribute("Kg")] public double Kg = double.NaN;
        [XmlAttribute("G")] public double G = double.NaN;

        [XmlIgnore] private double _value = double.NaN;

        /// <summary>
        /// Starting from 0 means an instance with no field set loads as 0, which IsValid rejects.
        /// </summary>
        private void SetValue()
        {
            _value = 0;
            // Fields are checked one by one, so an unset field adds nothing rather than turning
            // the sum into NaN.
            if(!double.IsNaN(Kg))
                _value += Kg;
            if(!double.IsNaN(G))
                _value += G * 0.001;
            // Each SI prefix is converted to grams and then to kilograms: Mg = 2 gives 2 × 1e6 ×
            // 0.001 = 2000 kg.
            if(!double.IsNaN(Mg))
                _value += Mg * 1e6 * 0.001;
            if(!double.IsNaN(Gg))
                _value += Gg * 1e9 * 0.001;
            if(!double.IsNaN(Tg))
                _value += Tg * 1e12 * 0.001;
            if(!double.IsNaN(Pg))
                _value += Pg * 1e15 * 0.001;
            if(!double.IsNaN(Eg))
                _value += Eg * 1e18 * 0.001;
            if(!double.IsNaN(Zg))
                _value += Zg * 1e21 * 0.001;
            if(!double.IsNaN(Yg))
                _value += Yg * 1e24 * 0.001;
            if(!double.IsNaN(T))
                _value += T * 1e3;
            // Astronomical units use a fixed kilogram mass per body.
            if(!double.IsNaN(Lunars))
                _value += Lunars * 7.349e22;
            if(!double.IsNaN(Earths))
                _value += Earths * 5.97219e24;
            if(!double.IsNaN(Jupiters))
                _value += Jupiters * 1.89819e27;
            if(!double.IsNaN(Suns))
                _value += Suns * 1.98841e30;
        }

        /// <summary>
        /// Initializes a new instance of the MassReference class with the default mass.
        /// </summary>
        public MassReference() { }

        /// <summary>
        /// Initializes a new instance of the MassReference class with the specified mass in kilograms.
        /// </summary>
        public MassReference(double massKg) : this(Mod.Empty, massKg) { }

        /// <summary>
        /// Initializes a new instance of the MassReference class with the specified mass in kilograms.
        /// </summary>
        public MassReference(Mod mod, double massKg)
        {
            // Only Kg is set before the shared load path computes the value, so the other fields
            // stay NaN.
            Kg = massKg;
            OnDataLoad(mod);
        }

        /// <summary>
        /// The mod argument is not used; loading recomputes from the fields, so a field changed
        /// after construction takes effect only when this runs again.
        /// </summary>
        public sealed override void OnDataLoad(Mod mod) => SetValue();
        /// <summary>
        /// Zero and negative masses count as invalid, as does an instance never loaded.
        /// </summary>
        public override bool IsValid() => !double.IsNaN(_value) && (_value > 0);

        /// <summary>
        /// Returns a string of an obsurdly large mass to the closest SI unit.
        /// </summary>
        public static ReadOnlySpan<char> ToNearest(double value, Span<char> buffer, int decimals = 2)
        {
            // Writes into the caller's buffer and returns the part that was written.
            var sb = new SpanBuilder(buffer);
            ToNearest(value, ref sb, decimals);
            return sb.Written;
        }

        protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);

        /// <summary>
        /// Indexed by the clamped decimals, so -3 behaves as 0 and 12 as 9.
        /// </summary>
        private static readonly string[] _toNearestFormats = ["F0", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9"];
        public static void ToNearest(double value, ref SpanBuilder sb, int decimals = 2)
        {
            var fmt = _toNearestFormats[Math.Clamp(decimals, 0, 9)];
            double mass = value;
            // Cases are tried top down, so each upper bound is inclusive: exactly 1000 kg prints
            // as 1000.00 kg, not 1.00 t.
            switch (mass)
            {
                case < 0:
                    sb.Append("Invalid".AsSpan()); break;
                // double.Epsilon is the smallest positive double, so this catches zero.
                case <= double.Epsilon:
                    sb.Append("0 kg".AsSpan()); break;
                // With the default two decimals, 0.25 prints as 250.00 g.
                case <= 1:
                    sb.Append(value * 1000, fmt);
                    sb.Append(" g".AsSpan());
                    break;
                case <= 1e3:
                    sb.Append(value, fmt);
                    sb.Append(" kg".AsSpan());
                    break;
                case <= 1e6:
                    sb.Append(value / 1e3, fmt);
                    sb.Append(" t".AsSpan());
                    break;
                case <= 1e9:
                    sb.Append(value / 1e6, fmt);
                    sb.Append(" kt".AsSpan());
                    break;
                case <= 1e12:
                    sb.Append(value / 1e9, fmt);
                    sb.Append(" Mt".AsSpan());
                    break;
                // Above 1e12 kg the scale jumps to planetary units; this band reaches 1000 Earth
                // masses, so 6e26 kg prints as 100.47 Earth Masses.
                case <= 5.97219e24 * 1e3:
                    sb.Append(value / 5.97219e24, fmt);
                    sb.Append(" Earth Masses".AsSpan());
                    break;
                // Up to 1000 Jupiter masses; anything larger is shown in Solar masses.
                case <= 1.89819e27 * 1e3:
                    sb.Append(value / 1.89819e27, fmt);
                    sb.Append(" Jupiter Masses".AsSpan());
                    break;
                default:
                    sb.Append(value / 1.98841e30, fmt);
                    sb.Append(" Solar Masses".AsSpan());
                    break;
            }
        }
    }

    /// <summary>
    /// Applies a mass rate of change in the constructor and supports conversions to various mass rate units.
    /// </summary>
    public class MassRateReference : ContextReference
    {
        /// <summary>
        /// Returns kilograms per second, NaN for an instance built without a rate and never loaded.
        /// </summary>
        public static implicit operator double(MassRateReference m) => m._value;

        [XmlAttribute("KgPerSecond")] public double KgPerSecond = double.NaN;
        [XmlAttribute("KgPerMinute")] public double KgPerMinute = double.NaN;
        [XmlAttribute("KgPerHour")] public double KgPerHour = double.NaN;
        [XmlAttribute("KgPerDay")] public double KgPerDay = double.NaN;
        [XmlAttribute("KgPerWeek")] public double KgPerWeek = double.NaN;
        [XmlAttribute("KgPerMonth")] public double KgPerMonth = double.NaN;
        [XmlAttribute("KgPerYear")] public double KgPerYear = double.NaN;

        [XmlIgnore] private double _value = double.NaN; // kg/s

        private void SetValue()
        {

            // Rates from every given field add up: KgPerHour = 7200 contributes 7200 / 3600 = 2
            // kg/s.
            _value = 0;

            if(!double.IsNaN(KgPerSecond))
                _value += KgPerSecond;

            if(!double.IsNaN(KgPerMinute))
                _value += KgPerMinute / 60.0;

            if(!double.IsNaN(KgPerHour))
                _value += KgPerHour / 3600.0;

            if(!double.IsNaN(KgPerDay))
                _value += KgPerDay / 86400.0;

            if(!double.IsNaN(KgPerWeek))
                _value += KgPerWeek / 604800.0;

            if(!double.IsNaN(KgPerMonth))
                _value += KgPerMonth / 2_592_000.0; // 30 days

            if(!double.IsNaN(KgPerYear))
                _value += KgPerYear / 31_536_000.0; // 365 days
        }

        /// <summary>
        /// Initializes a new instance of the MassRateReference class with the default kg/s rate.
        /// </summary>
        public MassRateReference() { }

        /// <summary>
        /// Initializes a new instance of the MassRateReference class with the specified mass rate in kg/s.
        /// </summary>
        public MassRateReference(double massRateKgPerSecond) : this(Mod.Empty, massRateKgPerSecond) { }

        /// <summary>
        /// Initializes a new instance of the MassRateReference class with the specified mass rate in kg/s.
        /// </summary>
        public MassRateReference(Mod mod, double massRateKgPerSecond)
        {
            // Only KgPerSecond is set before the shared load path computes the value.
            KgPerSecond = massRateKgPerSecond;
            OnDataLoad(mod);
        }

        public sealed override void OnDataLoad(Mod mod) => SetValue();
        /// <summary>
        /// Unlike MassReference, zero and negative rates are valid; only a NaN value fails.
        /// </summary>
        public override bool IsValid() => !double.IsNaN(_value);

        public static void ToNearest(double value, ref SpanBuilder sb)
        {
            // The unit is chosen from the magnitude but the signed value is printed, so -0.5 kg/s
            // falls in the per-minute band and prints as -30.00 kg/min.
            double magnitude = Math.Abs(value);

            double mass = magnitude;
            switch (mass)
            {
                case <= MathEx.DoubleEpsilon:
                    sb.Append("0 kg/s".AsSpan()); break;
                // Bands are tried from largest down; a rate of exactly 1 kg per day, 1/86400 kg/s,
                // prints as 1.00 kg/day.
                case >= 1:
                    sb.Append(value, "F2".AsSpan());
                    sb.Append(" kg/s".AsSpan());
                    break;
                case >= (1.0 / 60.0):
                    sb.Append(value * 60, "F2".AsSpan());
                    sb.Append(" kg/min".AsSpan());
                    break;
                case >= (1.0 / 3600.0):
                    sb.Append(value * 3600, "F2".AsSpan());
                    sb.Append(" kg/h".AsSpan());
                    break;
                case >= (1.0 / 86400.0):
                    sb.Append(value * 86400.0, "F2".AsSpan());
                    sb.Append(" kg/day".AsSpan());
                    break;
                case >= (1.0 / 604800.0):
                    sb.Append(value * 604800.0, "F2".AsSpan());
                    sb.Append(" kg/week".AsSpan());
                    break;
                case >= (1.0 / 2_592_000.0):
                    sb.Append(value * 2_592_000.0, "F2".AsSpan());
                    sb.Append(" kg/month".AsSpan());
                    break;
                // Any rate under one kilogram per month that is above the zero threshold is shown
                // per year.
                default:
                    sb.Append(value * 31_536_000.0, "F2".AsSpan());
                    sb.Append(" kg/year".AsSpan());
                    break;
            }
        }

        /// <summary>
        /// Returns a string of an obsurdly large mass rate to the closest SI unit.
        /// </summary>
        public static ReadOnlySpan<char> ToNearest(double value, Span<char> buffer)
        {
            var sb = new SpanBuilder(buffer);
            ToNearest(value, ref sb);
            return sb.Written;
        }

        protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);
    }
}
