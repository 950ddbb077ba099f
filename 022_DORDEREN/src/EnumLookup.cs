/*
 * Maps one enum to another through an array indexed by the input value's integer, filled from a
 * list of input and output pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORDEREN;

public class EnumMapping<TInput, TOutput>(TInput input, TOutput output)
    where TInput : Enum
    where TOutput : Enum
{
    public TInput Input { get; } = input;
    public TOutput Output { get; } = output;
}

public class EnumLookup<TInput, TOutput>
    where TInput : Enum
    where TOutput : Enum
{
    /// <summary>
    /// Static, so every instance with the same type arguments shares one table, and constructing
    /// another instance replaces it.
    /// </summary>
    private static TOutput[] _lookup;

    public EnumLookup(List<EnumMapping<TInput, TOutput>> input)
    {
        // The table length is the largest input value plus one; for inputs 0 and 3 the length is
        // 4, and indices 1 and 2 hold default(TOutput). An empty list makes Max throw.
        var max = input.Max(mapping => (int)(object)mapping.Input);
        _lookup = new TOutput[max + 1];

        foreach (var entry in input) _lookup[(int)(object)entry.Input] = entry.Output;
    }

    public TOutput Get(TInput flag)
    {
        int index = (int)(object)flag;
        if (index < 0 || index >= _lookup.Length) throw new ArgumentOutOfRangeException(nameof(flag), flag, null);
        return _lookup[index];
    }

    public TOutput GetOrDefault(TInput flag, TInput defaultValue)
    {
        int index = (int)(object)flag;
        // An out-of-range flag falls back to the mapping of defaultValue, and that lookup throws
        // if defaultValue is itself out of range.
        if (index < 0 || index >= _lookup.Length) return Get(defaultValue);
        return _lookup[index];
    }
}
