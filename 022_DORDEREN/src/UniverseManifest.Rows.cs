/*
 * Draws the rows of a tree table of bodies. Each body gets a tree node, optional numeric cells
 * and, unless a filter is active, its children sorted into kind groups through DrawChildren and
 * DrawGroup. TypeOf maps a body to its kind, which both the visibility flags and the grouping use.
 * A click on a row either moves the camera or sets the controlled vehicle's target.
 */
using System;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public static partial class UniverseManifest
{
    private partial class Window
    {
        /// <summary>
        /// The kinds children are grouped under, in the order the groups appear.
        /// </summary>
        private static readonly Type[] GroupOrder =
        [
            Type.StellarBody, Type.Planets, Type.MinorBodies, Type.Asteroids, Type.Comets,
            Type.PeriodicComets, Type.InterstellarComets, Type.Vehicles, Type.KittenEva
        ];

        /// <summary>
        /// One body's row, then (unfiltered) its children grouped by kind beneath it. A double
        /// click moves the camera to the body; a shift click makes it the controlled vessel's
        /// target. Rows of the current target are tinted with its orbit colour.
        /// </summary>
        private void Draw(Astronomical? astronomical)
        {
            if (astronomical == null)
                return;

            // While a filter is active no children are gathered, so every body draws as a leaf.
            var children = !IsFiltered && astronomical is IParentBody parent ? parent.Children : null;
            var hasChildren = children is { Count: > 0 };
            // A body whose kind is switched off returns here, and its children are skipped with
            // it.
            if (!HasFlag(TypeOf(astronomical)))
                return;

            var orbiter = astronomical as IOrbiter;
            var isTarget = orbiter != null && Program.ControlledVehicle?.Target == orbiter;
            // Child rows are drawn while this scope is still open.
            using (RowColorScope(isTarget, orbiter?.OrbitColor ?? Color.White.AsByte4))
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                var flags = ImGuiTreeNodeFlags.SpanFullWidth | ImGuiTreeNodeFlags.DefaultOpen |
                            (hasChildren ? ImGuiTreeNodeFlags.DrawLinesFull : ImGuiTreeNodeFlags.Leaf);
                var open = ImGui.TreeNodeEx(astronomical.Id, flags);
                // The double click is tested first, so the click that completes a double click
                // cannot also set a target. A shift click does nothing when there is no controlled
                // vehicle or when the row is that vehicle itself.
                if (ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                    Universe.MoveCameraTo(astronomical);
                else if (ImGui.IsItemClicked() && ImGui.GetIO().KeyShift && orbiter != null && Program.ControlledVehicle is { } vehicle && vehicle != orbiter)
                    Universe.SetTarget(vehicle, orbiter);

                ImGui.TableNextColumn();
                DrawCells(astronomical, orbiter);

                // TreeNodeEx pushes a tree level only when it returns true, so TreePop must stay
                // inside this branch.
                if (open)
                {
                    if (hasChildren)
                        DrawChildren(children!);
                    ImGui.TreePop();
                }
            }
        }

        private void DrawChildren(System.Collections.Generic.List<IOrbiter> children)
        {
            // One index buffer serves every kind, and each pass rewrites its front with the
            // matching positions: children [planet, vehicle, planet] give [0, 2] for Planets, then
            // [1] for Vehicles. Children that are not Astronomical are never drawn.
            Span<int> indices = stackalloc int[children.Count];
            foreach (var kind in GroupOrder)
            {
                var count = 0;
                for (var i = 0; i < children.Count; i++)
                    if (children[i] is Astronomical child && TypeOf(child) == kind)
                        indices[count++] = i;
                if (count > 0)
                    DrawGroup(TypeCollection.GetName(kind)!, children, indices[..count]);
            }
        }

        private void DrawCells(Astronomical astronomical, IOrbiter? orbiter)
        {
            Span<char> buffer = stackalloc char[64];
            // TableNextColumn runs before the other conditions, so a cell with nothing to show
            // stays empty and later cells keep their columns.
            if (HasFlag(Column.Type) && ImGui.TableNextColumn())
                ImGui.Text(astronomical.Class);
            if (HasFlag(Column.SOI) && ImGui.TableNextColumn() && astronomical is IParentBody parent && double.IsFinite(parent.SphereOfInfluence))
                DrawNumericCell(DistanceReference.ToNearest(parent.SphereOfInfluence, buffer));
            // Apoapsis is shown only for bound orbits, while the periapsis cell below accepts any
            // orbit.
            if (HasFlag(Column.Apoapsis) && ImGui.TableNextColumn() && orbiter?.Orbit is { } bound && bound.IsBound())
                DrawNumericCell(DistanceReference.ToNearest(bound.Apoapsis, buffer));
            if (HasFlag(Column.Periapsis) && ImGui.TableNextColumn() && orbiter?.Orbit is { } orbit)
                DrawNumericCell(DistanceReference.ToNearest(orbit.Periapsis, buffer));
            if (HasFlag(Column.Velocity) && ImGui.TableNextColumn() && orbiter != null)
                DrawNumericCell(DistanceReference.ToNearestPerSecond(orbiter.OrbitalSpeed, buffer));
            // Distance is from the main camera.
            if (HasFlag(Column.Distance) && ImGui.TableNextColumn())
                DrawNumericCell(DistanceReference.ToNearest(Program.MainViewport.GetCamera().DistanceTo(astronomical.GetPositionEcl()), buffer));
        }

        /// <summary>
        /// The first matching arm wins, so a type that would also match a later arm must stay above
        /// it; anything unmatched counts as a planet.
        /// </summary>
        private static Type TypeOf(Astronomical astronomical) => astronomical switch
        {
            KittenEva => Type.KittenEva,
            Vehicle => Type.Vehicles,
            InterstellarComet => Type.InterstellarComets,
            PeriodicComet => Type.PeriodicComets,
            Comet => Type.Comets,
            Asteroid => Type.Asteroids,
            MinorBody => Type.MinorBodies,
            StellarBody => Type.StellarBody,
            _ => Type.Planets,
        };
    }
}
