namespace DORDEREN;

/// <summary>
/// Marks an enum whose names are shown through a <see cref="StringEnumCollection{TEnum}"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public sealed class StringEnumAttribute : Attribute;
