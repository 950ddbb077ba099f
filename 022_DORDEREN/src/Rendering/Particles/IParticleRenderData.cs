namespace DORDEREN.Rendering.Particles;

/// <summary>
/// Per-particle render state written by the particle compute shaders and read by the renderers.
/// </summary>
public interface IParticleRenderData;
