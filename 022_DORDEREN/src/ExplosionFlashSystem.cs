using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Keeps the light flashes of explosions for their life, each anchored where its explosion went off.
/// </summary>
public static class ExplosionFlashSystem
{
    /// <summary>
    /// Hard cap on flashes kept at once; the oldest gives way.
    /// </summary>
    private const int MAX_FLASHES = 32;

    private struct Flash
    {
        public BubbleOrigin Anchor;
        public ExplosionFlashSpec Spec;
        public float Scale;
        public double SpawnTime;
    }

    private static readonly List<Flash> _flashes = new(MAX_FLASHES);

    /// <summary>
    /// Keeps a flash at the anchor, its range grown by the intensity's cube-root scale. Flashes
    /// past their life are dropped first.
    /// </summary>
    public static void Spawn(in BubbleOrigin anchor, in ExplosionFlashSpec flash, float scale)
    {
        // An anchor without a parent cannot be placed.
        if (anchor.Parent == null) return;

        double now = Universe.GetElapsedSeconds();
        _flashes.RemoveAll(f => now - f.SpawnTime >= f.Spec.LifeSeconds);
        if (_flashes.Count >= MAX_FLASHES) _flashes.RemoveAt(0);
        _flashes.Add(new Flash { Anchor = anchor, Spec = flash, Scale = scale, SpawnTime = now });
    }

    /// <summary>
    /// The anchor's position relative to the camera (ego space): the parent's ego position plus the
    /// anchor's CCI offset turned into CCE.
    /// </summary>
    public static double3 ResolveAnchorEgo(in BubbleOrigin anchor, Camera camera)
    {
        anchor.GetStatesCci(out var positionCci, out _);
        return camera.EclToEgo(anchor.Parent.GetPositionEcl()) + Double3Ex.Transform(positionCci, anchor.Parent.GetCci2Cce());
    }
}
