/*
 * Wraps a view's int value in its own type; equality, hashing, ToString and the == and !=
 * operators all compare or use only that value.
 */
namespace RenderCore.Systems;

/// <summary>
/// A type-safe handle to a view.
/// </summary>
/// <param name="value"></param>
public struct ViewHandle(int value) : IEquatable<ViewHandle>
{
    /// <summary>
    /// Gets the underlying int value.
    /// </summary>
    public readonly int Value = value;

    #region Object

    public bool Equals(ViewHandle other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object? obj)
    {
        // Null and objects of any other type compare unequal.
        return obj is ViewHandle other && Equals(other);
    }

    /// <summary>
    /// Distinct values always give distinct hash codes, since the value itself is the hash.
    /// </summary>
    public override int GetHashCode()
    {
        return Value;
    }

    public override string ToString()
    {
        return Value.ToString();
    }

    #endregion

    #region Operators

    public static bool operator ==(ViewHandle left, ViewHandle right)
    {
        return left.Value == right.Value;
    }
    
    public static bool operator !=(ViewHandle left, ViewHandle right)
    {
        return left.Value != right.Value;
    }
    
    #endregion
}
