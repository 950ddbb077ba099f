using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A part's dynamic model: one shared <see cref="PartModelDynamic"/> per template, drawn with the
/// part's heat glow and thin film and turned with the part's gimbal.
/// </summary>
public class PartModelDynamicModule : Module<PartModelDynamicModule>, IDisposable
{
    [XmlType(TypeName = "PartModelDynamic")]
    public class Template : TemplateDataBase
    {
        [XmlElement("Mesh")]
        public MeshReference Mesh = null!;

        [XmlElement("Material")]
        public PbrMaterialReference Material = null!;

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

    public PartModelDynamic PartModelDynamic;

    public PartModelDynamicModule(string templateId, PartModelDynamic partModelDynamic) : base(templateId)
    {
        PartModelDynamic = partModelDynamic;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not Template typedTemplate)
                continue;

            part.Modules.Add(new PartModelDynamicModule(typedTemplate.Id, PartModelDynamic.Get(typedTemplate))
            {
                Parent = part,
            });
        }
    }

    public void UpdateRenderData(in double4x4 matrixVehicleAsmb2Ego, bool isEditedVehicle, Viewport viewport, int frameIndex)
    {
        var matrixAsmb2Ego = ApplyGimbal(Parent.MatrixAsmb2Ego(in matrixVehicleAsmb2Ego));
        var fullPart = Parent.FullPart;
        ReadFxTemperature(fullPart, out var temperature, out var thinFilm);
        PartModelDynamic.AddInstance(new PartModelDynamic.PerInstanceData
        {
            ModelMatrix = float4x4.Pack(in matrixAsmb2Ego),
            StateBitFlag = PartModelModule.ComputeStateBitFlags(Parent, isEditedVehicle, viewport),
            Temperature = temperature,
            TfiThickness = thinFilm,
            Wetness = PartModelModule.ReadWetness(fullPart),
        }, viewport, frameIndex);
    }

    /// <summary>
    /// Turns the model about the gimbal pivot by the gimbal's current deflection. The input comes
    /// back unchanged without a gimbal, its state, or a deflection.
    /// </summary>
    private double4x4 ApplyGimbal(double4x4 matrixAsmb2Ego)
    {
        var gimbal = Parent.GimbalAsmb;
        if (gimbal is null || gimbal.StatesIdx < 0 || Parent.Tree.Gimbals is not { } gimbalStates)
            return matrixAsmb2Ego;

        var gimbal2Asmb = gimbalStates.States[gimbal.StatesIdx].Gimbal2Asmb;
        if (gimbal2Asmb == doubleQuat.Identity)
            return matrixAsmb2Ego;

        return double4x4.CreateTranslation(-gimbal.PositionAsmb)
            * double4x4.CreateFromQuaternion(gimbal.Gimbal2Asmb * gimbal2Asmb * QuaternionEx.Inverse(gimbal.Gimbal2Asmb))
            * double4x4.CreateTranslation(gimbal.PositionAsmb)
            * matrixAsmb2Ego;
    }

    /// <summary>
    /// The full part's heat glow and thin-film fractions, both 0 while it has no temperature
    /// state.
    /// </summary>
    private static void ReadFxTemperature(Part fullPart, out float temperature, out float thinFilm)
    {
        temperature = 0f;
        thinFilm = 0f;
        var fx = fullPart.FxTemperature;
        if (fx is null || fx.StatesIdx < 0 || !FxTemperature.TryGetFrom(fullPart.Tree.States, out var states))
            return;

        var state = states.States[fx.StatesIdx];
        temperature = state.EmissivityFraction;
        thinFilm = state.ThinFilmFraction;
    }
}
