/*
 * Bepu narrow-phase callbacks that decide which collidable pairs generate contacts and give each
 * accepted manifold the same material. Pairs with no dynamic side are skipped, and dynamic-dynamic
 * pairs depend on the self-collision setting. Friction comes from the settings, while recovery
 * speed and contact springiness are fixed.
 */
using System.Runtime.CompilerServices;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Constraints;

namespace DORDEREN;

internal readonly struct ClothNarrowPhaseCallbacks : INarrowPhaseCallbacks
{
    public readonly ChuteBepuCallbackSettings Settings;

    public ClothNarrowPhaseCallbacks(ChuteBepuCallbackSettings settings)
    {
        this.Settings = settings;
    }

    public void Initialize(Simulation simulation)
    {
    }

    public void Dispose()
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AllowContactGeneration(int workerIndex, CollidableReference a, CollidableReference b, ref float speculativeMargin)
    {
        // Dynamic-dynamic pairs are gated solely by the SelfCollision flag.
        if (a.Mobility == CollidableMobility.Dynamic && b.Mobility == CollidableMobility.Dynamic)
        {
            return this.Settings.SelfCollision;
        }

        // Otherwise at least one side must be dynamic, so static-kinematic or static-static pairs
        // return false.
        return a.Mobility == CollidableMobility.Dynamic || b.Mobility == CollidableMobility.Dynamic;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AllowContactGeneration(int workerIndex, CollidablePair pair, int childIndexA, int childIndexB)
    {
        // Child pairs are never filtered again; the top-level check decides.
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ConfigureContactManifold<TManifold>(
        int workerIndex,
        CollidablePair pair,
        ref TManifold manifold,
        out PairMaterialProperties pairMaterial) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        pairMaterial.FrictionCoefficient = this.Settings.ContactFriction;
        pairMaterial.MaximumRecoveryVelocity = 2.0f;
        // 30 Hz contact spring with damping ratio 1, i.e. critically damped.
        pairMaterial.SpringSettings = new SpringSettings(30.0f, 1.0f);
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ConfigureContactManifold(
        int workerIndex,
        CollidablePair pair,
        int childIndexA,
        int childIndexB,
        ref ConvexContactManifold manifold)
    {
        // Returning true keeps every convex child manifold unchanged.
        return true;
    }
}
