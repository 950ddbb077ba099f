/*
 * Models one part of a vehicle assembly. It covers the part's pose, its sub-parts, its connectors
 * and connections, its place in a PartTree, its modules grouped for staging and sequencing, and
 * its symmetry links. A tree part keeps its position and rotation directly in the vehicle assembly
 * frame. A sub-part keeps them relative to its PartParent, and the lazily cached conversions
 * combine frames up the PartParent chain. A Connection joins two IConnector endpoints, either a
 * Connector or a bare part body. Saving walks the tree into PartInstance records numbered with
 * local ids, and loading rebuilds the parts first and then relinks connections and symmetry from
 * those ids in later passes.
 */
using Ellatix.Collections;
using Ellatix.Concurrency;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using static DORDEREN.Program;
using static RenderCore.MeshAttribute;
using Delegate = System.Delegate;
// ReSharper disable LocalizableElement
// ReSharper disable StringLiteralTypo
// ReSharper disable IdentifierTypo

namespace DORDEREN
{
    public partial class Part : Part.Connection.IConnector
    {
        /// <summary>
        /// ImGui label and id for this part. The text before "##" is what is shown, while the whole
        /// string, which ends in the runtime InstanceId, keeps two parts with the same name apart,
        /// for example "Tank##Tank_42".
        /// </summary>
        private string _imguiContext;

        /// <summary>
        /// All-NaN sentinel meaning a cached matrix has not been computed. The caches test M11 with
        /// double.Equals, which treats NaN as equal to NaN, whereas == would always report false.
        /// </summary>
        private static readonly double4x4 UncachedMatrix = new()
        {
            M11 = double.NaN, M12 = double.NaN, M13 = double.NaN, M14 = double.NaN,
            M21 = double.NaN, M22 = double.NaN, M23 = double.NaN, M24 = double.NaN,
            M31 = double.NaN, M32 = double.NaN, M33 = double.NaN, M34 = double.NaN,
            M41 = double.NaN, M42 = double.NaN, M43 = double.NaN, M44 = double.NaN,
        };

