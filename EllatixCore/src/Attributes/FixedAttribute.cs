namespace Ellatix.Attributes;

/// <summary>
/// Marks a returned span or reference as pointing into memory that does not move (native or
/// pinned), so taking its address without pinning is safe.
/// </summary>
[AttributeUsage(AttributeTargets.ReturnValue | AttributeTargets.Parameter | AttributeTargets.Property)]
public sealed class FixedAttribute : Attribute;
