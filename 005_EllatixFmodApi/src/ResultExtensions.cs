namespace Ellatix.FmodApi;

public static class ResultExtensions
{
    /// <summary>
    /// Throws for any result but Ok; the plain forms of the bindings call this on their Try form.
    /// </summary>
    public static void Check(this Result result)
    {
        if (result != Result.Ok) throw new FmodResultException(result.ToString());
    }
}

public static partial class Fmod
{
    /// <summary>
    /// The generated extensions call Check unqualified, which an extension method cannot serve.
    /// </summary>
    private static void Check(Result result) => result.Check();
}

public class FmodResultException(string message) : Exception(message);
