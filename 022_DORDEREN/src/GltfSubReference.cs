/*
 * A sub-asset reference that adds an AssetId read from an XML attribute, empty by default.
 */
using Ellatix.Logging;
using System.Xml.Serialization;

namespace DORDEREN;

public class GltfSubReference : SubAssetReference
{
    [XmlAttribute("AssetId")]
    public string AssetId = string.Empty;

    public GltfSubReference()
    {
    }
}
