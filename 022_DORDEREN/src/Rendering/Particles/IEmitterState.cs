namespace DORDEREN.Rendering.Particles;

/// <summary>
/// Per-emitter state handed to the particle compute shaders.
/// </summary>
public interface IEmitterState;