        /// <summary>
        /// Sentinel for the cached vehicle-frame position; the cache checks only its X component.
        /// </summary>
        private static readonly double3 UncachedPosition = new(double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Sentinel for the cached rotation into the vehicle frame; the cache checks only its X
        /// component.
        /// </summary>
        private static readonly doubleQuat UncachedQuat = new(double.NaN, double.NaN, double.NaN, double.NaN);

        /// <summary>
        /// Lazily computed matrices. The first is scale, rotation and translation into the parent
        /// frame, used by MatrixAsmb2Ego. The second is the whole chain into the vehicle assembly
        /// frame. Both return to the sentinel in ResetCachedPosMatrixValues.
        /// </summary>
        private double4x4
            _matrixAsmb = UncachedMatrix,
            _matrixAsmb2VehicleAsmb = UncachedMatrix;

        private double3 _positionVehicleAsmb = UncachedPosition;
        private doubleQuat _asmb2VehicleAsmb = UncachedQuat;

        /// <summary>
        /// Runtime id from Universe.GetNextRunningId. It appears in ImGui ids and is saved as
        /// GlobalInstanceId.
        /// </summary>
        public uint InstanceId;

        /// <summary>
        /// Stage number, copied from the instance on load and pushed down to every sub-part by
        /// SetStage.
        /// </summary>
        public int Stage { get; private set; } = 0;
        public PartTemplate Template;

        public string Id { get; init; } = null!; // runtime unique identifier, derived from instance name or falling back to template id
        public string DisplayName { get; init; } = null!;
        /// <summary>
        /// Distance from the part origin to the farther corner of BoundingBoxPartAsmb; set together
        /// with RadiusSquared in UpdateBounds.
        /// </summary>
        public double Radius;
        public double RadiusSquared;

        private FlowRuleObject _selectedFlowRule;

        public bool GrabPreview;
        public InertMass InertMass;
        public FxTemperature FxTemperature;
        public Gimbal GimbalAsmb;
        /// <summary>
        /// Backing flag for the floating part window, read through IsPartWindowOpen.
        /// </summary>
        private bool ShowPartWindow;
        /// <summary>
        /// First PowerConsumer module found with its LightSwitch flag set, picked in
        /// ResetModuleProperties.
        /// </summary>
        public PowerConsumer? LightSwitch;

        /// <summary>
        /// Rotation of the PartParent's frame into the vehicle assembly frame. It is identity for a
        /// tree part, whose parent frame already is the vehicle assembly frame.
        /// </summary>
        public doubleQuat ParentAsmb2VehicleAsmb => IsSubPart ? PartParent.Asmb2VehicleAsmb : doubleQuat.Identity;

        /// <summary>
        /// Walks the PartParent chain so a sub-part's parent frame is expressed in ego space; a
        /// tree part just returns the vehicle-to-ego rotation it was given.
        /// </summary>
        public doubleQuat ParentAsmb2Ego(doubleQuat vehicleAsmb2Ego) => IsSubPart ? PartParent.Asmb2Ego(vehicleAsmb2Ego) : vehicleAsmb2Ego;

        /// <summary>
        /// Matrix counterpart of ParentAsmb2Ego, recursing through PartParent.MatrixAsmb2Ego until
        /// a tree part returns the caller's vehicle-to-ego matrix unchanged.
        /// </summary>
        public double4x4 MatrixParentAsmb2Ego(in double4x4 matrixVehicleAsmb2Ego) => IsSubPart ? PartParent.MatrixAsmb2Ego(in matrixVehicleAsmb2Ego) : matrixVehicleAsmb2Ego;

        /// <summary>
        /// Takes the vehicle-frame position, cached when no Editor is set, and applies the caller's
        /// vehicle-to-ego matrix.
        /// </summary>
        public double3 PositionEgo(in double4x4 matrixVehicleAsmb2Ego) => PositionVehicleAsmb.Transform(matrixVehicleAsmb2Ego);

        /// <summary>
        /// Combines this part's vehicle-frame rotation with the caller's vehicle-to-ego rotation.
        /// </summary>
        public doubleQuat Asmb2Ego(doubleQuat vehicleAsmb2Ego) => doubleQuat.Concatenate(Asmb2VehicleAsmb, vehicleAsmb2Ego);

        /// <summary>
        /// Builds this part's own scale, rotation and translation, then multiplies by the parent
        /// chain into ego space. Only the part's own factor can be cached. The chain is rebuilt
        /// from the caller's matrix on every call, so a new ego matrix each frame needs no reset.
        /// </summary>
        public double4x4 MatrixAsmb2Ego(in double4x4 matrixVehicleAsmb2Ego)
        {
            // While an Editor is set, nothing is read from or written to the cache, so every call
            // reflects the current pose.
            if (Editor != null)
            {
                return double4x4.CreateScale(Scale) * double4x4.CreateFromQuaternion(Asmb2ParentAsmb) *
                       double4x4.CreateTranslation(PositionParentAsmb) * MatrixParentAsmb2Ego(in matrixVehicleAsmb2Ego);
            }

            // The first call after a reset fills the parent-frame matrix; later calls reuse it
            // until a setter or ResetCachedPosMatrixValues clears it.
            if (_matrixAsmb.M11.Equals(double.NaN))
            {
                _matrixAsmb = double4x4.CreateScale(Scale) * double4x4.CreateFromQuaternion(Asmb2ParentAsmb) *
                              double4x4.CreateTranslation(PositionParentAsmb);
            }

            return _matrixAsmb * MatrixParentAsmb2Ego(in matrixVehicleAsmb2Ego);
        }

        /// <summary>
        /// Position of this part's origin in the vehicle assembly frame. For a tree part it is
        /// PositionParentAsmb itself. For a sub-part it is PositionParentAsmb carried through the
        /// parent's full matrix, which includes the parent's scale.
        /// </summary>
        public double3 PositionVehicleAsmb
        {
            get
            {
                if (Editor != null)
                {
                    return IsSubPart
                        // Scale hierarchy handled transitively through parent's matrix.
                        ? PositionParentAsmb.Transform(PartParent.MatrixAsmb2VehicleAsmb)
                        : PositionParentAsmb;
                }

                // The cache is cleared only by this part's own ResetCachedPosMatrixValues. After a
                // PartParent moves, its sub-parts must be reset as well or they keep the old
                // value.
                if (_positionVehicleAsmb.X.Equals(double.NaN))
                {
                    _positionVehicleAsmb = IsSubPart
                        ? PositionParentAsmb.Transform(PartParent.MatrixAsmb2VehicleAsmb)
                        : PositionParentAsmb;
                }

                return _positionVehicleAsmb;
            }
        }

        /// <summary>
        /// Maps an offset given in this part's frame into the vehicle assembly frame, applying
        /// scale, rotation and translation through MatrixAsmb2VehicleAsmb.
        /// </summary>
        public double3 PositionVehicleAsmbOffset(double3 offset) => offset.Transform(MatrixAsmb2VehicleAsmb);

        /// <summary>
        /// Rotation from this part's frame into the vehicle assembly frame. The part's own rotation
        /// is applied first, then the parent's, recursively; a tree part returns its own rotation.
        /// </summary>
        public doubleQuat Asmb2VehicleAsmb
        {
            get
            {
                if (Editor != null)
                {
                    return IsSubPart ? doubleQuat.Concatenate(Asmb2ParentAsmb, PartParent.Asmb2VehicleAsmb) : Asmb2ParentAsmb;
                }

                if (_asmb2VehicleAsmb.X.Equals(double.NaN))
                {
                    _asmb2VehicleAsmb = IsSubPart ? doubleQuat.Concatenate(Asmb2ParentAsmb, PartParent.Asmb2VehicleAsmb) : Asmb2ParentAsmb;
                }

                return _asmb2VehicleAsmb;
            }
        }

        /// <summary>
        /// Full matrix from this part's frame into the vehicle assembly frame: this part's
        /// parent-frame matrix times the parent's vehicle matrix, recursively up the PartParent
        /// chain.
        /// </summary>
        public double4x4 MatrixAsmb2VehicleAsmb
        {
            get
            {
                if (Editor != null)
                {
                    return IsSubPart ? MatrixAsmb2ParentAsmb * PartParent.MatrixAsmb2VehicleAsmb : MatrixAsmb2ParentAsmb;
                }

                if (_matrixAsmb2VehicleAsmb.M11.Equals(double.NaN))
                {
                    _matrixAsmb2VehicleAsmb = IsSubPart ? MatrixAsmb2ParentAsmb * PartParent.MatrixAsmb2VehicleAsmb : MatrixAsmb2ParentAsmb;
                }

                return _matrixAsmb2VehicleAsmb;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double3 _position = double3.Zero;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private doubleQuat _quat = doubleQuat.Identity;
        /// <summary>
        /// Cache behind MatrixAsmb2ParentAsmb, cleared by every pose or scale setter.
        /// </summary>
        private double4x4 _matrixAsmb2Parent = UncachedMatrix;

        /// <summary>
        /// For a tree part this is the vehicle assembly position; for a sub-part it is relative to
        /// PartParent. The setter drops all five caches.
        /// </summary>
        public double3 PositionParentAsmb
        {
            get => _position;
            set
            {
                _position = value;
                ResetCachedPosMatrixValues();
            }
        }

        /// <summary>
        /// Rotation into the parent frame; setting it drops all five caches in the same way as the
        /// position setter.
        /// </summary>
        public doubleQuat Asmb2ParentAsmb
        {
            get => _quat;
            set
            {
                _quat = value;
                ResetCachedPosMatrixValues();
            }
        }

        /// <summary>
        /// Copies of the loaded position and rotation, taken in the constructor once the instance
        /// transform is applied.
        /// </summary>
        public double3 PositionParentAsmbSafe { get; set; } = double3.Zero;
        public doubleQuat Asmb2ParentAsmbSafe { get; set; } = doubleQuat.Identity;
        public doubleQuat GrabbedUserRotation { get; set; } = doubleQuat.Identity;

        /// <summary>
        /// Composed in the order scale, rotation, translation. Outside the editor it is cached, and
        /// the Scale, rotation and position setters invalidate it.
        /// </summary>
        public double4x4 MatrixAsmb2ParentAsmb
        {
            get
            {
                if (Editor != null)
                {
                    return double4x4.CreateScale(Scale) * double4x4.CreateFromQuaternion(Asmb2ParentAsmb) *
                           double4x4.CreateTranslation(PositionParentAsmb);
                }

                if (_matrixAsmb2Parent.M11.Equals(double.NaN))
                {
                    _matrixAsmb2Parent = double4x4.CreateScale(Scale) * double4x4.CreateFromQuaternion(Asmb2ParentAsmb) *
                                         double4x4.CreateTranslation(PositionParentAsmb);
                }

                return _matrixAsmb2Parent;
            }
        }

        /// <summary>
        /// Multiplies scale component by component up the PartParent chain; a part with Scale
        /// (2,1,1) under a parent with (1,3,1) yields (2,3,1).
        /// </summary>
        public double3 ScaleTotal
        {
            get
            {
                if (!IsSubPart)
                {
                    return Scale;
                }

                var parentScale = PartParent.ScaleTotal;
                return new double3(Scale.X * parentScale.X, Scale.Y * parentScale.Y, Scale.Z * parentScale.Z);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double3 _scale = new(1.0, 1.0, 1.0);

        /// <summary>
        /// Local scale. Changing it drops the pose caches but does not rescale modules or
        /// connectors, which takes RefreshScale or RefreshScaleAndReposition.
        /// </summary>
        public double3 Scale
        {
            get => _scale;
            set
            {
                _scale = value;
                ResetCachedPosMatrixValues();
            }
        }

        /// <summary>
        /// Returns every cached pose value of this part to its NaN sentinel. It touches neither
        /// sub-parts nor tree children.
        /// </summary>
        public void ResetCachedPosMatrixValues()
        {
            _matrixAsmb = UncachedMatrix;
            _positionVehicleAsmb = UncachedPosition;
            _matrixAsmb2Parent = UncachedMatrix;
            _asmb2VehicleAsmb = UncachedQuat;
            _matrixAsmb2VehicleAsmb = UncachedMatrix;
        }

        /// <summary>
        /// Sequence group number, 0 for none. SetSequenceGroup pushes it down to all sub-parts.
        /// </summary>
        public int SequenceGroup { get; private set; } = 0;
        public int SequenceOrder { get; private set; } = 0;
        /// <summary>
        /// Shared by every part. GetNextSequenceGroupId hands out its current value, and the
        /// constructor bumps it past any group number read from a loaded instance.
        /// </summary>
        private static int _nextSequenceGroupId = 1;
        /// <summary>
        /// Highlight set directly on this part. The Highlighted getter ORs it with the per-purpose
        /// highlight flags below.
        /// </summary>
        private bool _highlightedSelf = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _highlightedStage = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _highlightedSequence = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _highlightedResources = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _highlightedPerformance = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _highlightedFuelFlow = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _grabbed = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _fakeTranslucent = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _selected = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _selectedConnected = false;
        /// <summary>
        /// Set together with _selectedConnected; both are cleared whenever Selected is set false.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _selectedDisconnected = false;

        /// <summary>
        /// Axis-aligned box of the sub-part meshes in this part's frame, refreshed by UpdateBounds.
        /// </summary>
        public (double3 Min, double3 Max) BoundingBoxPartAsmb { get; set; }
        /// <summary>
        /// Box of the same meshes in the vehicle assembly frame, refreshed by UpdateBounds.
        /// </summary>
        public (double3 Min, double3 Max) BoundingBoxVehicleAsmb { get; set; }

        /// <summary>
        /// Direct sub-parts only. AddSubPart keeps it free of duplicates and exposes it as a span
        /// through SubParts.
        /// </summary>
        private List<Part> _subParts = new();
        private static readonly float2 PART_WINDOW_INITIAL_SIZE = new(280, 160);

        /// <summary>
        /// Recomputes both boxes and picks the longer origin-to-corner distance as the radius. With
        /// Min (-1,-2,0) and Max (1,1,3) the squared lengths are 5 and 11, so RadiusSquared is 11
        /// and Radius is about 3.317. When no sub-part has a mesh, the box stays inverted at
        /// double.MaxValue and double.MinValue.
        /// </summary>
        public void UpdateBounds()
        {
            // Calculate bounds
            BoundingBoxPartAsmb = ComputeBoundingBoxPartAsmb();
            double lengthMin = BoundingBoxPartAsmb.Min.LengthSquared();
            double lengthMax = BoundingBoxPartAsmb.Max.LengthSquared();
            if (lengthMin > lengthMax)
            {
                RadiusSquared = lengthMin;
                Radius = Math.Sqrt(lengthMin);
            }
            else
            {
                RadiusSquared = lengthMax;
                Radius = Math.Sqrt(lengthMax);
            }

            BoundingBoxVehicleAsmb = ComputeBoundingBoxVehicleAsmb();
        }

        #region Structure

        /// <summary>
        /// Tree this part belongs to. AddSubPart gives sub-parts the same tree as their owner.
        /// </summary>
        public PartTree Tree;
        /// <summary>
        /// Parent in the part tree; null marks the root, see IsRoot.
        /// </summary>
        public Part? TreeParent = null;
        public List<Part> TreeChildren = new();
        /// <summary>
        /// Owner part when this is a sub-part; null for a tree part.
        /// </summary>
        public Part? PartParent;

        /// <summary>
        /// Connectors built from the template in the constructor, in template order; saved
        /// connector entries refer to them by index.
        /// </summary>
        public List<Connector> Connectors = new();
        /// <summary>
        /// Every connection touching this part, whether made through one of its Connectors or
        /// through the part body itself.
        /// </summary>
        public List<Connection> Connections = new();
        /// <summary>
        /// Modules owned by this part alone, indexed by module id.
        /// </summary>
        public ModuleList Modules = new(keepModuleIdIndex: true);
        /// <summary>
        /// This part's modules plus those of its direct sub-parts, kept in step by AddSubPart and
        /// RemoveSubPart.
        /// </summary>
        public ModuleList SubtreeModules = new(keepModuleIdIndex: false);

        /// <summary>
        /// A part whose template carries the Interstage editor tag counts as hollow, which loosens
        /// the aligned-connector rules in AlignedSiblingPreventsConnection.
        /// </summary>
        public bool IsHollow
        {
            get
            {
                return EditorTag.MatchAny(Template.EditorTags.AsSpan(),
                    [EditorTag.Interstage]);
            }
        }

        /// <summary>
        /// Builds a tree root from a saved instance, using the instance id as the name and its
        /// template.
        /// </summary>
        public Part(PartInstance inInstance) : this(inInstance.Id, inInstance.GetTemplate(), inInstance) { }
        /// <summary>
        /// Builds a part from an instance with a parent. The parent only decides whether scaling
        /// and the creation notice run here; it is not made the PartParent.
        /// </summary>
        public Part(PartInstance inInstance, Part parent) : this(inInstance.Id, inInstance.GetTemplate(), inInstance, parent) { }

        /// <summary>
        /// Constructs the part in a fixed order. The id and stage come first, then the transform,
        /// then the sub-parts. Connectors follow before the aligned groups that look them up by id.
        /// Modules come last, before sequencing and scaling, which read them.
        /// </summary>
        public Part(string inName, PartTemplate inTemplate, PartInstance? inInstance = null, Part? parent = null)
        {
            InstanceId = Universe.GetNextRunningId();
            Template = inTemplate;
            // An empty instance name falls back to the template id, and the display name copies
            // the result.
            Id = ResolveRuntimeId(inName, Template);
            DisplayName = Id;
            _imguiContext = $"{DisplayName}##{DisplayName}_{InstanceId}";
            Stage = inInstance?.Stage ?? 0;
            SequenceGroup = Math.Max(0, inInstance?.SequenceGroup ?? 0);
            // Keeps group ids fresh after loading. A loaded group of 7 raises the shared counter
            // to 8, so GetNextSequenceGroupId will not hand out 7 again.
            if (SequenceGroup >= _nextSequenceGroupId)
            {
                _nextSequenceGroupId = SequenceGroup + 1;
            }

            SequenceOrder = Math.Max(0, inInstance?.SequenceOrder ?? 0);
            // Every new part starts in a single-part tree of its own; AddSubPart later moves
            // sub-parts into their owner's tree.
            Tree = PartTree.CreateFromNewSinglePart(this);

            // An instance transform overrides the defaults. _positionedScale records the scale
            // these positions were laid out at, which RefreshScaleAndReposition compares against.
            if (inInstance?.Transform?.Create() is { } transform)
            {
                PositionParentAsmb = transform.Position;
                Asmb2ParentAsmb = transform.Rotation;
                Scale = transform.Scale;
                _positionedScale = new ScaleFactors(ScaleTotal).Scale;
                PositionParentAsmbSafe = PositionParentAsmb;
                Asmb2ParentAsmbSafe = Asmb2ParentAsmb;
            }

            // Sub-parts are built with this part as the parent argument, so their own constructors
            // skip scaling. They inherit stage and sequence values, and AddSubPart merges their
            // modules into SubtreeModules.
            foreach (PartInstance subPartInstance in Template.SubPartInstances)
            {
                Part subPart = new(subPartInstance, this);
                subPart.Stage = Stage;
                subPart.SequenceGroup = SequenceGroup;
                subPart.SequenceOrder = SequenceOrder;
                AddSubPart(subPart);
            }

            // One Connector per template entry, so index i here matches the saved connector index
            // i.
            foreach (Connector.TemplateBase connectorTemplate in Template.Connectors)
            {
                Connectors.Add(new Connector(connectorTemplate, this));
            }

            // Each aligned group resolves its connector ids through GetConnectorInstance, which
            // throws for an unknown id, so it must follow connector creation. Every member keeps a
            // copy of the group that shares one list.
            foreach (AlignedConnectors.AlignedConnectorsRef alignedRef in Template.Aligned)
            {
                AlignedConnectors aligned = new(this, alignedRef);
                foreach (Connector connector in aligned.Connectors)
                {
                    connector.Aligned = aligned;
                }
            }

            // Creates this part's modules, which then join SubtreeModules after the sub-parts'
            // modules already added by AddSubPart.
            ModuleList.CreateModules(this, inTemplate, inInstance, parent);
            SubtreeModules.AddFrom(Modules);

            // A saved sequence above zero is applied to every sequenced module in the subtree
            // before the primary module is resolved.
            if (inInstance is { Sequence: > 0 })
            {
                SetAllSubtreeModulesSequence(inInstance.Sequence);
            }

            // Logs an unknown primary-module id only here. The call inside ResetModuleProperties
            // passes false, so the error is reported once per part.
            ResolvePrimarySequenceModule(reportUnresolved: true);
            // If the part is sequenceable and no module holds a sequence yet, this puts every
            // subtree module in sequence 1.
            ResetModuleProperties();

            // Only a part built without a parent rescales and announces itself here. RefreshScale
            // recurses into sub-parts, and the notice goes to every subtree module.
            // RegenerateFromPartInstance rescales and sends the notice for non-root tree parts itself.
            if (parent == null)
            {
                RefreshScale();
                NotifyModulesOfFullPartCreation();
            }

            // Bounds come last because the sub-part meshes and their matrices must exist first.
            UpdateBounds();
        }

        /// <summary>
        /// Chooses the runtime part id: the instance name when one is given, otherwise the template id.
        /// </summary>
        public static string ResolveRuntimeId(string instanceName, PartTemplate template) =>
            string.IsNullOrEmpty(instanceName) ? template.Id : instanceName;

        /// <summary>
        /// Sets the stage on this part and all sub-parts, then clears the tree's resource group
        /// caches once rather than once per sub-part.
        /// </summary>
        public void SetStage(int stage)
        {
            SetStageInternal(stage);
            Tree.ResourceGroupList.ResetCaches();
        }

        /// <summary>
        /// Recursive step that changes only stage values, leaving cache resets to SetStage.
        /// </summary>
        private void SetStageInternal(int stage)
        {
            Stage = stage;
            foreach (var subPart in SubParts)
            {
                subPart.SetStageInternal(stage);
            }
        }

        /// <summary>
        /// The sequenced module used for staging this part. Resolved from the part template's primary-sequence-module pointer when present,
        /// falling back to the first sequenced module found in the part's module tree. Null when the part has no sequenced modules.
        /// </summary>
        public ISequenced? PrimarySequenceModule { get; private set; }

        /// <summary>
        /// Yields this part's sequenced modules, then those of each direct sub-part in order.
        /// </summary>
        public SubtreeSequencedModuleEnumerator GetSubtreeSequencedModules() => new(this);

        /// <summary>
        /// Moves every sequenced module in the subtree to one sequence and then drops the tree's
        /// cached sequence list.
        /// </summary>
        public void SetAllSubtreeModulesSequence(int sequence)
        {
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                module.MoveToSequence(sequence);
            }

            Tree.SequenceList.ResetCaches();
        }

        /// <summary>
        /// Moves only the modules currently at fromSequence.
        /// </summary>
        public void SetSubtreeModulesSequence(int fromSequence, int toSequence)
        {
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module.Sequence == fromSequence)
                {
                    module.MoveToSequence(toSequence);
                }
            }

            Tree.SequenceList.ResetCaches();
        }

        /// <summary>
        /// Shifts modules at or above a boundary. With modules at 1, 2 and 3, a call with
        /// fromSequence 2 and delta 1 leaves them at 1, 3 and 4.
        /// </summary>
        public void ShiftSubtreeModulesSequence(int fromSequence, int delta)
        {
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                // Resequence anything at or above the boundary.
                // Intentionally, there is no side effect on anything below the boundary.
                if (module.Sequence >= fromSequence)
                {
                    module.MoveToSequence(module.Sequence + delta);
                }
            }

            Tree.SequenceList.ResetCaches();
        }

        /// <summary>
        /// A module counts as enabled unless it implements IEnable and reports IsEnabled false, so
        /// modules without IEnable always count.
        /// </summary>
        public int CountEnabledSubtreeSequencedModules()
        {
            int count = 0;
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module is not IEnable { IsEnabled: false })
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Resets the primary module, then tries the template's named module; if that fails, it
        /// falls back to the first sequenced module in the subtree, or null when there is none.
        /// </summary>
        private void ResolvePrimarySequenceModule(bool reportUnresolved)
        {
            PrimarySequenceModule = null;

            var pointer = Template.PrimarySequenceModule;
            // A missing pointer or an empty id skips the lookup and goes straight to the fallback.
            if (pointer?.Id is { Length: > 0 })
            {
                if (pointer.TryFindModuleById(this, out ISequenced? byPointer))
                {
                    PrimarySequenceModule = byPointer;
                    return;
                }

                if (reportUnresolved)
                {
                    DefaultCategory.Log.Error(
                        $"Part '{Id}' names unknown primary sequence module '{pointer.Id}'");
                }
            }

            // Takes only the first enumerated module: this part's own modules before any
            // sub-part's.
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                PrimarySequenceModule = module;
                break;
            }
        }

