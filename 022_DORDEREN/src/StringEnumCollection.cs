/*
 * Gives an EnumCollection string display names, and looks values up by name case-insensitively.
 */
using System;
using System.Text;
using Tomlet;
using Tomlet.Models;

namespace DORDEREN;

public class StringEnumCollection<TEnum> : EnumCollection<TEnum, string>
    where TEnum : struct, Enum, IConvertible
{
    public StringEnumCollection(bool valueCase = true)
        : base(valueCase)
    {
    }

    public StringEnumCollection(params EnumMapping<TEnum>[] input)
        : base(input)
    {
    }

    public override string GetNameFromIndex(int index) => Names[index];

    /// <summary>
    /// Registers TomlEnum's converters with Tomlet, and those converters write the declared enum
    /// names, not the display Names.
    /// </summary>
    public void RegisterMapper()
    {
        var enumMapper =
            new TomlEnum<TEnum>();
        TomletMain.RegisterMapper<TEnum>(enumMapper.Serialize, enumMapper.Deserialize);
    }

    /// <summary>
    /// Returns default when no name matches, which cannot be told apart from a real value of zero.
    /// TryGet reports the miss instead.
    /// </summary>
    public TEnum GetValue(string stageString)
    {
        for (int i = 0; i < Length; i++)
        {
            if (string.Equals(Names[i], stageString, StringComparison.InvariantCultureIgnoreCase))
            {
                return Values[i];
            }
        }

        return default;
    }

    /// <summary>
    /// Joins the display names in value order, for example "Alpha, Beta, Gamma".
    /// </summary>
    public string PrintAll()
    {
        var items = new StringBuilder();
        for (var j = 0; j < Length; j++)
        {
            if (j > 0)
                items.Append(", ");
            items.Append(Names[j]);
        }

        return items.ToString();
    }

    public bool TryGet(string stageString, out TEnum o)
    {
        for (int i = 0; i < Length; i++)
        {
            if (string.Equals(Names[i], stageString, StringComparison.InvariantCultureIgnoreCase))
            {
                o = Values[i];
                return true;
            }
        }

        o = default;
        return false;
    }
}
