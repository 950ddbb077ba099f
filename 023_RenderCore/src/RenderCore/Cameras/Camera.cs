/*
 * Builds a view matrix from the transform's own matrix: scale is dropped, and the decomposed
 * rotation turns the world forward and up axes into the camera's look direction and up vector.
 */
using Ellatix.Numerics;
using Core;

namespace RenderCore.Cameras;

public class Camera : Transform
{
    public float4x4 CreateViewMatrix()
    {
        float4x4.Decompose(GetMatrix(), out _, out var rot, out var position);
        
        // use our worldspace basis vectors under the camera rotation to derive the required vectors for LookAt
        var forward = float3.Transform(World.Forward, rot);
        var up = float3.Transform(World.Up, rot);
        
        return float4x4.CreateLookAt(position, position + forward, up);
    }
}
