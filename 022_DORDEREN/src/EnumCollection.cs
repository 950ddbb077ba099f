/*
 * Caches an enum's values, their int forms and display names, all in the same order, so code can
 * move between index, value and name. Display names come from explicit mappings or from the
 * declared names, converted with ToProper by default.
 */
using System;
using System.Globalization;
using Ellatix.Numerics;

namespace DORDEREN;

public abstract class EnumCollection<TEnum, TString>
    where TEnum : struct, Enum, IConvertible
{
    public TEnum[] Values;
    private readonly int[] _valuesAsInts;
    public readonly string[] Names;
    public int Length { get; }

    public abstract TString GetNameFromIndex(int index);

    public TEnum this[int i] => Values[i];

    public EnumCollection(params EnumMapping<TEnum>[] input)
    {
        Values = Enum.GetValues<TEnum>();
        Length = Values.Length;
        Names = Enum.GetNames<TEnum>();
        // The cast to int[] requires an int-backed enum and throws for any other underlying type.
        _valuesAsInts = (int[])Enum.GetValues(typeof(TEnum));
        foreach (var mapping in input)
        {
            // The enum value is used directly as the index into Names. It only hits the right name
            // when the values run 0, 1, 2 and so on without gaps.
            Names[(int)(object)mapping.EnumValue] = mapping.StringValue;
        }
    }

    public EnumCollection(bool toProper = true)
    {
        Values = Enum.GetValues<TEnum>();
        Length = Values.Length;
        Names = Enum.GetNames<TEnum>();
        _valuesAsInts = (int[])Enum.GetValues(typeof(TEnum));

        if (!toProper) return;
        for (int i = 0; i < Values.Length; i++)
        {
            var value = Names[i];
            Names[i] = value.ToProper();
        }
    }

    public int GetValueFromIndex(int index) => _valuesAsInts[index];

    public int GetValue(TEnum value) => value.ToInt32(CultureInfo.InvariantCulture);

    /// <summary>
    /// Searches by linear scan for the first entry with a matching int value. When none matches, it
    /// returns default, which is null for string names.
    /// </summary>
    public TString GetNameFromValue(int value, bool padded = false)
    {
        for (int i = 0; i < Length; i++)
        {
            if (_valuesAsInts[i] == value)
            {
                return GetNameFromIndex(i);
            }
        }

        return default!;
    }

    public TString GetName(TEnum value)
    {
        int sentValue = value.ToInt32(CultureInfo.InvariantCulture);

        for (int i = 0; i < Length; i++)
        {
            if (_valuesAsInts[i] == sentValue)
            {
                return GetNameFromIndex(i);
            }
        }

        return default!;
    }
}
