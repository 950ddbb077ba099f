/*
 * Holds a generator's power rating loaded from XML, resolves it on data load, checks it for
 * validity and gives a two-cell table row.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// An electrical power generator.
/// </summary>
public class GeneratorTemplate :
    SerializedId,
    IDataReference
{
    [XmlElement]
    public PowerReference Produced = new(0);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // The base load runs first, then the rating's own reference is resolved.
        Produced.OnDataLoad(mod);
    }

    /// <inheritdoc/>
    public override SerializedId Populate() => this;

    /// <inheritdoc/>
    public override TableString.Row ToRow()
    {
        // The row reads "Generator" followed by the template's Id.
        var args = new InlineArray2<string>();
        args[0] = "Generator";
        args[1] = Id;

        return TableString.Row.Create(args);
    }

    public bool IsValid() => Produced.IsValid();
}
