/*
 * Converts enum values to and from TOML strings using declared member names.
 */
using System;
using Tomlet.Attributes;
using Tomlet.Models;

namespace DORDEREN;

public class TomlEnum<T> : TomlValue where T : struct, Enum
{
    public override string StringValue { get; }
    public override string SerializedValue { get; }

    public TomlValue Serialize(T t)
    {
        return new TomlString(t.ToString());
    }

    /// <summary>
    /// Returns default(T) for non-string values and for text that Enum.TryParse rejects. The parse
    /// is case-sensitive.
    /// </summary>
    public T Deserialize(TomlValue value)
    {
        if (value is not TomlString str)
        {
            return default;
        }

        return Enum.TryParse<T>(str.Value, out T parsed) ? parsed : default;
    }
}
