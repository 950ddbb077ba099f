/*
 * Disposes every element of a span, array or sequence in order. An exception from one element
 * stops the loop, and the elements after it are left undisposed.
 */
namespace Ellatix.VulkanApi.Abstractions;

public static class DisposableExtensions
{
    public static void Dispose<T>(this Span<T> inObjects) where T : IDisposable
    {
        foreach (var obj in inObjects)
        {
            obj.Dispose();
        }
    }

    public static void Dispose<T>(this T[] inObjects) where T : IDisposable
    {
        foreach (var obj in inObjects)
        {
            obj.Dispose();
        }
    }

    public static void Destroy<T>(this IEnumerable<T> inObjects) where T : IDisposable
    {
        foreach (var obj in inObjects)
        {
            obj.Dispose();
        }
    }
}
