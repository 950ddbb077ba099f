namespace DORDEREN;

/// <summary>
/// Specialization constant ids the shaders declare.
/// </summary>
public static class ShaderSpecConstIds
{
    /// <summary>The cascaded shadow map filter mode, read by the fragment stage.</summary>
    public const int CsmFilter = 10;
}