        /// <summary>
        /// True when some subtree module already holds a sequence above zero; zero and below count
        /// as unassigned.
        /// </summary>
        private bool HasAnyAssignedSubtreeSequence()
        {
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module.Sequence > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Post-increment: it returns the current counter and advances it, so two calls in a row
        /// give consecutive ids.
        /// </summary>
        public static int GetNextSequenceGroupId() => _nextSequenceGroupId++;

        /// <summary>
        /// Writes the group into this part and recursively into every sub-part.
        /// </summary>
        public void SetSequenceGroup(int sequenceGroup)
        {
            SequenceGroup = sequenceGroup;
            foreach (var subPart in SubParts)
            {
                subPart.SetSequenceGroup(sequenceGroup);
            }
        }

        /// <summary>
        /// Group 0 means the part belongs to no sequence group.
        /// </summary>
        public void UngroupFromSequence()
        {
            SetSequenceGroup(0);
        }

        /// <summary>
        /// Writes the order into this part and recursively into every sub-part.
        /// </summary>
        public void SetSequenceOrder(int sequenceOrder)
        {
            SequenceOrder = sequenceOrder;
            foreach (var subPart in SubParts)
            {
                subPart.SetSequenceOrder(sequenceOrder);
            }
        }

        /// <summary>
        /// Recomputed by ResetModuleProperties and checked first by HasSubtreeSequencedModule.
        /// </summary>
        public bool IsSequenceable { get; private set; }
        /// <summary>
        /// Shared symmetry description. It is a struct, but its Symmetries list is shared by
        /// reference among all linked parts.
        /// </summary>
        public SymmetryLinkData? SymmetryLink;

        /// <summary>
        /// True when any highlight source is set. Setting it changes only the direct highlight,
        /// recursively through sub-parts, and leaves the purpose-specific flags alone.
        /// </summary>
        public bool Highlighted
        {
            get => HighlightedExcludingFuelFlow || HighlightedForFuelFlow;
            set
            {
                _highlightedSelf = value;
                foreach (var subPart in SubParts)
                {
                    subPart.Highlighted = value;
                }
            }
        }

        /// <summary>
        /// Every highlight source except fuel flow.
        /// </summary>
        public bool HighlightedExcludingFuelFlow =>
            _highlightedSelf || HighlightedForStage || HighlightedForResources || HighlightedForSequence ||
            HighlightedForPerformance;

        /// <summary>
        /// Each highlight, grab and translucency property below follows the same pattern: the
        /// setter stores the flag and pushes it down to every sub-part recursively.
        /// </summary>
        public bool HighlightedForStage
        {
            get => _highlightedStage;
            set
            {
                _highlightedStage = value;

                foreach (var subPart in SubParts)
                {
                    subPart.HighlightedForStage = value;
                }
            }
        }

        public bool HighlightedForSequence
        {
            get => _highlightedSequence;
            set
            {
                _highlightedSequence = value;

                foreach (var subPart in SubParts)
                {
                    subPart.HighlightedForSequence = value;
                }
            }
        }

        public bool HighlightedForResources
        {
            get => _highlightedResources;
            set
            {
                _highlightedResources = value;

                foreach (var subPart in SubParts)
                {
                    subPart.HighlightedForResources = value;
                }
            }
        }

        public bool HighlightedForPerformance
        {
            get => _highlightedPerformance;
            set
            {
                _highlightedPerformance = value;

                foreach (var subPart in SubParts)
                {
                    subPart.HighlightedForPerformance = value;
                }
            }
        }

        public bool HighlightedForFuelFlow
        {
            get => _highlightedFuelFlow;
            set
            {
                _highlightedFuelFlow = value;

                foreach (var subPart in SubParts)
                {
                    subPart.HighlightedForFuelFlow = value;
                }
            }
        }

        public bool Grabbed
        {
            get => _grabbed;
            set
            {
                _grabbed = value;

                foreach (var subPart in SubParts)
                {
                    subPart.Grabbed = value;
                }
            }
        }

        public bool FakeTranslucent
        {
            get => _fakeTranslucent;
            set
            {
                _fakeTranslucent = value;

                foreach (var subPart in SubParts)
                {
                    subPart.FakeTranslucent = value;
                }
            }
        }

        /// <summary>
        /// Deselecting also clears both connection-selection flags. The recursive setter on each
        /// sub-part does the same for that sub-part.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;

                if (!value)
                {
                    SelectedConnected = false;
                    SelectedDisconnected = false;
                }

                foreach (var subPart in SubParts)
                {
                    subPart.Selected = value;
                }
            }
        }

        public bool SelectedConnected
        {
            get => _selectedConnected;
            set
            {
                _selectedConnected = value;

                foreach (var subPart in SubParts)
                {
                    subPart.SelectedConnected = value;
                }
            }
        }

        public bool SelectedDisconnected
        {
            get => _selectedDisconnected;
            set
            {
                _selectedDisconnected = value;

                foreach (var subPart in SubParts)
                {
                    subPart.SelectedDisconnected = value;
                }
            }
        }

        /// <summary>
        /// Span over the backing list. Adding or removing sub-parts while iterating it is not
        /// allowed.
        /// </summary>
        public ReadOnlySpan<Part> SubParts => _subParts.AsSpan();
        public bool IsSubPart => PartParent != null;
        /// <summary>
        /// The owning part for a sub-part, or the part itself for a tree part.
        /// </summary>
        public Part FullPart => PartParent ?? this;
        public bool IsRoot => TreeParent == null;

        public bool PartClicked { get; set; }

        /// <summary>Whether the floating part information window is currently open.</summary>
        public bool IsPartWindowOpen => ShowPartWindow;

        private bool _resetNextWindowPosition = false;

        private const int PART_WINDOW_ID_CHARS = 128;
        private const int PART_WINDOW_TITLE_CHARS = 128;

        #endregion

        /// <summary>
        /// Scale factor the current positions were laid out at; RefreshScaleAndReposition uses it
        /// to get the ratio between old and new scale.
        /// </summary>
        double _positionedScale = 1;

        /// <summary>
        /// Pushes ScaleFactors built from the total scale into every IRescale module and every
        /// connector, then recurses into sub-parts. Positions of other parts are not touched.
        /// </summary>
        public void RefreshScale()
        {
            var factors = new ScaleFactors(ScaleTotal);
            foreach (var rescale in Modules.GetUsing<IRescale>())
            {
                rescale.SetScale(in factors);
            }

            foreach (var connector in Connectors)
            {
                connector.SetScale(in factors);
            }

            foreach (var sub in SubParts)
            {
                sub.RefreshScale();
            }
        }

        /// <summary>
        /// Rescales the part and then moves it and its tree children so existing joins stay
        /// together. A sub-part only rescales. For a tree part, connector and surface-contact
        /// positions are captured first, and after RefreshScale the difference says how far each
        /// join moved.
        /// </summary>
        public void RefreshScaleAndReposition()
        {
            if (IsSubPart)
            {
                RefreshScale();
                return;
            }

            var oldPosition = PositionParentAsmb;

            // Pooled buffers from CommunityToolkit.HighPerformance, returned when the method
            // leaves through the using declarations.
            int count = Connectors.Count;
            using SpanOwner<double3> ownerPositions = SpanOwner<double3>.Allocate(count);
            Span<double3> preScalePositions = ownerPositions.Span;
            for (int i = 0; i < count; i++)
            {
                preScalePositions[i] = Connectors[i].PositionParentAsmb;
            }

            // Surface contacts are gathered before the scale changes.
            using SpanOwner<Part> ownerContactParts = SpanOwner<Part>.Allocate(Connections.Count);
            using SpanOwner<double3> ownerPreContacts = SpanOwner<double3>.Allocate(Connections.Count);
            // Sized by Connections.Count, since each connection yields at most one surface
            // contact.
            Span<Part> contactParts = ownerContactParts.Span;
            Span<double3> preScaleContacts = ownerPreContacts.Span;
            int contactCount = 0;
            foreach (Connection connection in Connections)
            {
                if (FindSurfaceMountContact(connection) is not { } contact)
                {
                    continue;
                }

                contactParts[contactCount] = contact.Part;
                preScaleContacts[contactCount] = contact.PositionVehicleAsmb;
                contactCount++;
            }

            // Read the ratio while the old scale is still known.
            double oldScale = _positionedScale;
            double newScale = new ScaleFactors(ScaleTotal).Scale;
            // Relative change minus one. Going from scale 1 to scale 2 gives a ratio of 1, so each
            // contact offset is added once more and ends up twice as far from the old origin. A
            // non-positive old scale gives 0.
            double ratio = oldScale > 0 ? newScale / oldScale - 1 : 0;
            _positionedScale = newScale;

            RefreshScale();

            // Connector movement caused by the rescale, rotated into the parent frame.
            using SpanOwner<double3> ownerOffsets = SpanOwner<double3>.Allocate(count);
            Span<double3> connectorOffsets = ownerOffsets.Span;
            for (int i = 0; i < count; i++)
            {
                // How far each connector moved in its parent frame, rotated by the part's rotation
                // into the frame its position is stored in.
                connectorOffsets[i] = (Connectors[i].PositionParentAsmb - preScalePositions[i]).Transform(Asmb2ParentAsmb);
            }

            // Shifts the part by the opposite of the movement of the connector that joins the tree
            // parent, so that connector stays where it was.
            double3 shiftVehicleAsmb = double3.Zero;
            for (int i = 0; i < count; i++)
            {
                var connection = Connectors[i].Connection;
                if (connection != null && connection.OtherPart(this) == TreeParent)
                {
                    shiftVehicleAsmb = -connectorOffsets[i];
                    break;
                }
            }

            // Without a connector to the tree parent, hold the surface mount point in place instead.
            if (shiftVehicleAsmb.Equals(double3.Zero) && IsOriginSurfaceMountedToTreeParent())
            {
                // Surface-mounted case: the mount point scaled by the change in scale, negated and
                // rotated. Going from scale 1 to 1.5 with a mount point at (0,0,2) moves the part
                // by minus (0,0,1) rotated.
                double3 surfacePoint = FindSurfaceMountPointPartAsmb();
                double change = newScale - oldScale;
                shiftVehicleAsmb = -new double3(
                    surfacePoint.X * change,
                    surfacePoint.Y * change,
                    surfacePoint.Z * change).Transform(Asmb2ParentAsmb);
            }

            // Any non-zero shift moves the part and clears its caches.
            if (!shiftVehicleAsmb.Equals(double3.Zero))
            {
                PositionParentAsmb += shiftVehicleAsmb;
                ResetCachedPosMatrixValues();
            }

            // Each tree child joined by a connector moves with its connector's offset plus the
            // part's own shift, so the join is kept.
            for (int i = 0; i < count; i++)
            {
                var connection = Connectors[i].Connection;
                if (connection == null)
                {
                    continue;
                }

                // Skips the connection to the tree parent and any part that is not a direct tree
                // child.
                Part connectionPart = connection.OtherPart(this);
                if (connectionPart.TreeParent != this)
                {
                    continue;
                }

                ShiftSubtree(connectionPart, connectorOffsets[i] + shiftVehicleAsmb);
            }

            // Each surface contact moves by its own scaled offset from the old origin.
            for (int i = 0; i < contactCount; i++)
            {
                // The contact's old offset from the old part position, scaled by ratio, plus the
                // part's own shift.
                double3 step = preScaleContacts[i] - oldPosition;
                double3 scaledStep = new(step.X * ratio, step.Y * ratio, step.Z * ratio);
                ShiftSubtree(contactParts[i], scaledStep + shiftVehicleAsmb);
            }

            // Clears the cached poses across the whole tree once every position has been written.
            Tree.ResetCachedPosMatrixValues();
        }

