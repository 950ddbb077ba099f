using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// One DSP of a channel group's chain, loaded from XML. Each kind makes its FMOD DSP in OnDataLoad
/// and pushes its settings in Populate. Params map game values, by their Id hash, to DSP parameters
/// by Index: the values set in a frame combine under the Param's Rule, starting from the rule's
/// neutral value, and ApplyParameters writes the result.
/// </summary>
public abstract class DspReference : SerializedId
{
    [XmlIgnore]
    public Dsp FmodDsp;

    [XmlElement("Param")]
    public List<SoundParameterData> Parameters = [];

    [XmlIgnore]
    private readonly List<CachedSingleState> _states = [];

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        // Invalid parameters are dropped and logged, as sounds do.
        for (var i = Parameters.Count - 1; i >= 0; i--)
        {
            if (Parameters[i].IsValid() && Parameters[i].Index >= 0) continue;
            Parameters.RemoveAt(i);
            Log.Error($"Discarded invalid DSP parameter for {mod.Id}");
        }

        foreach (var parameter in Parameters)
        {
            parameter.OnDataLoad(mod);
            _states.Add(new CachedSingleState(parameter.Index, NeutralValue(parameter), parameter.Rule));
        }
    }

    /// <summary>
    /// The value a frame starts from: nothing added, nothing multiplied, and for Min and Max the
    /// end of the output range that any set value replaces.
    /// </summary>
    private static float NeutralValue(SoundParameterData parameter) => parameter.Rule switch
    {
        CachedSingleState.SetRule.Add => 0f,
        CachedSingleState.SetRule.Mul => 1f,
        CachedSingleState.SetRule.Min => float.Max(parameter.OutputMin, parameter.OutputMax),
        _ => float.Min(parameter.OutputMin, parameter.OutputMax)
    };

    public void SetParameter(KeyHash idHash, float value)
    {
        for (var i = 0; i < Parameters.Count; i++)
        {
            if (Parameters[i].IdHash == idHash)
                _states[i].Set(Parameters[i].MapValue(value));
        }
    }

    public void ApplyParameters()
    {
        foreach (var state in _states)
            state.Apply(FmodDsp);
    }
}
