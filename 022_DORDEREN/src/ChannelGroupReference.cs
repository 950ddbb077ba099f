/*
 * Defines an audio channel group loaded from XML, with its volume, an optional parent ID and a
 * chain of DSP effects. Loading happens in two steps. OnDataLoad registers the group, creates its
 * group, loads each DSP and applies the volume. Populate then attaches the group under its parent
 * and inserts the DSPs, so the parent must already be registered and created by then. Parameter
 * changes are forwarded to every DSP in the chain.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class ChannelGroupReference : SerializedId, IKeyed
{
    [XmlAttribute("Volume")]
    public float Volume = 1f;
    [XmlAttribute("ParentId")]
    public string? ParentId;

    [XmlIgnore]
    public Ellatix.FmodApi.ChannelGroup ChannelGroup { get; private set; }
    [XmlIgnore]
    public Ellatix.FmodApi.ChannelGroup? ParentChannelGroup { get; private set; }
    /// <summary>
    /// Each element name maps to one DSP subclass, and the list keeps the element order from the
    /// XML.
    /// </summary>
    [XmlElement("Reverb", typeof(DigitalReverb))]
    [XmlElement("Compressor", typeof(Compressor))]
    [XmlElement("MultibandEq", typeof(MultibandEq))]
    [XmlElement("Delay", typeof(Delay))]
    [XmlElement("ConvolutionReverb", typeof(ConvolutionReverb))]
    [XmlElement("Send", typeof(DspSend))]
    [XmlElement("Return", typeof(DspReturn))]
    public List<DspReference> DspChain = [];
    public static string DefaultId => EnumCollections.ChannelGroupTypes.GetName(ChannelGroupType.Master)!;

    // Necessary for serialization
    public ChannelGroupReference()
    {
    }

    // For when we want to create our own and skip parsing from XML
    public ChannelGroupReference(ChannelGroupType groupType, Ellatix.FmodApi.ChannelGroup group)
    {
        // Groups built in code skip XML loading. They become referenceable only when the enum name
        // is non-empty.
        Id = groupType.ToString();
        ChannelGroup = group;
        IsReferenceable = !string.IsNullOrEmpty(Id);
        SetHash();
    }
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // Reference entries are not supported and throw.
        if (IsReference()) throw new NotImplementedException();
        ModLibrary.Register(this);
        GameAudio.CreateFmodChannelGroup(this, out var channelGroup, out var result);
        // A non-Ok creation result aborts loading; the exception message includes the group Id.
        if (result != Ellatix.FmodApi.Result.Ok)
            throw new Exception("Failed To Create Fmod ChannelGroup " + Id);
        ChannelGroup = channelGroup;
        foreach (var dsp in DspChain)
        {
            dsp.OnDataLoad(mod);
        }
        Ellatix.FmodApi.Fmod.TrySetVolume(this.ChannelGroup, Volume);
    }

    public override SerializedId? Populate()
    {
        // A missing ParentId means "Master". A group whose Id equals its parent ID is the root: it
        // returns without attaching itself or inserting its DSPs.
        var parentId = string.IsNullOrEmpty(ParentId) ? "Master" : ParentId;
        if (String.Equals(Id, parentId)) return this;
        ParentChannelGroup = ModLibrary.Get<ChannelGroupReference>(parentId).ChannelGroup;
        Ellatix.FmodApi.Fmod.AddGroup(ParentChannelGroup!.Value, ChannelGroup, true);
        // Walks the chain backwards and inserts each DSP at the index GetNumDsps returns. For a
        // chain [A, B, C], C is inserted first, then B, then A.
        for (var i = DspChain.Count - 1; i >= 0; --i)
        {
            var dsp = DspChain[i];
            dsp.Populate();
            var index = Ellatix.FmodApi.Fmod.GetNumDsps(ChannelGroup);
            Ellatix.FmodApi.Fmod.AddDsp(ChannelGroup, index, dsp.FmodDsp);
        }
        return this;
    }
    // For adjusting one parameter and having the change immediately effect the audio
    public void SetParameter(KeyHash idHash, float value)
    {
        // Forwards to each DSP in chain order; the change takes effect immediately.
        foreach (var dsp in DspChain) dsp.SetParameter(idHash, value);
    }
    public void ApplyParameters()
    {
        // Applies every DSP's stored parameters in one pass.
        foreach (var dsp in DspChain) dsp.ApplyParameters();
    }
    public int LookupIndex { get; set; }
}