        /// <summary>
        /// Whether one of this part's surface contacts lands on its tree parent - the
        /// stage-below join a scale change holds in place, so the whole stack shifts to
        /// meet it.
        /// </summary>
        private bool IsOriginSurfaceMountedToTreeParent()
        {
            // The loop looks for a connection where this part's end is the part body rather than a
            // Connector, and whose far side is the tree parent.
            Part treeParent = TreeParent;
            if (treeParent == null)
            {
                return false;
            }

            foreach (Connection connection in Connections)
            {
                // Picks this part's end. If slot 0 does not belong to this part, slot 1 is assumed
                // to.
                Connection.IConnector myEnd =
                    connection.Connectors[0].ConnectionPart == this ? connection.Connectors[0] : connection.Connectors[1];
                if (myEnd is not Part)
                {
                    continue;
                }

                if (connection.OtherPart(this) == treeParent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a tree child joined to this part's body, along with the join point. It returns
        /// null when this part's end is a Connector or when the far part is not a direct tree
        /// child.
        /// </summary>
        private (Part Part, double3 PositionVehicleAsmb)? FindSurfaceMountContact(Connection connection)
        {
            Connection.IConnector myEnd = connection.Connectors[0].ConnectionPart == this
                ? connection.Connectors[0]
                : connection.Connectors[1];
            if (myEnd is not Part)
            {
                return null;
            }

            Connection.IConnector otherEnd = connection.OtherConnector(myEnd);
            // Only a direct tree child takes part in the repositioning; the tree parent and
            // unrelated parts are ignored.
            var connectionPart = otherEnd.ConnectionPart;
            if (connectionPart.TreeParent != this)
            {
                return null;
            }

            // Carry along we will need the ultra precise connector position or the estimate.
            double3 positionVehicleAsmb = otherEnd is Connector connector
                ? connector.PositionVehicleAsmb
                : connectionPart.FindSurfaceMountPointPartAsmb().Transform(connectionPart.MatrixAsmb2ParentAsmb);

            return (connectionPart, positionVehicleAsmb);
        }

        /// <summary>
        /// Moves a part and each node the children iterator yields by the same offset, clearing
        /// each one's cache. A zero offset returns at once.
        /// </summary>
        private static void ShiftSubtree(Part root, double3 shiftVehicleAsmb)
        {
            if (shiftVehicleAsmb.Equals(double3.Zero))
            {
                return;
            }

            // Adding the offset directly is valid because tree parts keep their positions in the
            // vehicle assembly frame.
            root.PositionParentAsmb += shiftVehicleAsmb;
            root.ResetCachedPosMatrixValues();

            var iterator = new PartTreeChildrenIterator(root);
            while (iterator.GetNextNode() is { } node)
            {
                node.PositionParentAsmb += shiftVehicleAsmb;
                node.ResetCachedPosMatrixValues();
            }
        }

        /// <summary>
        /// Reconfigures every subtree tank that has an assigned mix, keeping its fill ratio. It
        /// returns true when at least one tank had a mix.
        /// </summary>
        public bool RefreshTankContents()
        {
            bool fuelPortConnected = false;
            foreach (Tank tank in SubtreeModules.Get<Tank>())
            {
                ReactantMix? reactantMix = tank.AssignedMix;
                if (reactantMix == null)
                {
                    continue;
                }

                tank.ConfigureFor(reactantMix, keepFillRatio: true);

                fuelPortConnected = true;
            }

            return fuelPortConnected;
        }

        /// <summary>
        /// Checks only this part's own modules, not its sub-parts'.
        /// </summary>
        public bool HasAny<TStorageComponent>() where TStorageComponent : Module<TStorageComponent>, IDisposable =>
            Modules.HasAny<TStorageComponent>();

        /// <summary>
        /// Bounding box of the sub-parts' mesh vertices, in this part's assembly frame.
        /// </summary>
        public (double3 Min, double3 Max) ComputeBoundingBoxPartAsmb()
        {
            (double3 Min, double3 Max) box = new(new double3(double.MaxValue), new double3(double.MinValue));

            // Uses the first mesh view of each sub-part and transforms its position vertices by
            // the sub-part's parent-frame matrix, packed to single precision.
            foreach (Part subPart in SubParts)
            {
                Span<MeshViewModule> views = subPart.Modules.Get<MeshViewModule>();
                if (views.IsEmpty)
                {
                    continue;
                }

                MeshReference model = views[0].MeshView;
                double4x4 matrixParent = subPart.MatrixAsmb2ParentAsmb;
                float4x4 matrixAsmb = float4x4.Pack(ref matrixParent);

                // Sub-parts whose mesh has no position stream are skipped.
                if (!((Mesh<RenderCore.MeshAttribute>)model.HostMesh).TryGetVertexList(Position, out NativeStrideList vertices))
                {
                    continue;
                }

                Span<float3> positions = vertices.ToSpan<float3>();

                for (int i = 0; i < positions.Length; i++)
                {
                    float3 modelPosition = positions[i];
                    float3 position = modelPosition.Transform(matrixAsmb);

                    box.Min.X = double.Min(box.Min.X, position.X);
                    box.Min.Y = double.Min(box.Min.Y, position.Y);
                    box.Min.Z = double.Min(box.Min.Z, position.Z);
                    box.Max.X = double.Max(box.Max.X, position.X);
                    box.Max.Y = double.Max(box.Max.Y, position.Y);
                    box.Max.Z = double.Max(box.Max.Z, position.Z);
                }
            }

            return box;
        }

        /// <summary>
        /// Bounding box of the sub-parts' mesh vertices, in the vehicle assembly frame.
        /// </summary>
        public (double3 Min, double3 Max) ComputeBoundingBoxVehicleAsmb()
        {
            (double3 Min, double3 Max) box = new(new double3(double.MaxValue), new double3(double.MinValue));

            // Same walk as ComputeBoundingBoxPartAsmb, but through the vehicle-frame matrix.
            foreach (Part subPart in SubParts)
            {
                Span<MeshViewModule> views = subPart.Modules.Get<MeshViewModule>();
                if (views.IsEmpty)
                {
                    continue;
                }

                MeshReference model = views[0].MeshView;
                double4x4 matrixVehicle = subPart.MatrixAsmb2VehicleAsmb;
                float4x4 matrixAsmb = float4x4.Pack(ref matrixVehicle);

                if (!((Mesh<RenderCore.MeshAttribute>)model.HostMesh).TryGetVertexList(Position, out NativeStrideList vertices))
                {
                    continue;
                }

                Span<float3> positions = vertices.ToSpan<float3>();

                for (int i = 0; i < positions.Length; i++)
                {
                    float3 modelPosition = positions[i];
                    float3 position = modelPosition.Transform(matrixAsmb);

                    box.Min.X = double.Min(box.Min.X, position.X);
                    box.Min.Y = double.Min(box.Min.Y, position.Y);
                    box.Min.Z = double.Min(box.Min.Z, position.Z);
                    box.Max.X = double.Max(box.Max.X, position.X);
                    box.Max.Y = double.Max(box.Max.Y, position.Y);
                    box.Max.Z = double.Max(box.Max.Z, position.Z);
                }
            }

            return box;
        }

        /// <summary>
        /// Calls OnFullPartCreated on every subtree module. The constructor does this for parts
        /// built without a parent, and RegenerateFromPartInstance does it for the others once
        /// construction is complete.
        /// </summary>
        private void NotifyModulesOfFullPartCreation()
        {
            foreach (ModuleBase module in SubtreeModules.GetUsing<ModuleBase>())
            {
                module.OnFullPartCreated();
            }
        }

        /// <summary>
        /// An explicit point wins. Otherwise it uses the position of the first connector joined to
        /// the tree parent, and failing that, the top centre of the part box at (0, 0, Max.Z).
        /// </summary>
        public double3 FindSurfaceMountPointPartAsmb(double3? connectorPointPartAsmb = null)
        {
            if (connectorPointPartAsmb.HasValue)
            {
                return connectorPointPartAsmb.Value;
            }

            foreach (Connector connector in Connectors)
            {
                Connection? connection = connector.Connection;
                // Skips free connectors and connectors whose far part is not the tree parent.
                if (connection is not { } || connection.OtherPart(this) != TreeParent)
                {
                    continue;
                }

                return connector.PositionParentAsmb;
            }

            return new(0, 0, BoundingBoxPartAsmb.Max.Z);
        }

        /// <summary>
        /// The unoccupied Surface Mount connector on this part when exactly one such connector is free;
        /// otherwise null.
        /// </summary>
        public Connector? UnambiguousSurfaceMount()
        {
            // Only connectors with the ToSurface flag and no connection count; finding a second
            // one returns null at once.
            Connector? found = null;
            foreach (Connector connector in Connectors)
            {
                if ((connector.Flags & Connector.Flag.ToSurface) == 0 || connector.Connection != null)
                {
                    continue;
                }

                if (found != null)
                {
                    return null;
                }

                found = connector;
            }

            return found;
        }

        #region Sequence

        /// <summary>
        /// Stack-only enumerator. It works through this part's sequenced modules and then each
        /// direct sub-part's in list order. Sub-parts of sub-parts are not visited.
        /// </summary>
        public ref struct SubtreeSequencedModuleEnumerator
        {
            private readonly Part _part;
            private int _subPartIdx;
            private ModuleList.ModuleEnumerator<ISequenced> _modules;

            public SubtreeSequencedModuleEnumerator(Part part)
            {
                _part = part;
                // -1 means the part's own modules are being enumerated; each exhausted list
                // advances to the next sub-part.
                _subPartIdx = -1;
                _modules = part.Modules.GetUsing<ISequenced>();
            }

            public readonly ISequenced Current => _modules.Current;

            public bool MoveNext()
            {
                // Loops so that sub-parts without sequenced modules are passed over until a module
                // is found or the sub-parts run out.
                while (!_modules.MoveNext())
                {
                    if (_subPartIdx + 1 >= _part._subParts.Count)
                    {
                        return false;
                    }

                    _subPartIdx++;
                    _modules = _part._subParts[_subPartIdx].Modules.GetUsing<ISequenced>();
                }

                return true;
            }

            /// <summary>
            /// Returns a copy of itself so foreach can consume the ref struct directly.
            /// </summary>
            public readonly SubtreeSequencedModuleEnumerator GetEnumerator() => this;
        }

        /// <summary>
        /// A non-sequenceable part reports false even when a module holds the requested number.
        /// </summary>
        public bool HasSubtreeSequencedModule(int sequenceNumber)
        {
            if (!IsSequenceable)
            {
                return false;
            }

            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module.Sequence == sequenceNumber)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activates on the vehicle every subtree module whose sequence equals the number given,
        /// enabled or not.
        /// </summary>
        public void ActivateSubtreeInStage(Vehicle vehicle, int sequenceNumber)
        {
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module.Sequence == sequenceNumber)
                {
                    module.Activate(vehicle);
                }
            }
        }

        #endregion

        #region Tree

        /// <summary>
        /// Adopts a sub-part: it joins this tree, its modules join SubtreeModules, and the
        /// module-derived properties are recomputed. Adding the same sub-part twice does nothing.
        /// </summary>
        public void AddSubPart(Part subPart)
        {
            if (_subParts.Contains(subPart))
            {
                return;
            }

            _subParts.Add(subPart);
            subPart.PartParent = this;
            subPart.Tree = Tree;
            SubtreeModules.AddFrom(subPart.Modules);
            ResetModuleProperties();
        }

        /// <summary>
        /// Module removal and recomputation run even when the sub-part was not in the list.
        /// </summary>
        public void RemoveSubPart(Part subPart)
        {
            if (_subParts.Remove(subPart))
            {
                subPart.PartParent = null;
            }

            SubtreeModules.RemoveFrom(subPart.Modules);
            ResetModuleProperties();
        }

        /// <summary>
        /// Recomputes module-derived state in a required order. The primary module comes first
        /// because IsSequenceable reads it. IsSequenceable comes before the default assignment of
        /// sequence 1. The rejoin comes last because it needs the primary's final sequence.
        /// </summary>
        public void ResetModuleProperties()
        {
            ResolvePrimarySequenceModule(reportUnresolved: false);
            IsSequenceable = ComputeIsSequenceable();
            // Takes the first light switch. If none is found, LightSwitch keeps whatever it held
            // before.
            foreach (PowerConsumer light in Modules.Get<PowerConsumer>())
            {
                if (light.LightSwitch)
                {
                    LightSwitch = light;
                    break;
                }
            }

            if (IsSequenceable && !HasAnyAssignedSubtreeSequence())
            {
                SetAllSubtreeModulesSequence(1);
            }

            // Disabled modules follow the sequence of their primary module.
            RejoinDisabledModulesToPrimary();
        }

        /// <summary>
        /// A part with no primary sequenced module is never sequenceable.
        /// </summary>
        private bool ComputeIsSequenceable()
        {
            // Sequenceable when the primary module or any other sequenced module in the subtree is enabled.
            if (PrimarySequenceModule is not { } primary)
            {
                return false;
            }

            if (primary is not IEnable { IsEnabled: false })
            {
                return true;
            }

            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module is not IEnable { IsEnabled: false })
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves every disabled module to the primary's sequence. If the primary is at 3 and a
        /// disabled module is at 1, that module moves to 3. Nothing runs when the primary's
        /// sequence is zero or below.
        /// </summary>
        private void RejoinDisabledModulesToPrimary()
        {
            if (PrimarySequenceModule is not { } primary || primary.Sequence <= 0)
            {
                return;
            }

            bool rejoined = false;
            foreach (ISequenced module in GetSubtreeSequencedModules())
            {
                if (module is IEnable { IsEnabled: false } && module.Sequence != primary.Sequence)
                {
                    module.MoveToSequence(primary.Sequence);
                    rejoined = true;
                }
            }

            // The cached sequence list is cleared only when something moved.
            if (rejoined)
            {
                Tree.SequenceList.ResetCaches();
            }
        }

        /// <summary>
        /// Hands the merge to the tree; the result reports whether it took place.
        /// </summary>
        public bool AddChild(Part part, bool recomputeDerivedData = true) // Attach subtree.
        {
            return Tree.Merge(this, part, recomputeDerivedData);
        }

        /// <summary>
        /// Hands the split to the tree, passing the child to detach.
        /// </summary>
        public bool RemoveChild(Part part, bool recomputeDerivedData = true) // Detach subtree.
        {
            return Tree.Split(part, recomputeDerivedData);
        }

        /// <summary>
        /// Detaches this part and its branch from the tree parent. The outer call wraps everything
        /// in one bulk change and first disconnects every symmetry partner; partners are called
        /// with initial false so they do not repeat that work. A root returns false.
        /// </summary>
        public bool Disconnect(bool initial = true)
        {
            if (TreeParent == null)
            {
                return false;
            }

            PartTree? bulk = initial ? Tree : null;
            bulk?.BeginBulkChange();
            if (initial)
            {
                // Clear any symmetry links we may have.
                for (int i = 0; i < (SymmetryLink?.Symmetries.Count ?? 0); i++)
                {
                    // Partners are disconnected before the entry's lists are cleared. SymmetryLink
                    // is a struct copy, but the lists are shared, so clearing them empties the
                    // link for every partner.
                    foreach (Part part in SymmetryLink.Value.Symmetries[i].Parts)
                    {
                        if (part == this)
                        {
                            continue;
                        }

                        part.Disconnect(initial: false);
                    }

                    SymmetryLink.Value.Symmetries[i].Parts.Clear();
                }

                SymmetryLink?.Symmetries.Clear();
                SymmetryLink = null;
            }

            // Breaks only the first connection to the tree parent.
            foreach (Connection connection in Connections)
            {
                if (connection.OtherPart(this) != TreeParent)
                {
                    continue;
                }

                connection.Disconnect();
                break;
            }

            // A failed split closes the bulk change before returning false.
            if (!TreeParent.RemoveChild(this))
            {
                bulk?.EndBulkChange();
                return false;
            }

            if (initial)
            {
                // Drop symmetry entries of the detached branch whose base part now lies in another tree.
                PartTreeChildrenIterator iter = new(this);
                while (iter.GetNextNode() is { } node)
                {
                    if (node.SymmetryLink is not { } link)
                    {
                        continue;
                    }

                    int j = link.Symmetries.Count;
                    // Walks backwards so RemoveAt does not shift entries still to be checked; an
                    // entry stays only if its base is in this part's Tree.
                    while (j-- > 0)
                    {
                        var symmetry = node.SymmetryLink.Value.Symmetries[j];
                        if (Tree == symmetry.Base.Tree)
                        {
                            continue;
                        }

                        node.SymmetryLink.Value.Symmetries.RemoveAt(j);
                    }

                    if (node.SymmetryLink.Value.Symmetries.Count <= 0)
                    {
                        // Nothing symmetrical left here. Release the link.
                        node.SymmetryLink = null;
                    }
                }
            }

            bulk?.EndBulkChange();
            return true;
        }

        /// <summary>
        /// The part body as a connection endpoint, used for surface mounts.
        /// </summary>
        public Part ConnectionPart => this;

        /// <summary>
        /// The part body offers power (electricity) only when it has a fuel port and no tank in its
        /// subtree. Otherwise it offers null.
        /// </summary>
        public ConnectorCapability? EndpointCapabilities =>
            FuelPort.GetForPart(this) != null && SubtreeModules.Get<Tank>().IsEmpty ?
                ConnectorCapability.Electricity :
                null;

        /// <summary>
        /// A part body never refuses, so it can hold any number of connections, unlike a Connector,
        /// which takes only one.
        /// </summary>
        public bool CanConnect() => true;

        /// <summary>
        /// Called by Connection.Connect when the part body is one of the endpoints.
        /// </summary>
        public void AddConnection(Connection connection)
        {
            Connections.Add(connection);
        }

        public void RemoveConnection(Connection connection)
        {
            Connections.Remove(connection);
        }

        /// <summary>
        /// True when any connection leads to a part whose subtree has a module of type T.
        /// </summary>
        public bool ConnectedTo<T>() where T : Module<T>, IDisposable
        {
            foreach (Connection connection in Connections)
            {
                if (connection.ConnectedTo<T>(this))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Draws one In or Out toggle for a tank. Clicking the active mode sets None, and clicking
        /// an inactive mode selects it. The text before "###" is shown, and the tank's InstanceId
        /// appended after it keeps each tank's button id unique.
        /// </summary>
        private static void DrawTransferButton(Tank tank, TankTransferMode mode, bool canFlow)
        {
            Span<char> buffer = stackalloc char[128];
            SpanBuilder label = new(buffer);
            label.Append((mode == TankTransferMode.Out ? "Out###tankxferout" : "In###tankxferin").AsSpan());
            label.Append(tank.InstanceId, default);

            bool active = tank.TransferMode == mode;
            int pushedColors = 0;
            // An active button pushes four colours when flow is possible and five otherwise, with
            // an extra border tint for the pending look.
            if (active)
            {
                if (canFlow)
                {
                    ImGui.PushStyleColor(ImGuiCol.Button, ConsoleStyle.ActiveTool);
                    ImGui.PushStyleColor(ImGuiCol.ButtonHovered, ConsoleStyle.TextPrimary);
                    ImGui.PushStyleColor(ImGuiCol.ButtonActive, ConsoleStyle.ActiveTool);
                    ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.Panel);
                }
                else
                {
                    ImGui.PushStyleColor(ImGuiCol.Button, ConsoleStyle.Inset);
                    ImGui.PushStyleColor(ImGuiCol.ButtonHovered, ConsoleStyle.Inset);
                    ImGui.PushStyleColor(ImGuiCol.ButtonActive, ConsoleStyle.Inset);
                    ImGui.PushStyleColor(ImGuiCol.Border, ConsoleStyle.PendingBorderTint);
                    ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.Pending);
                }

                // Records how many colours were pushed, so the pop below matches the branch taken.
                pushedColors = canFlow ? 4 : 5;
            }

            if (ImGui.Button((ImString)label))
            {
                tank.TransferMode = active ? TankTransferMode.None : mode;
            }

            if (pushedColors > 0)
            {
                ImGui.PopStyleColor(pushedColors);
            }

            if (ImGuiDorderenEx.IsItemHovered())
            {
                if (mode == TankTransferMode.Out)
                {
                    ImGui.SetTooltip((ImString)"Drain this tank into every tank set to In on another open part window. Uses electrical power."u8);
                }
                else
                {
                    ImGui.SetTooltip((ImString)"Fill this tank from every tank set to Out on another open part window. Uses electrical power."u8);
                }
            }
        }

        /// <summary>
        /// Scaled by the interface scale but never below 1 pixel; at scale 0.2, 4 times 0.2 gives
        /// 0.8, so 1 is used.
        /// </summary>
        private static float PartWindowLinkOuterThicknessPx => MathF.Max(1f, 4f * ImGuiHelper.InterfaceScale);

        private static float PartWindowLinkInnerThicknessPx => MathF.Max(1f, 2f * ImGuiHelper.InterfaceScale);

        private static float PartWindowLinkOuterRadiusPx => 7f * ImGuiHelper.InterfaceScale;

        private static float PartWindowLinkInnerRadiusPx => 6f * ImGuiHelper.InterfaceScale;

        /// <summary>
        /// Shows a checked menu item while this part and connector are controlling. A click queues
        /// a control change: the pair is set when not controlling and cleared when already
        /// controlling. It returns true only on a click.
        /// </summary>
        public static bool ShowControlFromHereItem(Vehicle vehicle, Part part, Connector? connector)
        {
            bool isControlling = vehicle.ControlPart == part && vehicle.ControlConnector == connector;
            string label = connector == null
                ? $"Control From Here###controlfromhere{part.InstanceId}"
                : $"Control From Here: {connector.Id}###controlfromhere{part.InstanceId}_{connector.Id}";

            if (!ImGui.MenuItem((ImString)label, (ImString)string.Empty, isControlling, true))
            {
                return false;
            }

            // The change is buffered in InputEvents rather than written to the vehicle here.
            InputEvents.ChangeControlPartBuffer.Add(new InputEvents.ChangeControlPartData
            {
                Vehicle = vehicle,
                ControlPart = isControlling ? null : part,
                ControlConnector = isControlling ? null : connector
            });
            return true;
        }

        /// <summary>
        /// Clears the hover highlight on every docking port in the subtree.
        /// </summary>
        private void ClearDockingPortHighlights()
        {
            foreach (DockingPort port in SubtreeModules.Get<DockingPort>())
            {
                port.ClearHoverHighlight();
            }
        }

        /// <summary>
        /// Disposes SubtreeModules, which also holds the direct sub-parts' modules.
        /// </summary>
        public void Dispose()
        {
            SubtreeModules.Dispose();
        }

        public Connector GetConnectorInstance(ConnectorReference sibling) => GetConnectorInstance(sibling.Id);

        /// <summary>
        /// Linear search by exact id. An unknown id throws, which aborts loading of aligned groups
        /// and saved references.
        /// </summary>
        public Connector GetConnectorInstance(string connectorId)
        {
            foreach (Connector connector in Connectors)
            {
                if (connector.Id.Equals(connectorId))
                {
                    return connector;
                }
            }

            throw new Exception($"Error loading {Id} Connector {connectorId} could not be found");
        }

        /// <summary>
        /// Recursive, so it is true for any descendant, not only direct children.
        /// </summary>
        public bool IsTreeParentOf(Part checkPart)
        {
            for (int i = 0; i < TreeChildren.Count; i++)
            {
                if (checkPart == TreeChildren[i] || TreeChildren[i].IsTreeParentOf(checkPart))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a save at this part with a fresh parent link, which also triggers the connector
        /// pass, though not the symmetry pass.
        /// </summary>
        public PartInstance GetReferenceWithChildren(ref uint localRunningId)
        {
            return GetReferenceWithChildren(ref localRunningId, null);
        }

        /// <summary>
        /// Serialises this part and its subtree in pre-order. Each part takes the next local id,
        /// module save data may use more ids, then each sub-part takes one, then the children
        /// follow. From 0, a part with two sub-parts and no module ids gets 0, its sub-parts 1 and
        /// 2, and its first child 3.
        /// </summary>
        internal PartInstance GetReferenceWithChildren(ref uint localRunningId, PartInstance? parent,
            bool includeSymmetry = false)
        {
            PartInstance thisPartInstance = new()
            {
                InstanceOf = Template.Id,
                Transform = new()
                {
                    PositionValue = PositionParentAsmb,
                    RotationValue = Asmb2ParentAsmb,
                    ScaleValue = Scale,
                },
                LocalInstanceId = localRunningId++,
                GlobalInstanceId = InstanceId,
                Stage = Stage,
                SequenceGroup = SequenceGroup,
                SequenceOrder = SequenceOrder,
                SubPartInstances = new(),
            };

            // Modules returning null save data are left out.
            foreach (ModuleBase module in Modules.GetUsing<ModuleBase>())
            {
                ModuleBase.SaveDataBase? saveData = module.GetSaveData(ref localRunningId, Tree.States);
                if (saveData == null)
                {
                    continue;
                }

                thisPartInstance.Components.Add(saveData);
            }

            // Sub-parts store no transform; they are rebuilt from the template of their owner.
            foreach (Part subPart in _subParts)
            {
                PartInstance subPartInstance = new()
                {
                    InstanceOf = subPart.Template.Id,
                    LocalInstanceId = localRunningId++,
                    Stage = subPart.Stage,
                    SequenceGroup = subPart.SequenceGroup,
                    SequenceOrder = subPart.SequenceOrder
                };

                foreach (ModuleBase module in subPart.Modules.GetUsing<ModuleBase>())
                {
                    ModuleBase.SaveDataBase? saveData = module.GetSaveData(ref localRunningId, Tree.States);
                    if (saveData == null)
                    {
                        continue;
                    }

                    subPartInstance.Components.Add(saveData);
                }

                thisPartInstance.SubPartInstances.Add(subPartInstance);
            }

            thisPartInstance.Parent = parent;
            thisPartInstance.Children = new();
            // Children are added in TreeChildren order, so Children[i] matches TreeChildren[i],
            // which the connector pass relies on.
            for (int i = 0; i < TreeChildren.Count; i++)
            {
                thisPartInstance.Children.Add(TreeChildren[i].GetReferenceWithChildren(ref localRunningId, thisPartInstance));
            }

            // Connector and symmetry references need the local ids of the whole tree, so only the
            // top-level call runs them once everything is numbered.
            if (parent == null)
            {
                SetupPartReferenceConnectorInstances(thisPartInstance);

                if (includeSymmetry)
                {
                    SetupPartReferenceSymmetryInstances(thisPartInstance);
                }
            }

            return thisPartInstance;
        }

        private void SetupPartReferenceSymmetryInstances(PartInstance rootInstance)
        {
            // Mapping of parts to their instances.

            Dictionary<Part, PartInstance> partToInstance = new();
            PartTreeIterator partIter = new(this);
            PartInstanceTreeIterator partInstIter = new(rootInstance);
            Part? part;
            PartInstance? partInstance;
            // Pairs parts and instances by walking both trees in lockstep, which relies on both
            // iterators visiting nodes in the same order.
            while ((part = partIter.GetNextNode()) != null && (partInstance = partInstIter.GetNextNode()) != null)
            {
                partToInstance[part] = partInstance;
            }

            // Only the first part of the first symmetry entry writes the link, so the whole link
            // lands on one instance and is not repeated.
            foreach (var (ownerPart, instance) in partToInstance)
            {
                if (ownerPart.SymmetryLink is not { } link
                 || link.Symmetries.Count == 0
                 || link.Symmetries[0].Parts.Count == 0
                 || link.Symmetries[0].Parts[0] != ownerPart)
                {
                    // Idempotency requirement to avoid duplication.
                    // We loop for every element but only if we are the first part will any work be done.
                    continue;
                }

                // Serialize the complete link in one step rather than
                // incrementally across topology mutations.
                PartSymmetryInstance symmetry = new() { Layers = new() };
                // Layers whose base lies outside the saved tree are dropped, and so are mirrored
                // parts outside it.
                foreach (Part.SymmetryData i2 in link.Symmetries)
                {
                    if (!partToInstance.TryGetValue(i2.Base, out PartInstance? baseInstance))
                    {
                        continue; // Base not in this save tree - skip.
                    }

                    SymmetryLayerInstance layer = new()
                    {
                        BaseLocalInstanceId = baseInstance.LocalInstanceId,
                        Order = i2.Order
                    };

                    foreach (Part mirrored in i2.Parts)
                    {
                        if (partToInstance.TryGetValue(mirrored, out PartInstance? mirroredInstance))
                        {
                            layer.PartLocalInstanceIds.Add(mirroredInstance.LocalInstanceId);
                        }
                    }

                    symmetry.Layers.Add(layer);
                }

                if (symmetry.Layers.Count > 0)
                {
                    instance.Symmetry = symmetry;
                }
            }
        }

        /// <summary>
        /// Relinks symmetry as a post generation step that loops through all instances for substitution rather
        /// than incrementally doing so during tree creation because partial information might otherwise cause
        /// substitution errors due to null pointers.
        /// </summary>
        public static void RestoreSymmetryLinks(Part root, PartInstance rootInstance)
        {
            // Mapping of part instances to their loaded counterparts.

            Dictionary<uint, Part> instanceToPart = new();
            // Keeps the walk order so links are rebuilt in the same sequence as the instances were
            // visited.
            List<(Part Part, PartInstance Instance)> walked = new();

            PartTreeIterator partIter = new(root);
            PartInstanceTreeIterator instIter = new(rootInstance);
            Part? part;
            PartInstance? instance;
            // Maps each LocalInstanceId to the part rebuilt from it, with the same lockstep
            // pairing used when saving.
            while ((part = partIter.GetNextNode()) != null && (instance = instIter.GetNextNode()) != null)
            {
                instanceToPart[instance.LocalInstanceId] = part;
                walked.Add((part, instance));
            }

            // Assemble.

            foreach ((Part _, PartInstance walkedInstance) in walked)
            {
                if (walkedInstance.Symmetry?.Layers is not { } layers)
                {
                    continue;
                }

                // Turns each saved layer back into SymmetryData; a layer whose base id is not
                // found in the tree is skipped.
                List<SymmetryData> augments = new(layers.Count);
                foreach (SymmetryLayerInstance layer in layers)
                {
                    if (!instanceToPart.TryGetValue(layer.BaseLocalInstanceId, out Part? mapped))
                    {
                        continue; // Base instance not present in this tree - skip.
                    }

                    SymmetryData entry = new()
                    {
                        Base = mapped,
                        Order = layer.Order,
                        Parts = new(layer.PartLocalInstanceIds.Count)
                    };

                    foreach (uint i in layer.PartLocalInstanceIds)
                    {
                        if (instanceToPart.TryGetValue(i, out Part? p))
                        {
                            entry.Parts.Add(p);
                        }
                    }

                    augments.Add(entry);
                }

                if (augments.Count == 0)
                {
                    continue;
                }

                // One link value is built and assigned to every listed part; its Symmetries list
                // is shared by all of them.
                SymmetryLinkData link = new() { Symmetries = augments };
                foreach (var symmetryGroup in augments)
                {
                    foreach (Part i in symmetryGroup.Parts)
                    {
                        i.SymmetryLink = link;
                    }
                }
            }
        }

        /// <summary>
        /// Records, for each connected connector, its index and the local id of the part at the
        /// other end, then recurses through the children. It must run after every instance in the
        /// tree has its local id.
        /// </summary>
        private void SetupPartReferenceConnectorInstances(PartInstance partInstance)
        {
            if (Connectors.Count > 0)
            {
                int partIndex = 0;
                partInstance.Connectors = [];
                for (int i = 0; i < Connectors.Count; i++)
                {
                    if (Connectors[i].Connection == null)
                    {
                        continue;
                    }

                    // A connection to the tree parent stores the parent instance's id.
                    if (TreeParent == Connectors[i].Connection.OtherPart(this))
                    {
                        if (partInstance.Parent == null)
                        {
                            // Root of instance has a null parent (this node is root), and self id is zero.
                            continue;
                        }

                        partInstance.Connectors.Add(new() { Index = i });
                        partInstance.Connectors[partIndex].ConnectedLocalInstanceId =
                            partInstance.Parent.LocalInstanceId;
                        partIndex++;
                    }
                    else
                    {
                        // Otherwise it looks for the matching tree child; the same position in
                        // Children gives that child's local id. Connections to parts that are
                        // neither parent nor child are not recorded.
                        for (int j = 0; j < TreeChildren.Count; j++)
                        {
                            if (TreeChildren[j] != Connectors[i].Connection.OtherPart(this))
                            {
                                continue;
                            }

                            partInstance.Connectors.Add(new() { Index = i });
                            partInstance.Connectors[partIndex].ConnectedLocalInstanceId = partInstance.Children[j].LocalInstanceId;
                            partIndex++;
                            break;
                        }
                    }
                }
            }

            // Recurses in lockstep with TreeChildren, which matches Children by index.
            for (int i = 0; i < partInstance.Children?.Count; i++)
            {
                TreeChildren[i].SetupPartReferenceConnectorInstances(partInstance.Children[i]);
            }
        }

        /// <summary>
        /// Regenerates a whole stack including connections. Not intended for use with <see cref="PartInstance"/>
        /// contents with stale <see cref="PartInstance.GlobalInstanceId"/> values.
        /// </summary>
        public static Part RegenerateWholePartInstanceTree(PartInstance partInstance)
        {
            // Recursively regenerate the whole tree.
            Part tree = RegenerateFromPartInstance(null, null, partInstance);

            // Recursively regenerate all connections.
            tree.RegenerateConnectionsFromPartInstance(partInstance);
            // Relinks each descendant in the same order on both sides, so the part and instance
            // iterators stay paired.
            var iterator = new PartTreeChildrenIterator(tree);
            var instanceChildrenIterator = new PartInstanceChildrenIterator(partInstance);
            while (iterator.GetNextNode() is { } node && instanceChildrenIterator.GetNextNode() is { } instanceNode)
            {
                node.RegenerateConnectionsFromPartInstance(instanceNode);
            }

            return tree;
        }

        /// <summary>
        /// Builds one part per instance, depth first, writes the new runtime id back into the
        /// instance, and links children to parents on both the instance and the part side.
        /// </summary>
        private static Part RegenerateFromPartInstance(PartInstance? parentInstance, Part? parent, PartInstance newPartInstance)
        {
            // Here parent is the tree parent, so the constructor skips RefreshScale and the
            // creation notice. Both are done just below.
            Part newPart = new(newPartInstance, parent);

            // Scaling and the creation notice run only for non-root parts here; a root already did
            // both in its constructor.
            if (parent != null)
            {
                newPart.RefreshScale();
                newPart.NotifyModulesOfFullPartCreation();
            }

            // Update the regenerated instance.
            newPartInstance.GlobalInstanceId = newPart.InstanceId;
            newPartInstance.Parent = parentInstance;

            // Recursively regenerate all children.
            for (int i = 0; i < (newPartInstance.Children?.Count ?? 0); i++)
            {
                // TreeParent is set once the child has returned, so it is in place before any
                // connection pass reads it.
                Part newChild = RegenerateFromPartInstance(newPartInstance, newPart, newPartInstance.Children[i]);
                newChild.TreeParent = newPart;
                newPart.TreeChildren.Add(newChild);
            }

            return newPart;
        }

        /// <summary>
        /// Recreates connections from saved connector entries. Connectors already connected, for
        /// example from the parent's pass, are skipped. Entries naming the parent or a child are
        /// matched against that instance's entries, with a fallback to the part body. A part left
        /// without a link to its tree parent is joined as a surface mount.
        /// </summary>
        private void RegenerateConnectionsFromPartInstance(PartInstance partInstance)
        {
            for (int i = 0; i < partInstance.Connectors?.Count; i++)
            {
                if (Connectors[partInstance.Connectors[i].Index].Connection != null)
                {
                    continue;
                }

                // An entry whose id equals the parent instance's id is handled against the
                // parent's side.
                if (partInstance.Connectors[i].ConnectedLocalInstanceId == partInstance.Parent?.LocalInstanceId)
                {
                    // Connect via the parent.
                    for (int j = 0; j < (partInstance.Parent?.Connectors?.Count ?? 0); j++)
                    {
                        // Looks through the parent instance's entries for one whose
                        // ConnectedLocalInstanceId equals this entry's, and joins to the tree
                        // parent's connector at that entry's Index.
                        if (partInstance.Parent?.Connectors[j].ConnectedLocalInstanceId !=
                            partInstance.Connectors[i].ConnectedLocalInstanceId)
                        {
                            continue;
                        }

                        Connectors[partInstance.Connectors[i].Index]
                            .Connect(TreeParent!.Connectors[partInstance.Parent.Connectors[j].Index]);
                        break;
                    }

                    // Failsafe.
                    if (Connectors[partInstance.Connectors[i].Index].Connection == null)
                    {
                        // If no connector pair was formed, the connector is joined to the tree
                        // parent's body.
                        Part.Connection.Connect(Connectors[partInstance.Connectors[i].Index], TreeParent!);
                    }

                    continue;
                }

                // Connect via scanning.
                bool found = false;
                // Otherwise it finds the child instance with the saved id. Children and
                // TreeChildren share indices, so j picks both.
                for (int j = 0; j < (partInstance.Children?.Count ?? 0); j++)
                {
                    if (partInstance.Connectors[i].ConnectedLocalInstanceId != partInstance.Children[j].LocalInstanceId)
                    {
                        continue;
                    }

                    // Connect via this child.
                    for (int k = 0; k < (partInstance.Children[j].Connectors?.Count ?? 0); k++)
                    {
                        // Looks for the child's entry pointing back at this part and joins the two
                        // connectors by their saved indices.
                        if (partInstance.Children[j].Connectors?[k].ConnectedLocalInstanceId !=
                            partInstance.LocalInstanceId)
                        {
                            continue;
                        }

                        Connectors[partInstance.Connectors[i].Index]
                            .Connect(TreeChildren[j].Connectors[partInstance.Children[j].Connectors[k].Index]);
                        found = true;
                        break;
                    }

                    // Failsafe.
                    if (!found)
                    {
                        // If no matching child entry exists, the connector is joined to that
                        // child's part body.
                        Part.Connection.Connect(Connectors[partInstance.Connectors[i].Index], TreeChildren[j]);
                        found = true;
                    }

                    if (found)
                    {
                        break;
                    }
                }
            }

            // A part with a tree parent but no connection to it is treated as surface mounted.
            if (TreeParent != null)
            {
                bool appearsConnected = false;
                foreach (Connection connection in Connections)
                {
                    if (connection.OtherPart(this) != TreeParent)
                    {
                        continue;
                    }

                    appearsConnected = true;
                    break;
                }

                if (appearsConnected == false)
                {
                    // Fallback for a surface mounted part: connect through its single free
                    // Surface Mount connector, or through the part itself.
                    Connection.ConnectSurfaceMount(this, TreeParent);
                }
            }
        }

        // Performs a course cull then checks children for the thorough hit test.
        public bool RayCastEgoCap(in double4x4 matrixVehicleAsmb2Ego, Ray ray, double length)
        {
            // Squared distance from the ray origin to the part origin in ego space. It is tested
            // against RadiusSquared plus length squared: with a radius of 2 and a length of 3,
            // centres up to a squared distance of 13 pass.
            double dist = (PositionEgo(in matrixVehicleAsmb2Ego) - ray.Origin).LengthSquared();
            if (dist > RadiusSquared + length * length)
            {
                return false;
            }

            // A part without sub-parts stops at the coarse test and reports a hit.
            if (SubParts.Length == 0)
            {
                return true;
            }

            // Runs the same coarse test on each sub-part, last to first, and returns true on the
            // first that passes.
            for (int i = SubParts.Length; i-- > 0;)
            {
                if (!SubParts[i].RayCastEgoCap(in matrixVehicleAsmb2Ego, ray, length))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests all sub-parts and finds the nearest and farthest hit ones.
        /// </summary>
        public bool RayCastEgo(in double4x4 matrixVehicleAsmb2Ego, Ray ray,
            out double minDistance,
            out double maxDistance,
            out double3 nearIntersectionPositionAsmb,
            out double3 nearIntersectionNormalAsmb,
            out double3 farIntersectionPositionAsmb,
            out double3 farIntersectionNormalAsmb,
            out Part? closestSubPart,
            out Part? farthestSubPart)
        {
            // Start values that any hit replaces: the largest double for the nearest distance and
            // the smallest for the farthest.
            minDistance = Double.MaxValue;
            maxDistance = Double.MinValue;
            nearIntersectionPositionAsmb = double3.Zero;
            nearIntersectionNormalAsmb = double3.Zero;
            farIntersectionPositionAsmb = double3.Zero;
            farIntersectionNormalAsmb = double3.Zero;
            closestSubPart = null;
            farthestSubPart = null;

            // Each sub-part that hits can replace the nearest record, the farthest record, or
            // both, independently.
            for (int i = SubParts.Length; i-- > 0;)
            {
                if (!SubParts[i].RayCastEgoSubPart(in matrixVehicleAsmb2Ego, ray,
                        out double distanceMin, out double distanceMax,
                        out double3 tempNearIntersectionPositionAsmb,
                        out double3 tempNearIntersectionNormalAsmb,
                        out double3 tempFarIntersectionPositionAsmb,
                        out double3 tempFarIntersectionNormalAsmb))
                {
                    continue;
                }

                if (distanceMin < minDistance)
                {
                    minDistance = distanceMin;
                    closestSubPart = SubParts[i];
                    nearIntersectionPositionAsmb = tempNearIntersectionPositionAsmb;
                    nearIntersectionNormalAsmb = tempNearIntersectionNormalAsmb;
                }

                if (distanceMax > maxDistance)
                {
                    maxDistance = distanceMax;
                    farthestSubPart = SubParts[i];
                    farIntersectionPositionAsmb = tempFarIntersectionPositionAsmb;
                    farIntersectionNormalAsmb = tempFarIntersectionNormalAsmb;
                }
            }

            // True only when at least one sub-part produced a hit.
            return closestSubPart != null && farthestSubPart != null;
        }

        public bool RayCastEgoSubPart(in double4x4 matrixVehicleAsmb2Ego, Ray ray,
            out double minDistance,
            out double maxDistance,
            out double3 nearIntersectionPositionAsmb,
            out double3 nearIntersectionNormalAsmb,
            out double3 farIntersectionPositionAsmb,
            out double3 farIntersectionNormalAsmb)
        {
            minDistance = Double.MaxValue;
            maxDistance = Double.MinValue;
            nearIntersectionPositionAsmb = double3.Zero;
            nearIntersectionNormalAsmb = double3.Zero;
            farIntersectionPositionAsmb = double3.Zero;
            farIntersectionNormalAsmb = double3.Zero;

            // Only the first mesh view is tested; a part without one never hits.
            var views = Modules.Get<MeshViewModule>();
            if (views.IsEmpty) return false;

            MeshReference model = views[0].MeshView;

            // The bounding-sphere radius grows with the largest absolute scale component, so an
            // uneven scale still gives a sphere that encloses the mesh.
            double maximumScale = Double3Ex.GetAbsoluteLargestElement(ScaleTotal);
            double3 positionEgo = PositionEgo(in matrixVehicleAsmb2Ego);
            var sphere = new BoundingSphere3D(positionEgo, model.BoundingSphereRadius * maximumScale);
            if (!ray.Raycast(sphere, out _, out _)) return false;

            var mesh = model.PositionCompare;
            var matrixAsmb2Ego = MatrixAsmb2Ego(in matrixVehicleAsmb2Ego);
            // The exact test runs against the PositionCompare mesh in ego space and reports ray
            // distances and triangle numbers for the entry and exit hits.
            if (!ray.RaycastWatertight(mesh, in matrixAsmb2Ego, out double nearT, out int nearTriangle, out double farT,
                    out int farTriangle))
            {
                return false;
            }

            minDistance = nearT;
            maxDistance = farT;

            // Note nuance: we use PositionCompare for precise calculation, but we do not pass them indices.
            double4x4.Invert(matrixAsmb2Ego, out double4x4 matrixEgo2Asmb);

            // Hit points are found in ego space from the ray distance, then carried back into this
            // part's frame through the inverted matrix.
            nearIntersectionPositionAsmb = (ray.Origin + ray.Direction * nearT).Transform(matrixEgo2Asmb);
            // The normal is read from the mesh's normal stream at the vertex stored at position
            // nearTriangle of the index buffer; it is not transformed.
            Span<float3> nearNormals = ((Mesh<RenderCore.MeshAttribute>)model.HostMesh).GetVertexSpan<float3>(RenderCore.MeshAttribute.Normal);
            nearIntersectionNormalAsmb = double3.Unpack(
                ref nearNormals[((Mesh<RenderCore.MeshAttribute>)model.HostMesh).IndexBuffer.ToSpan<int>()[nearTriangle]], default);

            farIntersectionPositionAsmb = (ray.Origin + ray.Direction * farT).Transform(matrixEgo2Asmb);
            Span<float3> farNormals = ((Mesh<RenderCore.MeshAttribute>)model.HostMesh).GetVertexSpan<float3>(RenderCore.MeshAttribute.Normal);
            farIntersectionNormalAsmb = double3.Unpack(
                ref farNormals[((Mesh<RenderCore.MeshAttribute>)model.HostMesh).IndexBuffer.ToSpan<int>()[farTriangle]], default);
            return true;
        }

        /// <summary>
        /// Symmetry layers of one linked group. Parts across all entries are addressed by a flat
        /// index, where entry 0 comes first and each later entry follows on. With entries holding 3
        /// and 4 parts, flat index 4 is entry 1, position 1.
        /// </summary>
        public struct SymmetryLinkData
        {
            public List<SymmetryData> Symmetries;

            /// <summary>
            /// Flat index of a part across all entries, or -1 when it is not listed.
            /// </summary>
            public readonly int GetSymmetryPartIndex(Part symmetryPart)
            {
                int i = 0;
                foreach (SymmetryData g in Symmetries)
                {
                    foreach (Part symmetricalPart in g.Parts)
                    {
                        if (symmetricalPart == symmetryPart)
                        {
                            return i;
                        }

                        i++;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Total number of parts across all entries.
            /// </summary>
            public readonly int GetFlatPartCount()
            {
                int count = 0;
                foreach (SymmetryData symmetryData in Symmetries)
                {
                    count += symmetryData.Parts.Count;
                }

                return count;
            }

            /// <summary>
            /// Turns a flat index into an entry and position. With counts 3 and 4, index 4 gives
            /// (1,1), and an index past the end gives (-1,-1).
            /// </summary>
            public readonly (int EntryIndex, int PartIndexInEntry) GetSymmetryLocation(int flatIndex)
            {
                int baseFlat = 0;
                for (int e = 0; e < Symmetries.Count; e++)
                {
                    if (baseFlat + Symmetries[e].Parts.Count <= flatIndex)
                    {
                        baseFlat += Symmetries[e].Parts.Count;
                        continue;
                    }

                    return (e, flatIndex - baseFlat);
                }

                return (-1, -1);
            }

            /// <summary>
            /// Same walk as GetSymmetryLocation but returns the part, and throws when the index is
            /// past the end.
            /// </summary>
            public readonly Part GetPartAtFlatIndex(int flatIndex)
            {
                int baseFlat = 0;
                foreach (SymmetryData entry in Symmetries)
                {
                    if (baseFlat + entry.Parts.Count <= flatIndex)
                    {
                        baseFlat += entry.Parts.Count;
                        continue;
                    }

                    return entry.Parts[flatIndex - baseFlat];
                }

                throw new IndexOutOfRangeException($"Flat index {flatIndex} is out of range.");
            }

            /// <summary>
            /// Entry and position of a part, or (-1,-1) when the part is not listed.
            /// </summary>
            public readonly (int entryIndex, int partIndexInEntry) FindPartLocation(Part part)
            {
                for (int e = 0; e < Symmetries.Count; e++)
                {
                    for (int p = 0; p < Symmetries[e].Parts.Count; p++)
                    {
                        if (Symmetries[e].Parts[p] == part)
                        {
                            return (e, p);
                        }
                    }
                }

                return (-1, -1);
            }

            /// <summary>
            /// Maps a tree parent's place to the flat index of its mirror in the target entry.
            /// </summary>
            public readonly int ComputeMirrorParentFlatIndex(int treeParentEntryIdx, int treeParentPosInEntry,
                int targetSymmetryIdx)
            {
                // Within the same entry, the mirrored parent sits one position further on.
                if (treeParentEntryIdx == targetSymmetryIdx)
                {
                    // Within one entry the result is the parent's position plus one, and it is not
                    // offset by earlier entries.
                    return treeParentPosInEntry + 1;
                }

                // First point of the target entry.
                int targetFlatStart = 0;
                // For another entry it is the target entry's flat start plus the parent's flat
                // index times (Order minus 1). With counts 3 and 4, a target at index 1 with Order
                // 3, and a parent at entry 0 position 2, the result is 3 + 2·2 = 7.
                for (int e = 0; e < targetSymmetryIdx; e++)
                {
                    targetFlatStart += Symmetries[e].Parts.Count;
                }

                // Parent's flat index in the source entry.
                int sourceFlat = 0;
                for (int e = 0; e < treeParentEntryIdx; e++)
                {
                    sourceFlat += Symmetries[e].Parts.Count;
                }

                sourceFlat += treeParentPosInEntry;

                // Offset within the target entry (its parent block width is Order - 1).
                int offset = sourceFlat * (Symmetries[targetSymmetryIdx].Order - 1);

                return targetFlatStart + offset;
            }

            /// <summary>
            /// Builds the rotation that carries the base's orientation to this part's. Each step
            /// adds a turn about the base's X axis in the vehicle frame and then moves to the level
            /// above. The base part, at flat index 0, and unlisted parts get identity.
            /// </summary>
            private readonly doubleQuat GetSymmetryCorrectionRotation(Part symmetryPart)
            {
                doubleQuat quatAccumulated = doubleQuat.Identity;

                int flatIdx = GetSymmetryPartIndex(symmetryPart);
                if (flatIdx <= 0)
                {
                    return quatAccumulated;
                }

                // In entry 0 of Order 4, position 2 gives ordinal -2, a half turn the other way,
                // and the loop then ends. In a later entry of Order 3, position 3 gives ordinal
                // -2, and the next flat index is 3/2 = 1.
                while (flatIdx != 0)
                {
                    var (entryIdx, partIdxInEntry) = GetSymmetryLocation(flatIdx);
                    SymmetryData sym = Symmetries[entryIdx];

                    // In the first entry the ordinal is the position itself, in later entries it is shifted by one.
                    int ordinal = entryIdx == 0 ? -partIdxInEntry : -(partIdxInEntry % (sym.Order - 1) + 1);

                    // Only apply if ordinal is an actual offset and not a full turn.
                    if (ordinal != 0 && Math.Abs(ordinal) != sym.Order)
                    {
                        // The axis is the base's local X axis, and each step is one Order-th of a
                        // full turn times the ordinal.
                        double3 axis = new double3(1.0, 0.0, 0.0).Transform(sym.Base.Asmb2VehicleAsmb);
                        doubleQuat rot = doubleQuat.CreateFromAxisAngle(axis, Math.Tau / sym.Order * ordinal);

                        // Each new step is multiplied in on the left of the rotation gathered so
                        // far.
                        quatAccumulated = rot * quatAccumulated;
                    }

                    // Advance one level towards the base
                    flatIdx = entryIdx == 0 ? 0 : partIdxInEntry / (sym.Order - 1);
                }

                return quatAccumulated;
            }

            /// <summary>
            /// Returns the rotation between the symmetry correction of <paramref name="symmetryPart"/> and that of
            /// <paramref name="relativeTo"/>.
            /// </summary>
            public readonly doubleQuat GetSymmetryRotationRelativeTo(Part symmetryPart, Part relativeTo)
            {
                doubleQuat thisRotation = GetSymmetryCorrectionRotation(symmetryPart);
                doubleQuat otherRotation = GetSymmetryCorrectionRotation(relativeTo);
                // Undoes this part's correction and applies the other's, giving the rotation
                // between the two symmetry copies.
                return doubleQuat.Inverse(thisRotation) * otherRotation;
            }
        }

        /// <summary>
        /// Attachment point on a part. Its pose is relative to the owning part and derived from the
        /// template, and it holds at most one Connection at a time.
        /// </summary>
        public class Connector : Connection.IConnector
        {
            public string Id;

            public Part Parent;

            public AlignedConnectors? Aligned;

            /// <summary>
            /// Pose relative to the owning part, reset from the template by SetScale whenever the
            /// part is rescaled.
            /// </summary>
            public double3 PositionParentAsmb, Scale;

            public doubleQuat Asmb2ParentAsmb;

            public double3 PositionEgo(in double4x4 matrixVehicleAsmb2Ego) => PositionVehicleAsmb.Transform(matrixVehicleAsmb2Ego);

            public doubleQuat Asmb2Ego(doubleQuat vehicleAsmb2Ego) => doubleQuat.Concatenate(Asmb2VehicleAsmb, vehicleAsmb2Ego);

            /// <summary>
            /// Rotates the connector offset by the part's rotation and adds the part's position;
            /// for a tree part this gives the vehicle assembly frame. Part scale reaches the
            /// connector through SetScale.
            /// </summary>
            public double3 PositionVehicleAsmb => Parent.PositionParentAsmb + PositionParentAsmb.Transform(Parent.Asmb2ParentAsmb);

            /// <summary>
            /// Part rotation combined with the connector's own rotation.
            /// </summary>
            public doubleQuat Asmb2VehicleAsmb => Parent.Asmb2ParentAsmb * Asmb2ParentAsmb;

            /// <summary>
            /// Scale, rotation and translation composed from the derived vehicle-frame values each
            /// time it is read; there is no cache.
            /// </summary>
            public double4x4 MatrixAsmb2VehicleAsmb => double4x4.CreateScale(Scale) *
                                                       double4x4.CreateFromQuaternion(Asmb2VehicleAsmb) *
                                                       double4x4.CreateTranslation(PositionVehicleAsmb);

            /// <summary>
            /// Rescales from the template values, not from the current ones, so calling it again
            /// with the same factors gives the same result.
            /// </summary>
            public void SetScale(in ScaleFactors scale)
            {
                PositionParentAsmb = scale.ScaleOffset(_template.Transform.PositionValue);
                Scale = scale.ScaleOffset(_template.Transform.ScaleValue);
            }

            public ConnectorCapability? EndpointCapabilities => Capabilities;

            /// <summary>
            /// Source template; SetScale reads its transform to rebuild position and scale.
            /// </summary>
            private readonly TemplateBase _template;
            public Flag Flags;
            public Connection? Connection = null;
            public ConnectorCapability Capabilities;

            /// <summary>
            /// Copies id, pose, flags and capabilities from the template entry.
            /// </summary>
            public Connector(TemplateBase inTemplate, Part inParent)
            {
                Id = inTemplate.Id;
                Parent = inParent;
                _template = inTemplate;
                PositionParentAsmb = inTemplate.Transform.PositionValue;
                Asmb2ParentAsmb = inTemplate.Transform.RotationValue;
                Scale = inTemplate.Transform.ScaleValue;
                Flags = inTemplate.Flags;
                Capabilities = inTemplate.Capabilities.ToCapability();
            }

            /// <summary>
            /// Re-aligns a connector from one part to one on another part.
            /// Moving a part in a mated frame.
            /// </summary>
            /// <param name="otherConnector">Other connector.</param>
            /// <param name="consumedToCombined">Change in pose of the subject part.</param>
            /// <returns>Success value.</returns>
            public bool ConnectAndMerge(Connector otherConnector, out PoseChange consumedToCombined, bool recomputeDerivedData = true)
            {
                // Refuses when either connector is occupied, leaving consumedToCombined as
                // identity.
                consumedToCombined = PoseChange.Identity;
                if (Connection != null || otherConnector.Connection != null)
                {
                    return false;
                }

                // Mated connectors face each other, so the other side is turned half a turn about Z.
                Part fullPart = Parent.FullPart;
                Part full = otherConnector.Parent.FullPart;
                full.Tree.Reroot(full); // Reroot so the joining part is the root of its tree.
                doubleQuat grabberRotation =
                    doubleQuat.CreateFromAxisAngle(double3.UnitZ, Math.PI);

                // Rotation that undoes the other connector's vehicle rotation, turns it half a
                // turn about Z, and applies this connector's vehicle rotation, so the two faces
                // meet.
                doubleQuat mate2Helm = QuaternionEx.Concatenate(
                    QuaternionEx.Concatenate(QuaternionEx.Inverse(otherConnector.Asmb2VehicleAsmb), grabberRotation),
                    Asmb2VehicleAsmb);
                double3 joinAsmb = PositionVehicleAsmb;
                double3 otherJoinAsmb = otherConnector.PositionVehicleAsmb;
                full.Asmb2ParentAsmb = QuaternionEx.Concatenate(full.Asmb2ParentAsmb, mate2Helm);
                // Moves each node so its offset from the other connector is rotated and
                // re-anchored at this connector. With no rotation, the other connector at (0,0,5),
                // a node at (0,0,7) and this connector at (1,0,0), the node lands at (1,0,2).
                full.PositionParentAsmb = joinAsmb + (full.PositionParentAsmb - otherJoinAsmb).Transform(mate2Helm);

                // Applies the same rigid move to every node under the joining root, since tree
                // parts keep vehicle-frame positions.
                PartTreeChildrenIterator iterator0 = new(full);
                while (iterator0.GetNextNode() is { } node)
                {
                    node.Asmb2ParentAsmb = QuaternionEx.Concatenate(node.Asmb2ParentAsmb, mate2Helm);
                    node.PositionParentAsmb = joinAsmb + (node.PositionParentAsmb - otherJoinAsmb).Transform(mate2Helm);
                    node.ResetCachedPosMatrixValues();
                }

                // The tree merge must succeed before the connectors are joined.
                if (!fullPart.AddChild(full, recomputeDerivedData))
                {
                    return false;
                }

                fullPart.Tree.ResetCachedPosMatrixValues(); // Must clear to force matrix recompute.
                Connect(otherConnector);
                consumedToCombined = new PoseChange(otherJoinAsmb, joinAsmb, mate2Helm);
                return true;
            }

            /// <summary>
            /// Joins the two connectors through Connection.Connect, which does nothing when either
            /// is occupied.
            /// </summary>
            public void Connect(Connector other)
            {
                Connection.Connect(this, other);
            }

            /// <summary>
            /// Has no effect when the connector is free; otherwise the whole connection is removed
            /// from both ends.
            /// </summary>
            public void Disconnect()
            {
                if (Connection == null)
                {
                    return;
                }

                Connection.Disconnect();
            }

            public Part ConnectionPart => Parent;

            /// <summary>
            /// A connector accepts a connection only while free.
            /// </summary>
            public bool CanConnect()
            {
                return Connection == null;
            }

            /// <summary>
            /// Runs the flag and size rules first, then lets an aligned sibling on either side veto
            /// the join.
            /// </summary>
            public bool CanConnect(Connector otherConnector)
            {
                if (!CanConnectIgnoringAligned(otherConnector))
                {
                    return false;
                }

                if (otherConnector.Aligned != null && AlignedSiblingPreventsConnection(otherConnector, this))
                {
                    return false;
                }

                if (Aligned != null && AlignedSiblingPreventsConnection(this, otherConnector))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The connector to connector test of size and flag rules, without the alignment rules on
            /// either connector being weighed first.
            /// </summary>
            private bool CanConnectIgnoringAligned(Connector otherConnector)
            {
                // Two internal connectors never join each other.
                if ((Flags & Flag.Internal) != 0 && (otherConnector.Flags & Flag.Internal) != 0)
                {
                    return false;
                }

                // An internal connector must be at least as large as its partner, comparing
                // squared scale lengths; an internal connector at 2 refuses a partner at 3.
                if ((Flags & Flag.Internal) != 0 &&
                    Scale.LengthSquared() < otherConnector.Scale.LengthSquared())
                {
                    return false;
                }

                if ((otherConnector.Flags & Flag.Internal) != 0 &&
                    otherConnector.Scale.LengthSquared() < Scale.LengthSquared())
                {
                    return false;
                }

                // The other connector must not carry ToSurface or FromSurface, and this one must
                // be free.
                if ((otherConnector.Flags & Flag.ToSurface) != 0)
                {
                    return false;
                }

                if ((otherConnector.Flags & Flag.FromSurface) != 0)
                {
                    return false;
                }

                return CanConnect();
            }

            /// <summary>
            /// Whether an aligned sibling of <paramref name="candidate"/> refuses <paramref name="connecting"/>:
            /// a connected sibling at the group's largest size refuses unless either side is hollow, and a free
            /// sibling that could take the connection refuses when it and <paramref name="connecting"/> are both
            /// smaller than <paramref name="candidate"/>.
            /// </summary>
            private static bool AlignedSiblingPreventsConnection(Connector candidate, Connector connecting)
            {
                // Largest squared scale in the aligned group, used to spot siblings at the top
                // size.
                double maxScale = 0.0;
                foreach (Connector member in candidate.Aligned!.Value.Connectors)
                {
                    maxScale = Math.Max(maxScale, member.Scale.LengthSquared());
                }

                double candidateScale = candidate.Scale.LengthSquared();
                foreach (Connector member in candidate.Aligned!.Value.Connectors)
                {
                    if (member == candidate)
                    {
                        continue;
                    }

                    // A connected sibling at the largest size.
                    if (member.Connection != null && (candidateScale >= maxScale || member.Scale.LengthSquared() >= maxScale))
                    {
                        Part other = member.Connection.OtherPart(member.Parent);
                        if (!other.IsHollow && !connecting.Parent.IsHollow)
                        {
                            return true;
                        }

                        continue;
                    }

                    // A free sibling that could take the connection itself.
                    if (!member.CanConnectIgnoringAligned(connecting))
                    {
                        continue;
                    }

                    // A free sibling that could take the join refuses on the candidate's behalf
                    // when both it and the joining connector are smaller than the candidate.
                    if (member.Scale.LengthSquared() < candidateScale && connecting.Scale.LengthSquared() < candidateScale)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Connector end of Connection.Connect: it stores the connection and also lists it on
            /// the owning part.
            /// </summary>
            public void AddConnection(Connection connection)
            {
                Connection = connection;
                Parent.Connections.Add(connection);
            }

            /// <summary>
            /// Ignores a connection other than the one held, so a stale removal cannot clear a
            /// newer link.
            /// </summary>
            public void RemoveConnection(Connection connection)
            {
                if (Connection != connection)
                {
                    return;
                }

                Connection = null;
                Parent.Connections.Remove(connection);
            }

            /// <summary>
            /// XML form of a connector inside a part template.
            /// </summary>
            public class TemplateBase
            {
                [XmlElement("Flags")]
                public Flag Flags;

                [XmlElement("Capabilities")]
                public ConnectorCapabilityFlags Capabilities;

                /// <summary>
                /// XmlSerializer calls these ShouldSerialize methods and omits the element when the
                /// value is zero.
                /// </summary>
                public bool ShouldSerializeFlags() => Flags != 0;

                public bool ShouldSerializeCapabilities() => Capabilities != 0;

                [XmlAttribute("Id")] public string Id = "";
                [XmlElement("Transform")] public TransformReference Transform = new();
                [XmlElement("Sibling")] public List<ConnectorReference> SymmetrySiblings = new();

                public void OnDataLoad(Mod mod)
                {
                    Transform.OnDataLoad(mod);
                }
            }

            /// <summary>
            /// Bit flags, so a connector can carry several at once.
            /// </summary>
            [Flags]
            public enum Flag
            {
                Internal = 1,
                ToSurface = 2,
                FromSurface = 4
            }
        }

        /// <summary>
        /// Connectors of one part that share a mount position. Every member holds a copy of this
        /// struct, and all copies share the Connectors list.
        /// </summary>
        public struct AlignedConnectors
        {
            public readonly List<Connector> Connectors;

            /// <summary>
            /// Resolves each reference through GetConnectorInstance, which throws on an unknown id.
            /// </summary>
            public AlignedConnectors(Part part, AlignedConnectorsRef templateBase)
            {
                Connectors = new(templateBase.Connectors.Count);
                foreach (ConnectorReference reference in templateBase.Connectors)
                {
                    Connectors.Add(part.GetConnectorInstance(reference));
                }
            }

            public class AlignedConnectorsRef
            {
                [XmlElement("ConnectorRef")] public List<ConnectorReference> Connectors = new();
            }
        }


        /// <summary>
        /// A part's list of connectors that belong to one interchangeable group.
        /// </summary>
        public class SymmetryGroupRef
        {
            /// <summary>
            /// Connector references making up one group, read from XML.
            /// </summary>
            [XmlElement("ConnectorRef")] public List<ConnectorReference> Connectors = [];
        }

        /// <summary>
        /// Refers to a connector by the id set in its template.
        /// </summary>
        public class ConnectorReference
        {
            [XmlAttribute("Id")] public string Id = string.Empty;
        }

        /// <summary>
        /// Link between exactly two endpoints, each a Connector or a part body. Both ends record it
        /// through AddConnection.
        /// </summary>
        public class Connection : IDisposable
        {
            public interface IConnector
            {
                /// <summary>
                /// Get top level part containing this connector.
                /// </summary>
                Part ConnectionPart { get; }

                /// <summary>
                /// The capabilities this endpoint offers, else null.
                /// </summary>
                ConnectorCapability? EndpointCapabilities { get; }

                /// <summary>
                /// Return true when connection is possible.
                /// </summary>
                bool CanConnect();


                /// <summary>
                /// Request attachment of a connection.
                /// </summary>
                void AddConnection(Connection connection);

                /// <summary>
                /// Request detachment of a connection.
                /// </summary>
                void RemoveConnection(Connection connection);
            }

            /// <summary>
            /// The two endpoints, kept inline as a fixed two-slot array.
            /// </summary>
            public InlineConnectorsArray Connectors;

            /// <summary>
            /// Returns slot 0 when the argument is in slot 1; any other argument gets slot 1.
            /// </summary>
            public IConnector OtherConnector(IConnector check) =>
                Connectors[1] == check ? Connectors[0] : Connectors[1];

            /// <summary>
            /// Compares owning parts. When both ends belong to the same part, slot 0's part is
            /// returned.
            /// </summary>
            public Part OtherPart(Part check) =>
                Connectors[1].ConnectionPart == check ? Connectors[0].ConnectionPart : Connectors[1].ConnectionPart;

            /// <summary>
            /// True only when the capability lies in the intersection of both endpoints'
            /// capabilities.
            /// </summary>
            public bool HasCapabilities(ConnectorCapability capability) =>
                ConnectorCapabilityExtensions.Intersect(Connectors[0].EndpointCapabilities, Connectors[1].EndpointCapabilities).IsSet(capability);

            /// <summary>
            /// True when either endpoint has the capability; a null endpoint counts as the default
            /// value.
            /// </summary>
            public bool HasEitherCapability(ConnectorCapability capability) =>
                Connectors[0].EndpointCapabilities.GetValueOrDefault().IsSet(capability) ||
                Connectors[1].EndpointCapabilities.GetValueOrDefault().IsSet(capability);

            /// <summary>
            /// Fixed two-element inline array, indexed 0 and 1 without a separate heap array.
            /// </summary>
            [InlineArray(2)]
            public struct InlineConnectorsArray
            {
                public IConnector Element;
            }

            /// <summary>
            /// Private so that connections are made through Connect, which also registers them on
            /// both ends.
            /// </summary>
            private Connection(IConnector inOne, IConnector inTwo)
            {
                Connectors[0] = inOne;
                Connectors[1] = inTwo;
            }

            /// <summary>
            /// Finalizer only forwards to Dispose, which suppresses further finalization.
            /// </summary>
            ~Connection()
            {
                Dispose();
            }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Connect a mounted part in whichever shape the mounted part offers: its single
            /// unoccupied surface mount connector if there is one, otherwise the part itself.
            /// </summary>
            public static bool ConnectSurfaceMount(Part mounted, Part target)
            {
                // Uses the single free ToSurface connector when there is exactly one, and
                // otherwise the part body.
                Connector? onlyMount = mounted.UnambiguousSurfaceMount();
                return Connect(onlyMount ?? (IConnector)mounted, target);
            }

            /// <summary>
            /// Creates the connection only when both ends accept, then lets each end record it; it
            /// returns false without side effects otherwise.
            /// </summary>
            public static bool Connect(IConnector one, IConnector two)
            {
                if (!one.CanConnect() || !two.CanConnect())
                {
                    return false;
                }

                Connection connection = new(one, two);

                ref InlineConnectorsArray array = ref connection.Connectors;
                for (int i = 0; i < 2; i++)
                {
                    IConnector connector = array[i];
                    connector.AddConnection(connection);
                }

                return true;
            }

            /// <summary>
            /// Both ends drop this connection before it is disposed.
            /// </summary>
            public void Disconnect()
            {
                ref InlineConnectorsArray array = ref Connectors;
                for (int i = 0; i < 2; i++)
                {
                    IConnector connector = array[i];
                    connector.RemoveConnection(this);
                }

                Dispose();
            }

            /// <summary>
            /// True when the part on the other end has a T module anywhere in its subtree.
            /// </summary>
            public bool ConnectedTo<T>(Part thisPart) where T : Module<T>, IDisposable
            {
                Part other = OtherPart(thisPart);
                return other.SubtreeModules.HasAny<T>();
            }
        }

        /// <summary>
        /// One symmetry layer: the base part, the number of copies in the full turn, and the
        /// mirrored parts in flat order.
        /// </summary>
        public struct SymmetryData
        {
            public Part Base;
            public int Order;
            public List<Part> Parts;
        }
    }
}
