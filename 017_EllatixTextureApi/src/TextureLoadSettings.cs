/*
 * Abstract base for loader-specific options passed to TextureLoader.
 */
namespace Ellatix.TextureApi;

public abstract class TextureLoadSettings;
