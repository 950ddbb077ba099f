/*
 * XML-serialized records of resource contents per part and per vehicle, plus a combo-box wrapper
 * for a FlowRule. Validity and load handling flow from the vehicle record to each part record and
 * then to each mole entry. The Mod passed to OnDataLoad is handed down unchanged.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi.Abstractions;


namespace DORDEREN;

public class PartResourceData: IDataReference
{
    /// <summary>
    /// Gets or sets the m_part instance identifier
    /// </summary>
    [XmlElement("PartInstanceId")]
    public ulong PartInstanceId;

    /// <summary>
    /// Gets or sets the m_sub part
    /// </summary>
    [XmlElement("SubPartInstanceId")]
    public ulong SubPartInstanceId;

    [XmlElement("Moles")]
    public List<MoleResourceData> Moles = new();

    public bool IsValid()
    {
        // Starts true and is ANDed with each entry, so an empty list is valid and any invalid
        // entry makes the whole part invalid.
        var b = true;

        // &= does not short-circuit, so IsValid runs on every entry even after one fails.
        foreach (var mole in Moles) 
            b &= mole.IsValid();

        return b;
    }

    public void OnDataLoad(Mod mod)
    {
        foreach (var mole in Moles) 
            mole.OnDataLoad(mod);
    }
}

public class VehicleResourceData: IDataReference
{
    [XmlElement("Resources")]
    public List<PartResourceData> PartResources = new();

    public bool IsValid()
    {
        var b = true;

        foreach (var partR in PartResources) 
            b &= partR.IsValid();

        return b;
    }

    public void OnDataLoad(Mod mod)
    {
        foreach (var partR in PartResources) 
            partR.OnDataLoad(mod);
    }
}

public struct FlowRuleObject(FlowRule flowRule) : IComboable
{
    public FlowRule FlowRule { get; private set; } = flowRule;

    /// <summary>
    /// The key and the display name are the same ToString text, so rules that print alike cannot be
    /// told apart.
    /// </summary>
    public string GetKey()
    {
        return FlowRule.ToString();
    }

    public string GetName()
    {
        return FlowRule.ToString();
    }

    public bool IsEnabled => true;
}
