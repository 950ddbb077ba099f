/*
 * Pairs an enum value with the display name that replaces its declared name in EnumCollection.
 */
using System;
using Tomlet;

namespace DORDEREN;

public readonly struct EnumMapping<T>(T enumValue,
    string stringValue)
    where T : struct, Enum, IConvertible
{
    public readonly T EnumValue = enumValue;
    public readonly string StringValue = stringValue;
}
