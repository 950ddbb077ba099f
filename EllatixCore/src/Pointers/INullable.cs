namespace Ellatix.Pointers;

/// <summary>
/// A handle or pointer type that can stand for nothing (a null native handle).
/// </summary>
public interface INullable
{
    bool IsNull();
}
