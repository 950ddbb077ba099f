using System;

namespace JetBrains.Annotations;

/// <summary>Indicates that the return value of annotated method should be used (not ignored).</summary>
[System.AttributeUsage(AttributeTargets.Method)]
internal sealed class MustUseReturnValueAttribute : Attribute
{
    /// <summary>
    /// Marker attribute. It carries no data.
    /// </summary>
    public MustUseReturnValueAttribute() { }
}
