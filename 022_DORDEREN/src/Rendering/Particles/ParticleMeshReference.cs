/*
 * Specialises MeshFileReference for particle meshes, adding only an empty parameterless
 * constructor.
 */
using System.Xml.Serialization;
using DORDEREN.Rendering;

namespace DORDEREN.Rendering.Particles;

public class ParticleMeshReference : MeshFileReference
{
    public ParticleMeshReference()
    {
    }
}
