/*
 * Marks methods whose return value should not be discarded; it carries no data.
 */
namespace JetBrains.Annotations;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class MustUseReturnValueAttribute : Attribute
{
}
