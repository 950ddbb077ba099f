using Ellatix.Numerics;
using System.Xml.Serialization;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

public class LightModule : Module<LightModule>, IDisposable
{
    [XmlType(TypeName = "Light")]
    public class TemplateData : TemplateDataBase
    {
        public enum LightType
        {
            Spot,
            Point,
        }

        public TemplateData()
        {
            Transform = new();
            Range = new(1f);
            Intensity = new(1f);
            ColorRgb = new(Color.Preset.Gray);
            // Radians. CreateSpotLight takes OuterAngle before InnerAngle, and the defaults keep
            // inner below outer.
            InnerAngle = new(0.3926991f /* 45/2 degrees */);
            OuterAngle = new(0.7853982f /* 45 degrees */ );
            RayTracing = false;
            DisableInIva = false;
        }

        /// <summary>
        /// The constructor does not set Type, so a light with no Type element is Spot, the enum's
        /// zero value.
        /// </summary>
        [XmlElement("Type")]
        public LightType Type;

        [XmlElement("Transform")]
        public TransformReference Transform;

        [XmlElement("Range")]
        public FloatReference Range;

        [XmlElement("Intensity")]
        public FloatReference Intensity;

        [XmlElement("Color")]
        public ColorRgbReference ColorRgb;

        [XmlElement("InnerAngle")]
        public FloatReference InnerAngle;

        [XmlElement("OuterAngle")]
        public FloatReference OuterAngle;

        /// <summary>
        /// Whether or not this light should emit rays for raytracing. When false, the light
        /// falls back to a local-system light.
        /// </summary>
        [XmlElement("RayTracing")]
        public bool RayTracing;

        /// <summary>
        /// Whether or not the light should be disabled in IVA (interior) mode.
        /// </summary>
        [XmlElement("DisableInIva")]
        public bool DisableInIva;

        public override void OnDataLoad(Mod mod)
        {
            // RayTracing, DisableInIva and Type are plain values with nothing to resolve.
            Transform.OnDataLoad(mod);
            Range.OnDataLoad(mod);
            Intensity.OnDataLoad(mod);
            ColorRgb.OnDataLoad(mod);
            InnerAngle.OnDataLoad(mod);
            OuterAngle.OnDataLoad(mod);
        }
    }

    public TemplateData Template;

    /// <summary>
    /// Whether the light shines: a light behind its part's light switch follows the switch, one
    /// without a switch is always on.
    /// </summary>
    public bool IsActive => Parent.FullPart.LightSwitch is not { } lightSwitch || lightSwitch.LightIsActive;

    public LightModule(string templateId, TemplateData template) : base(templateId)
    {
        Template = template;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance, Part? parent)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not TemplateData typedTemplate)
            {
                continue;
            }

            var module = new LightModule(typedTemplate.Id, typedTemplate)
            {
                Parent = part,
            };

            // Forward the original light switch action to attached part if it's an internal attachment
            if (parent != null && parent.SubtreeModules.TryGetTypeList<AttachedInternal>(out var attachedInternals))
            {
                // Only the first AttachedInternal in the parent's subtree is checked. When it was
                // instanced from this part, the assembled part shares the parent's LightSwitch.
                // This runs once for every light template on the part.
                if (attachedInternals.Modules[0].InstanceOf == part.Id)
                {
                    part.FullPart.LightSwitch = parent.LightSwitch;
                }
            }

            part.Modules.Add(module);
        }
    }

    /// <summary>
    /// All RT point lights found throughout all the parts. These lights are given to the raytrace system.
    /// </summary>
    public static List<Light> PointLightsRayTrace = [];
    /// <summary>
    /// All RT spot lights found throughout all the parts. These lights are given to the raytrace system.
    /// </summary>
    public static List<Light> SpotLightsRayTrace = [];

    public void UpdateRenderData(in double4x4 matrixVehicleAsmb2Ego, Viewport viewport, bool isEditedVehicle, int frameIndex)
    {
        // Inactive modules emit no light in any viewport.
        if (!IsActive)
        {
            return;
        }

        // Skip in IVA if lights are configured to be disabled
        if (Template.DisableInIva && viewport.Mode == CameraMode.IVA)
        {
            // Only viewports in IVA mode skip the light; other modes still get it.
            return;
        }

        // This per-part matrix is derived from the vehicle matrix. The position and the direction
        // below both go through it.
        var matrixAsmb2Ege = Parent.MatrixAsmb2Ego(matrixVehicleAsmb2Ego);

        switch (Template.Type)
        {
            case TemplateData.LightType.Point:
            {
                // A new Light is built on every call, placed at the transform position in Ege
                // space. Both light kinds cast soft shadows.
                var newPointLight = Light.CreatePointLight(
                    Template.Transform.PositionValue.Transform(matrixAsmb2Ege),
                    (float)Template.Range,
                    (float3)Template.ColorRgb,
                    (float)Template.Intensity,
                    ELightFlags.CastsShadows | ELightFlags.SoftShadows
                );

                // Add to ray tracing list if ray tracing enabled, otherwise fall back to local system light
                if (Program.Instance.IsRaytracingActive && GameSettings.Current.Graphics.IVARayTracing && Template.RayTracing && viewport == Program.MainViewport)
                {
                    // Only the main viewport fills the ray-trace lists. It also needs ray tracing
                    // active, IVARayTracing on and RayTracing set in the template. Every other
                    // case, other viewports included, goes to the light system. These static lists
                    // only grow here, one new Light per call.
                    PointLightsRayTrace.Add(newPointLight);
                }
                else
                {
                    Program.LightSystem.CreateLightInstance(newPointLight, viewport);
                }
                break; 
            }
            // The direction goes through only the upper-left 3x3 of the matrix, as a row vector
            // times the matrix, so translation never moves it. Normalizing removes any scale. With
            // a pure translation matrix the result is local +X rotated by the transform.
            case TemplateData.LightType.Spot:
            {
                // Transform the light's local +X axis into AMSB space
                var localDir = double3.UnitX.Transform(Template.Transform.RotationValue);

                // Transform from local rotation to AMSB rotation to EGE rotation
                localDir = double3.Normalize(new double3(
                    localDir.X * matrixAsmb2Ege.M11 + localDir.Y * matrixAsmb2Ege.M21 + localDir.Z * matrixAsmb2Ege.M31,
                    localDir.X * matrixAsmb2Ege.M12 + localDir.Y * matrixAsmb2Ege.M22 + localDir.Z * matrixAsmb2Ege.M32,
                    localDir.X * matrixAsmb2Ege.M13 + localDir.Y * matrixAsmb2Ege.M23 + localDir.Z * matrixAsmb2Ege.M33)
                );

                var newSpotLight = Light.CreateSpotLight(
                    Template.Transform.PositionValue.Transform(matrixAsmb2Ege),
                    localDir,
                    (float)Template.Range,
                    (float)Template.OuterAngle,
                    (float)Template.InnerAngle,
                    (float3)Template.ColorRgb,
                    (float)Template.Intensity,
                    ELightFlags.CastsShadows | ELightFlags.SoftShadows
                );

                // Add to ray tracing list if ray tracing enabled, otherwise fall back to local system light
                if (Program.Instance.IsRaytracingActive && GameSettings.Current.Graphics.IVARayTracing && Template.RayTracing && viewport == Program.MainViewport)
                {
                    SpotLightsRayTrace.Add(newSpotLight);
                }
                else
                {
                    Program.LightSystem.CreateLightInstance(newSpotLight, viewport);
                }
                break;
            }
        }
    }
}
