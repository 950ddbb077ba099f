/*
 * Interfaces that expose one-dimensional or two-dimensional integer sizes.
 */
namespace Ellatix.Memory;

public interface ISize { int Size { get; } };
public interface ISize2D { int Width { get; } int Height { get; } };
