/*
 * Holds one settable, removable index buffer and exposes its index count.
 */
using Ellatix.Collections;

namespace Ellatix.Render.Mesh;

public interface IIndexBufferStorage
{
    NativeStrideList IndexBuffer { get; }
    void SetIndexBuffer(NativeStrideList indexList);
    void RemoveIndexBuffer();
    int IndexCount { get; }
}
