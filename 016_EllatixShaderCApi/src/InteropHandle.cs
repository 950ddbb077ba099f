namespace Ellatix.ShaderCApi;

/// <summary>
/// Marks a struct that is nothing but an opaque native handle, passed to and returned from native
/// calls by value.
/// </summary>
[AttributeUsage(AttributeTargets.Struct)]
public sealed class InteropHandleAttribute : Attribute;

public readonly partial struct CompileOptions
{
    private readonly nint _handle;
}

public readonly partial struct CompilationResult
{
    private readonly nint _handle;
}

public readonly partial struct Compiler
{
    private readonly nint _handle;
}
