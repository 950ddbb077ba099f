namespace Ellatix.ShaderCApi;

public static class CompileOptionsExtensions
{
    /// <summary>
    /// Resolves #include directives relative to the including file, through
    /// <see cref="ShaderC.Callbacks"/>.
    /// </summary>
    public static unsafe void SetDefaultIncludeCallbacks(this CompileOptions options) =>
        options.SetIncludeCallbacks(new IncludeResolveFn(&ShaderC.Callbacks.Resolve), new IncludeResultReleaseFn(&ShaderC.Callbacks.Release), null);
}
