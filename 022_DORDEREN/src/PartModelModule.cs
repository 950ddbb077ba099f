using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A part's static rendered model: one <see cref="PartModel"/> shared by every module built from
/// the same template, to which each module adds one instance per viewport and frame.
/// </summary>
public class PartModelModule : Module<PartModelModule>, IDisposable
{
    /// <summary>
    /// How the model takes part in ray-traced interiors: not at all, fully, or only as an
    /// invisible shadow caster.
    /// </summary>
    public enum RaytracingMode
    {
        None,
        Enabled,
        ShadowProxy,
    }

    [XmlType(TypeName = "PartModel")]
    public class Template : TemplateDataBase
    {
        [XmlElement("Mesh")]
        public MeshReference Mesh = null!;

        [XmlElement("Material")]
        public PbrMaterialReference Material = null!;

        [XmlElement("RayTracing")]
        public RaytracingMode RayTracing = RaytracingMode.None;

        /// <summary>
        /// Drawn only in IVA viewports.
        /// </summary>
        [XmlElement("Internal")]
        public bool Internal;

        [XmlElement("ShadowCaster")]
        public bool ShadowCaster = true;

        /// <summary>
        /// A static object's ground piece, drawn with the terrain pipeline.
        /// </summary>
        [XmlElement("Terrain")]
        public bool Terrain;

        public override void OnDataLoad(Mod mod)
        {
            Mesh.OnDataLoad(mod);
            Material.OnDataLoad(mod);
        }

        /// <summary>
        /// Replaces the references with their resolved forms and returns this same template.
        /// </summary>
        public Template Get()
        {
            Mesh = Mesh.Get();
            Material = Material.Get();
            return this;
        }
    }

    public PartModel PartModel;

    public PartModelModule(string templateId, PartModel partModel) : base(templateId)
    {
        PartModel = partModel;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not Template typedTemplate)
                continue;

            part.Modules.Add(new PartModelModule(typedTemplate.Id, PartModel.Get(typedTemplate))
            {
                Parent = part,
            });
        }
    }

    public void UpdateRenderData(in double4x4 matrixVehicleAsmb2Ego, bool isEditedVehicle, Viewport viewport, int frameIndex)
    {
        var matrixAsmb2Ego = Parent.MatrixAsmb2Ego(in matrixVehicleAsmb2Ego);
        PartModel.AddInstance(new PartModel.PerInstanceData
        {
            ModelMatrix = float4x4.Pack(in matrixAsmb2Ego),
            StateBitFlag = ComputeStateBitFlags(Parent, isEditedVehicle, viewport),
            Wetness = ReadWetness(Parent.FullPart),
        }, viewport, frameIndex);
    }

    /// <summary>
    /// Instance state bits the part-model shaders read: highlight, grab, translucency and selection
    /// from the part, and the edited-vehicle and interior-viewport bits shared by the whole draw. A
    /// selected part composed for the main viewport sets PartSelectedRenderer.AnySelected.
    /// </summary>
    internal static int ComputeStateBitFlags(Part part, bool isEditedVehicle, Viewport viewport)
    {
        var flags = 0;
        var highlighted = part.HighlightedExcludingFuelFlow;
        var highlightedForFuelFlow = part.HighlightedForFuelFlow;
        if (highlighted || highlightedForFuelFlow) flags |= StateBit.Highlighted;
        if (part.Grabbed) flags |= StateBit.Grabbed;
        if (part.FakeTranslucent) flags |= StateBit.FakeTranslucent;
        if (part.Selected)
        {
            flags |= StateBit.Selected;
            if (viewport == Program.MainViewport) PartSelectedRenderer.AnySelected = true;
        }
        if (isEditedVehicle) flags |= StateBit.NoCelestialShadows;
        if (viewport.Mode == CameraMode.IVA) flags |= StateBit.NoPlanetShine;
        if (part.SelectedConnected) flags |= StateBit.SelectedConnected;
        if (part.SelectedDisconnected) flags |= StateBit.SelectedDisconnected;
        // Green only for a fuel-flow highlight on its own; any other highlight overrides it.
        if (highlightedForFuelFlow && !highlighted) flags |= StateBit.HighlightGreen;
        return flags;
    }

    /// <summary>
    /// The full part's wetness fraction, or 0 while it has no wetness state.
    /// </summary>
    internal static float ReadWetness(Part fullPart)
    {
        var wetnesses = fullPart.Modules.Get<FxWetness>();
        if (wetnesses.IsEmpty || !FxWetness.TryGetFrom(fullPart.Tree.States, out var states))
            return 0f;
        return states.States[wetnesses[0].StatesIdx].WetnessFraction;
    }

    private static class StateBit
    {
        public const int Highlighted = 1;
        public const int Grabbed = 1 << 1;
        public const int FakeTranslucent = 1 << 2;
        public const int Selected = 1 << 3;
        public const int NoCelestialShadows = 1 << 4;
        public const int NoPlanetShine = 1 << 5;
        public const int SelectedConnected = 1 << 8;
        public const int SelectedDisconnected = 1 << 9;
        public const int HighlightGreen = 1 << 10;
    }
}
