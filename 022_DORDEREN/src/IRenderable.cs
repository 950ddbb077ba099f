/*
 * IRenderable exposes a transform; IRenderer is disposable and rebuilds frame resources.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IRenderable
{
    float4x4 Transform { get; }
}

public interface IRenderer : IDisposable
{
    void RebuildFrameResources();
}
