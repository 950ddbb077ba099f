namespace Ellatix.TextureApi;

/// <summary>
/// A texture extent counted in texels along X, Y and Z.
/// </summary>
public readonly record struct TexelCount3(int X, int Y, int Z);
