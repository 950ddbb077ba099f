/*
 * Docking ports bind a part connector to docking: merging two vehicles at their connectors,
 * splitting them again with a pushoff impulse, and offering these actions and target selection in
 * a part's context menu. Menu actions are not applied directly but queued as docking, undocking or
 * target-change input events. A successful dock keeps the merged vehicle's root part pose as a
 * PreDockRecord, saved in two steps: GetSaveData writes the pose, then SerializePreDockRecords
 * adds the root's local instance id. On load, ApplySaveData only holds the data, and
 * ResolvePreDockRecords must run afterwards to turn that id back into a live part.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Per-part template entry. Latching energy and pushoff impulse default to 50 and 5000 when the
/// data does not give them.
/// </summary>
public class DockingPortTemplate : SerializedId
{
    [XmlElement] public StringReference ConnectorId = new();
    [XmlElement] public EnergyReference LatchingKineticEnergy = new(50);
    [XmlElement] public ImpulseReference PushoffImpulse = new(5000);

    public virtual void OnDataLoad(Mod mod)
    {
        LatchingKineticEnergy.OnDataLoad(mod);
        PushoffImpulse.OnDataLoad(mod);
    }

    /// <summary>
    /// Valid only with a non-empty connector id and both references valid.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrEmpty((string?) ConnectorId) && LatchingKineticEnergy.IsValid() && PushoffImpulse.IsValid();
    }
}

public class DockingPort : Module<DockingPort>, IDisposable
{
    [XmlType(TypeName = "DockingData")]
    public class SaveData : SaveDataBase
    {
        [XmlAttribute("PreDockRootLocalId")] public uint PreDockRootLocalId;
        [XmlElement("PreDockRootTransform")] public TransformReference? PreDockRootTransform;

        public override void OnDataLoad(Mod mod)
        {
            PreDockRootTransform?.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Root part of the vehicle that was merged in, with its position and rotation relative to its
    /// parent's assembly frame as they were just before docking.
    /// </summary>
    public class PreDockRecord
    {
        public required Part   RootPart;
        public required double3 RootPositionParentAsmb;
        public required doubleQuat RootAsmb2ParentAsmb;
    }

    public required Part.Connector Connector;
    
    public required float LatchingKineticEnergy;

    public required float PushoffImpulse;

    /// <summary>
    /// Set only by a successful Dock or by ResolvePreDockRecords after loading. Null when no
    /// pre-dock pose is known.
    /// </summary>
    public PreDockRecord? PreDock;

    private bool _cameraEnabled;
    /// <summary>
    /// -1 means this port holds no docking camera viewport; otherwise it indexes Program.Viewports.
    /// </summary>
    private int _cameraIndex = -1;
    private Part? _highlightedPart;
    /// <summary>
    /// Loaded save data waiting for ResolvePreDockRecords, kept only when it carries a non-zero
    /// root id.
    /// </summary>
    private SaveData? _pendingPreDock;

    public bool Docked => Connector.Connection != null;
    public Part? DockedToPart => Docked ? Connector.Connection!.OtherPart(Parent.FullPart) : null;

    private Vehicle? TargetVehicle(Vehicle? vehicle) => vehicle?.Target as Vehicle;

    private static bool CanBeTargetedBy(Vehicle? chaser, DockingPort port) =>
        chaser != null && port.Parent.FullPart.Tree.OwningVehicle != chaser;

    /// <summary>
    /// Takes the first docking port in the target part's subtree, so a target part with several
    /// ports resolves to whichever comes first.
    /// </summary>
    private DockingPort? TargetDockingPort(Vehicle? vehicle)
    {
        if (vehicle == null || vehicle.TargetPart == null)
            return null;

        var ports = vehicle.TargetPart.SubtreeModules.Get<DockingPort>();
        return ports.Length > 0 ? ports[0] : null;
    }

    /// <summary>
    /// At most one docking port per part, bound to the first connector with the template's id. An
    /// unmatched id is logged and no module is added.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        if (template.DockingPort != null)
        {
            Part.Connector? connector = null;
            foreach (var conn in part.Connectors)
            {
                if (conn.Id == (string)template.DockingPort.ConnectorId)
                {
                    connector = conn;
                    break;
                }
            }

            if (connector == null)
            {
                DefaultCategory.Log.Warning($"DockingPort connector id '{template.DockingPort.ConnectorId}' could not be found for part '{template.Id}'");
                return;
            }

            var dockingPort = new DockingPort()
            {
                Parent = part,
                Connector = connector,
                LatchingKineticEnergy = (float)(double)template.DockingPort.LatchingKineticEnergy,
                PushoffImpulse = (float)(double)template.DockingPort.PushoffImpulse
            };

            part.Modules.Add(dockingPort);
        }
    }

    public override void Dispose()
    {
        ResetDockingViewport();
    }

    private void ResetDockingViewport()
    {
        // Returns the borrowed viewport to hidden, orbit mode, resizable and without a docking
        // connector, then releases the index. Does nothing when no viewport is held.
        if (_cameraIndex < 0) return;

        Program.Viewports[_cameraIndex].SetVisible(false);
        Program.Viewports[_cameraIndex].SetCameraMode(CameraMode.Orbit);
        Program.Viewports[_cameraIndex].SetResizeAllowed(true);
        Program.Viewports[_cameraIndex].FixedController.DockingConnector = null;
        _cameraIndex = -1;
    }

    /// <summary>
    /// Keeps at most one part highlighted: the previous one is cleared before the new one is set,
    /// and a repeat call with the same part does nothing.
    /// </summary>
    private void HighlightHovered(Part? part)
    {
        if (_highlightedPart == part) return;
        if (_highlightedPart != null) _highlightedPart.Highlighted = false;
        if (part != null) part.Highlighted = true;
        _highlightedPart = part;
    }

    public void ClearHoverHighlight() => HighlightHovered(null);

    /// <summary>
    /// Returns true when the chosen action ends the menu: control from this part, undock or dock.
    /// Those early returns leave the hover highlight as it was, because it is updated only at the
    /// end.
    /// </summary>
    public bool ShowContextMenu(Vehicle vehicle, Vehicle? controlledVehicle)
    {
        Part? hovered = null;

        if (controlledVehicle == vehicle && Part.ShowControlFromHereItem(vehicle, Parent.FullPart, Connector))
            return true;

        // Picks up a camera viewport closed elsewhere, so the toggle's checkmark matches what is
        // visible.
        if (_cameraIndex >= 0) _cameraEnabled = Program.Viewports[_cameraIndex].Visible;

        if (ImGui.MenuItem("Toggle Docking Camera", string.Empty, _cameraEnabled, true))
        {
            _cameraEnabled = !_cameraEnabled;
            if (_cameraEnabled)
            {
                // Borrows the first hidden secondary viewport and makes it a fixed camera
                // following this vehicle through this connector. If none is free, no camera
                // appears.
                for (var i = 0; i < Program.ViewportCount; ++i)
                {
                    if (!Program.Viewports[i].Visible && Program.Viewports[i].Is(ViewportType.Secondary))
                    {
                        _cameraIndex = i;
                        var viewport = Program.Viewports[i];
                        viewport.SetVisible(true);
                        viewport.RequestResize(new int2(500, 500));
                        viewport.SetCameraMode(CameraMode.Fixed);
                        viewport.FixedController.Camera.SetFollow(vehicle, true, true);
                        viewport.FixedController.DockingConnector = Connector;
                        viewport.SetResizeAllowed(false);
                        viewport.SetName("Docking Port Camera");
                        break;
                    }
                }
            }
            else
            {
                ResetDockingViewport();
            }
        }

        // A docked port offers only undocking; target selection and docking are for free ports.
        if (Docked)
        {
            ImGuiHelper.DrawTextWidget("Docked to ", DockedToPart!.DisplayName);

            if (ImGui.MenuItem("Undock", string.Empty, false, true))
            {
                var input = new InputEvents.VehicleDockingInputData
                {
                    Vehicle = vehicle,
                    DockingPort = this,
                    Undock = true
                };
                InputEvents.VehicleDockingInputBuffer.Add(input);
                return true;
            }
        }
        else
        {
            var chaser = controlledVehicle;
            var isThisVehicle = chaser == vehicle;
            var targetVehicle = TargetVehicle(chaser);
            var targetDockingPort = TargetDockingPort(chaser);

            // Shown when the controlled vehicle has a target vehicle and its targeted part holds a
            // docking port.
            if (chaser != null && targetVehicle != null && targetDockingPort != null)
            {
                ImGui.BeginGroup();
                ImGuiHelper.DrawTextWidget("Targeted Port", $"{targetVehicle.Id} / {targetDockingPort.Connector.Id}");
                ImGui.EndGroup();
                if (ImGuiDorderenEx.IsItemHovered()) hovered = targetDockingPort.Parent.FullPart;

                if (ImGui.MenuItem("Clear Target", string.Empty, false, true))
                {
                    InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData
                    {
                        Vehicle = chaser,
                        Target = null,
                    });
                }
                ImGui.Separator();
            }
            
            // Lets the controlled vehicle target this port when the port is on another vehicle and
            // is not already its target.
            if (chaser != null && !isThisVehicle && CanBeTargetedBy(chaser, this) && !IsTarget(chaser, vehicle, this))
            {
                // ImGui treats the text after ### as the item id, so ids built from vehicle and
                // instance ids keep items with the same caption distinct.
                ImString label = $"Set as Target###{vehicle.Id}{InstanceId}";
                if (ImGui.MenuItem(label, string.Empty, false, true))
                {
                    InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData
                    {
                        Vehicle = chaser,
                        Target = vehicle,
                        TargetPart = Parent.FullPart,
                    });
                }
                if (ImGuiDorderenEx.IsItemHovered()) hovered = Parent.FullPart;
                ImGui.Separator();
            }

            // Nearby ports are listed only in the menu of a port on the controlled vehicle itself.
            if (isThisVehicle)
            {
                // Connector position in the shared frame: vehicle position plus the connector's
                // offset from the center of mass, rotated by Body2Cce. Nearby ports are placed by
                // the same formula.
                var thisPosition = vehicle.GetPositionCce() +
                    (Connector.PositionVehicleAsmb - vehicle.CenterOfMassAsmb).Transform(vehicle.Body2Cce);
                var thisAsmb2Cce = Connector.Asmb2VehicleAsmb.Concatenate(vehicle.Asmb2Cce);
                // The port's facing is the connector's local X axis carried into the shared frame.
                var thisDock = new double3(1, 0, 0).Transform(thisAsmb2Cce);

                var nearby = vehicle.NearbyVehicles;
                for (var j = 0; j < nearby.Length; j++)
                {
                    var nearbyVehicle = nearby[j];
                    if (vehicle == nearbyVehicle)
                        continue;

                    var drewHeader = false;
                    var ports = nearbyVehicle.Parts.DockingPorts.Modules;
                    for (var k = 0; k < ports.Length; k++)
                    {
                        var nearbyPort = ports[k];
                        // Skips ports that are already docked or that sit on the controlled
                        // vehicle.
                        if (nearbyPort.Docked || !CanBeTargetedBy(chaser, nearbyPort))
                            continue;

                        var nearbyPosition = nearbyVehicle.GetPositionCce() +
                            (nearbyPort.Connector.PositionVehicleAsmb - nearbyVehicle.CenterOfMassAsmb)
                            .Transform(nearbyVehicle.Body2Cce);
                        var distance = (thisPosition - nearbyPosition).Length();
                        // Ports farther than 500 are not listed. A vehicle's header is drawn once,
                        // before its first listed port.
                        if (distance > 500.0)
                            continue;

                        if (!drewHeader)
                        {
                            ImGui.Separator();
                            ImGuiHelper.DrawTextWidget("Nearby Vehicle", nearbyVehicle.Id);
                            drewHeader = true;
                        }

                        ImString targetLabel = $"Set Target: {nearbyPort.Connector.Id}###target{nearbyVehicle.Id}{nearbyPort.InstanceId}";
                        if (ImGui.MenuItem(targetLabel, string.Empty, IsTarget(chaser, nearbyVehicle, nearbyPort), true))
                        {
                            InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData
                            {
                                Vehicle = chaser,
                                Target = nearbyVehicle,
                                TargetPart = nearbyPort.Parent.FullPart,
                            });
                        }
                        if (ImGuiDorderenEx.IsItemHovered()) hovered = nearbyPort.Parent.FullPart;

                        var nearbyAsmb2Cce = nearbyPort.Connector.Asmb2VehicleAsmb.Concatenate(nearbyVehicle.Asmb2Cce);
                        var nearbyDock = new double3(1, 0, 0).Transform(nearbyAsmb2Cce);
                        
                        // Dock is offered only when the two port axes point roughly opposite ways,
                        // with a dot product below -0.5, and the ports are closer than 2.
                        if (!((double3.Dot(thisDock, nearbyDock) < -0.5) && (distance < 2.0)))
                            continue;

                        ImString dockLabel = $"Dock###dock{nearbyVehicle.Id}{nearbyPort.InstanceId}";
                        if (ImGui.MenuItem(dockLabel, string.Empty, false, true))
                        {
                            InputEvents.VehicleDockingInputBuffer.Add(new InputEvents.VehicleDockingInputData
                            {
                                Vehicle = vehicle,
                                DockingPort = this,
                                NearbyVehicle = nearbyVehicle,
                                NearbyDockingPort = nearbyPort,
                                Undock = false
                            });
                            return true;
                        }
                    }
                }
            }
        }

        HighlightHovered(hovered);
        return false;
    }

    public bool IsTarget(Vehicle vehicle, Vehicle targetVehicle, DockingPort dockingPort) =>
        TargetVehicle(vehicle) == targetVehicle && TargetDockingPort(vehicle) == dockingPort;

    /// <summary>
    /// Merges this vehicle into another vehicle and, when the merge succeeds, remembers the
    /// pose of this vehicle's root part so it can be restored later.
    /// </summary>
    public Vehicle? Dock(Vehicle thisVehicle, Vehicle otherVehicle, DockingPort otherVehicleDockingPort,
        out PoseChange consumedToCombined)
    {
        consumedToCombined = PoseChange.Identity;
        // A port that is already docked cannot dock again, and the pose change stays identity.
        if (Docked)
            return null;

        var predock = new PreDockRecord
        {
            RootPart = thisVehicle.Parts.Root,
            RootPositionParentAsmb = thisVehicle.Parts.Root.PositionParentAsmb,
            RootAsmb2ParentAsmb = thisVehicle.Parts.Root.Asmb2ParentAsmb,
        };

        // PreDock is stored only when the merge succeeds, but otherVehicle is returned in either
        // case.
        if (otherVehicle.MergeFrom(otherVehicleDockingPort.Connector, thisVehicle, Connector,
                out consumedToCombined))
            PreDock = predock;

        return otherVehicle;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool WithinKineticEnergyTolerance(float contactKineticEnergy)
    {
        // Strict comparison: contact energy equal to the latching limit does not latch.
        return contactKineticEnergy < LatchingKineticEnergy;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool WithinPositionTolerance(double3 otherPosition)
    {
        return otherPosition.Length() < 0.5;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool WithinAngleTolerance(double otherAngle)
    {
        // Only the magnitude of the deviation is compared, so deviations of either sign are
        // treated alike.
        var otherDeviation = MathEx.ToDeviationAngle(otherAngle);
        return Math.Abs(otherDeviation) >= 2.9670597283903604;
    }

    public Vehicle? Undock(Vehicle oldVehicle, out PoseChange combinedToSplit)
    {
        // The result and pose change come straight from Split, which parts the vehicles with this
        // port's pushoff impulse.
        return oldVehicle.Split(Connector, PushoffImpulse, out combinedToSplit);
    }

    public override SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // PreDockRootLocalId stays zero here; SerializePreDockRecords sets it once the instance
        // tree exists, and a zero id is read back as no record.
        return new SaveData
        {
            PreDockRootTransform = PreDock == null
                ? null
                : new TransformReference
                {
                    PositionValue = PreDock.RootPositionParentAsmb,
                    RotationValue = PreDock.RootAsmb2ParentAsmb
                },
        };
    }

    public override void ApplySaveData(SaveDataBase saveDataBase, ModuleStateList states)
    {
        var data = (SaveData) saveDataBase;
        // Only stored, because the root id can be turned into a part only after the whole tree is
        // built, in ResolvePreDockRecords.
        _pendingPreDock = data.PreDockRootLocalId == 0 ? null : data;
    }

    public static void SerializePreDockRecords(Part liveRoot, PartInstance rootInstance)
    {
        // The first pass stops at the first port with a record, so trees without any skip the id
        // mapping.
        var any = false;
        var ti = new PartTreeIterator(liveRoot);
        while (!any && ti.GetNextNode() is { } node)
        {
            var ports = node.Modules.Get<DockingPort>();
            for (int i = 0; i < ports.Length; i++)
                any |= ports[i].PreDock != null;
        }

        if (!any) return;

        var idMap = new Dictionary<ulong, uint>();
        var pi = new PartInstanceTreeIterator(rootInstance);
        while (pi.GetNextNode() is { } inst)
            idMap[inst.GlobalInstanceId] = inst.LocalInstanceId;

        ti = new PartTreeIterator(liveRoot);
        pi = new PartInstanceTreeIterator(rootInstance);
        // Walks live parts and saved instances in lockstep, relying on both iterators visiting
        // corresponding nodes in the same order, and stops when either runs out.
        while (ti.GetNextNode() is { } node && pi.GetNextNode() is { } inst)
        {
            var ports = node.Modules.Get<DockingPort>();
            for (int i = 0; i < ports.Length; i++)
            {
                var port = ports[i];
                var predock = port.PreDock;
                if (predock == null)
                    continue;

                // A root part not found in this saved tree is skipped, and its id stays zero.
                if (!idMap.TryGetValue(predock.RootPart.InstanceId, out var localId))
                    continue;

                foreach (ModuleBase.SaveDataBase comp in inst.Components)
                {
                    if (comp is not SaveData data)
                        continue;

                    // The id goes into the first docking save entry of the matching instance.
                    data.PreDockRootLocalId = localId;
                    break;
                }
            }
        }
    }

    public static void ResolvePreDockRecords(Part liveRoot, PartInstance rootInstance)
    {
        var any = false;
        var ti = new PartTreeIterator(liveRoot);
        while (!any && ti.GetNextNode() is { } node)
        {
            var ports = node.Modules.Get<DockingPort>();
            for (int i = 0; i < ports.Length; i++)
                any |= ports[i]._pendingPreDock != null;
        }

        if (!any) return;

        var parts = new Dictionary<uint, Part>();
        ti = new PartTreeIterator(liveRoot);
        var pi = new PartInstanceTreeIterator(rootInstance);
        // Maps local instance id to live part with the same lockstep walk used when saving.
        while (ti.GetNextNode() is { } node && pi.GetNextNode() is { } inst)
            parts[inst.LocalInstanceId] = node;

        ti = new PartTreeIterator(liveRoot);
        while (ti.GetNextNode() is { } node)
        {
            var ports = node.Modules.Get<DockingPort>();
            for (int i = 0; i < ports.Length; i++)
            {
                var port = ports[i];
                var data = port._pendingPreDock;
                if (data == null)
                    continue;

                // Cleared before resolving, so each pending record is used once, whether or not it
                // resolves.
                port._pendingPreDock = null;

                if (!parts.TryGetValue(data.PreDockRootLocalId, out var root))
                {
                    DefaultCategory.Log.Info(
                        $"DockingPort on '{node.DisplayName}': saved pre-dock root did not resolve, dropping the record");
                    continue;
                }

                // A missing saved transform falls back to zero position and identity rotation.
                port.PreDock = new PreDockRecord
                {
                    RootPart = root,
                    RootPositionParentAsmb = data.PreDockRootTransform?.PositionValue ?? double3.Zero,
                    RootAsmb2ParentAsmb = data.PreDockRootTransform?.RotationValue ?? doubleQuat.Identity,
                };
            }
        }
    }
}
