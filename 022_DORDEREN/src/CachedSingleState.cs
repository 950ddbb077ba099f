/*
 * Holds one float DSP parameter that callers combine during a frame and that is sent to FMOD only
 * when it has changed. Set folds each incoming value into Value using the chosen SetRule, and
 * Apply writes the result to the parameter at Index. Apply then resets Value to DefaultValue, so
 * the next frame's Set calls start again from the default.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN
{
    public class CachedSingleState
    {
        /// <summary>
        /// Chooses how Set combines a new value with the current one. The XML names match the
        /// member names.
        /// </summary>
        public enum SetRule
        {
            [XmlEnum("Add")] Add,
            [XmlEnum("Mul")] Mul,
            [XmlEnum("Min")] Min,
            [XmlEnum("Max")] Max
        }

        public int Index { get; }
        public SetRule Rule { get; }
        public float DefaultValue { get; }

        public float Value
        {
            get => _value;
            set
            {
                // float.Equals treats NaN as equal to NaN, so assigning NaN twice does not mark
                // the state dirty again.
                if (value.Equals(_value))
                    return;

                _value = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Starts true, so the first Apply always sends a value, even when that value is the
        /// default.
        /// </summary>
        public bool IsDirty { get; private set; } = true;
        private float _value;

        public CachedSingleState(int index, float defaultValue, SetRule rule)
        {
            DefaultValue = defaultValue;
            // The backing field starts at 0, so IsDirty flips here only when the default is
            // non-zero; the initializer above already covers the zero case.
            Value = DefaultValue;
            Index = index;
            Rule = rule;
        }

        public void Apply(Ellatix.FmodApi.Dsp fmodDsp)
        {
            if (IsDirty)
            {
                // The reset on the next line runs after IsDirty is cleared, so it marks the state
                // dirty again whenever the value just sent differs from the default. Example with
                // Add and default 0: Set(2) and Set(3) give 5, Apply sends 5 and resets to 0. If
                // no Set follows, the next Apply sends 0.
                Fmod.TrySetParameterFloat(fmodDsp, Index, Value);
                IsDirty = false;
                Value = DefaultValue;
            }
        }

        public void Set(float value)
        {
            switch (Rule)
            {
                case SetRule.Add:
                    Value += value;
                    break;
                case SetRule.Mul:
                    Value *= value;
                    break;
                case SetRule.Min:
                    Value = float.Min(Value, value);
                    break;
                case SetRule.Max:
                    Value = float.Max(Value, value);
                    break;
                default:
                    // Reached only for a SetRule value that is not one of the four declared
                    // members.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
