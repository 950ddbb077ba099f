using System;
using Ellatix.Numerics;
using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// Draws a parachute canopy from its cloth: the panel seams, that is every ring of canopy nodes and
/// every spoke from the apex to the hem, then the suspension lines and the riser down to the pin,
/// placed by the cloth node positions each frame and drawn white as gizmo lines (the canopy
/// material has no part in seams).
/// </summary>
public sealed class ChuteRenderable : IDisposable
{
    private readonly ChuteClothTopology _topology;
    private readonly float4 _color;
    private double3[] _nodesEgo = [];

    public ChuteRenderable(ChuteClothTopology topology, string? materialId)
    {
        _topology = topology;
        _color = float4.One;
    }

    /// <summary>
    /// positions are the cloth nodes local to the attach point; localToEgo places them relative to
    /// the camera. The bone scales and deltas, diameter and dt shape nothing drawn as seams.
    /// </summary>
    public void Draw(ViewHandle view, float3[] positions, float[] boneScales, floatQuat[] boneDeltas, in double4x4 localToEgo, float diameter, double dt)
    {
        if (_nodesEgo.Length < positions.Length) _nodesEgo = new double3[positions.Length];
        for (int i = 0; i < positions.Length; i++)
            _nodesEgo[i] = double3.Transform(positions[i], in localToEgo);

        var gizmos = Program.GizmosRenderer;
        const int spokes = ChuteClothTopology.Spokes;
        for (int ring = 0; ring < ChuteClothTopology.Rings; ring++)
        {
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                int node = CanopyNode(ring, spoke);
                gizmos.DrawLine(_nodesEgo[node], _nodesEgo[CanopyNode(ring, (spoke + 1) % spokes)], _color);
                int above = ring == 0 ? _topology.ApexIndex : CanopyNode(ring - 1, spoke);
                gizmos.DrawLine(_nodesEgo[above], _nodesEgo[node], _color);
            }
        }

        // The suspension lines from the hem to the confluence and the riser on to the pin.
        for (int link = _topology.LineLinkStartIndex; link < _topology.ConstraintA.Length; link++)
            gizmos.DrawLine(_nodesEgo[_topology.ConstraintA[link]], _nodesEgo[_topology.ConstraintB[link]], _color);
    }

    /// <summary>
    /// Canopy node indices are 1 + ring * Spokes + spoke; node 0 is the apex.
    /// </summary>
    private static int CanopyNode(int ring, int spoke) => 1 + ring * ChuteClothTopology.Spokes + spoke;

    /// <summary>
    /// Seams are drawn each frame through the gizmo lines and keep nothing to release.
    /// </summary>
    public void Dispose()
    {
        _nodesEgo = [];
    }
}
