/*
 * A deserialized <Reactant> reference whose MassShare defaults to 1 until CreateReactants
 * normalizes the shares.
 */
using System.Xml.Serialization;

namespace DORDEREN;

// A <Reactant> element, as deserialized.

public class ReactantReference : SerializedId
{
    [XmlAttribute]
    public double MassShare = 1;

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() =>
        TableString.Row.Create([nameof(Reactant), Id]);
}
