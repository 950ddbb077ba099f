/*
 * Describes a body's clouds as an XML-bound tree: global transition and shadow altitudes, then a
 * list of layers. Each layer has a volumetric part built from cloud types and a flat
 * two-dimensional part. OnDataLoad cascades from CloudsReference through every layer down to
 * textures, flow maps and curves, and skips optional elements that are absent. Each layer derives
 * its vertical span from its cloud types once they are loaded, and during a preload pass layers
 * skip loading entirely. IsValid checks nested values, but the top-level altitudes are not part of
 * it.
 */
using DORDEREN;
using System.Collections.Generic;
using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class CloudsReference : IDataReference
    {
        [XmlElement("OrbitTransitionStartAltitude")]
        public DistanceReference OrbitTransitionStartAltitude = new DistanceReference(1.0, DistanceUnit.AstronomicalUnits);
        [XmlElement("OrbitTransitionEndAltitude")]
        public DistanceReference OrbitTransitionEndAltitude= new DistanceReference(1.0, DistanceUnit.AstronomicalUnits);
        [XmlElement("MaxShadowsAltitude")]
        public DistanceReference MaxShadowsAltitude= new DistanceReference(1.0, DistanceUnit.AstronomicalUnits);
        [XmlElement("VolumetricsFlickerReductionDistance")]
        public DistanceReference VolumetricsFlickerReductionDistance = new DistanceReference(100, DistanceUnit.Kilometers);
        [XmlElement("Layer")]
        public List<CloudLayerReference> Layers = new List<CloudLayerReference>();

        public void OnDataLoad(Mod mod)
        {
            OrbitTransitionStartAltitude.OnDataLoad(mod);
            OrbitTransitionEndAltitude.OnDataLoad(mod);
            MaxShadowsAltitude.OnDataLoad(mod);
            VolumetricsFlickerReductionDistance.OnDataLoad(mod);

            foreach (var layer in Layers)
                layer.OnDataLoad(mod);
        }

        /// <summary>
        /// An empty Layers list counts as valid; only a layer's own check can make this fail.
        /// </summary>
        public bool IsValid()
        {
            foreach (var layer in Layers)
                if (!layer.IsValid()) return false;

            return true;
        }
    }

    /// <summary>
    /// One cloud layer. BottomAltitude and TopAltitude are derived during OnDataLoad and keep their
    /// defaults until then, including after a preload pass.
    /// </summary>
    public class CloudLayerReference : IDataReference
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }
        [XmlElement("RotationSpeed")]
        public Vector3Reference RotationSpeed = new Vector3Reference();
        [XmlElement("VolumetricCloud")]
        public VolumetricCloudReference VolumetricCloud = new VolumetricCloudReference();
        [XmlElement("TwoDimensionalCloud")]
        public TwoDimensionalCloudReference TwoDimensionalCloud = new TwoDimensionalCloudReference();
        [XmlElement("MatchGroundColor")]
        public BoolReference MatchGroundColor = new BoolReference(false);

        private DistanceReference _bottomAltitude = new DistanceReference();
        private DistanceReference _topAltitude = new DistanceReference();
        public DistanceReference BottomAltitude => _bottomAltitude;
        public DistanceReference TopAltitude => _topAltitude;

        public bool IsValid() =>
            VolumetricCloud.IsValid() && RotationSpeed.IsValid() && MatchGroundColor.IsValid();

        public void OnDataLoad(Mod mod)
        {
            //Don't update during pre-load
            if (mod.Preload)
                return;

            // VolumetricCloud loads first because the span computed below reads each cloud type's
            // loaded StartAltitude and Height.
            VolumetricCloud.OnDataLoad(mod);
            TwoDimensionalCloud.OnDataLoad(mod);
            MatchGroundColor.OnDataLoad(mod);

            // Find the maximum and minimum altitude
            var lowestBottom = Double.PositiveInfinity;
            var highestTop   = Double.NegativeInfinity;
            // Bottom is the lowest StartAltitude and top the highest StartAltitude + Height over
            // all types; e.g. types at 1 km with height 2 km and at 5 km with height 1 km give 1
            // km and 6 km. With no cloud types the starting infinities remain, so the bottom is +∞
            // and the top is -∞.
            foreach (var cloudType in VolumetricCloud.CloudTypes)
            {
                lowestBottom = Math.Min(lowestBottom, cloudType.StartAltitude);
                highestTop = Math.Max(highestTop, cloudType.StartAltitude + cloudType.Height);
            }

            _bottomAltitude = DistanceReference.FromMeters(lowestBottom);
            _topAltitude    = DistanceReference.FromMeters(highestTop);
            RotationSpeed.OnDataLoad(mod);
            // The loaded value is copied into a new Vector3Reference, which does not itself get an
            // OnDataLoad call.
            RotationSpeed = new Vector3Reference((double3)RotationSpeed);
        }
    }

    /// <summary>
    /// Volumetric settings for a layer. Texture, VolumetricsFlowMap and VolumetricsColorMap have no
    /// default and stay null when their elements are absent, which is why their loads use ?.;
    /// IsValid does not look at Noise, the textures or CloudTypes.
    /// </summary>
    public class VolumetricCloudReference : IDataReference
    {
        [XmlElement("Detail")]
        public DetailReference Detail = new DetailReference();
        [XmlElement("Color")]
        public ColorRgbReference ColorRgb = new ColorRgbReference(float3.One);
        [XmlElement("Raymarching")]
        public RaymarchingReference Raymarching = new RaymarchingReference();
        [XmlElement("Noise")]
        public NoiseReference Noise = new NoiseReference();
        [XmlElement("Texture")]
        public TextureReference Texture;
        [XmlElement("VolumetricsFlowMap")]
        public FlowMapReference VolumetricsFlowMap;
        [XmlElement("VolumetricsColorMap")]
        public TextureReference VolumetricsColorMap;
        [XmlElement("CloudType")]
        public List<CloudTypeReference> CloudTypes = new List<CloudTypeReference>();
        
        public bool IsValid() => Raymarching.IsValid() && Detail.IsValid() && ColorRgb.IsValid();

        public void OnDataLoad(Mod mod)
        {
            Raymarching.OnDataLoad(mod);
            VolumetricsFlowMap?.OnDataLoad(mod);
            VolumetricsColorMap?.OnDataLoad(mod);
            Noise.OnDataLoad(mod);
            Texture?.OnDataLoad(mod);
            Detail.OnDataLoad(mod);
            ColorRgb.OnDataLoad(mod);
            foreach (var cloudType in CloudTypes)
                cloudType.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Flat cloud settings. Texture, NormalMap and FlowMap are optional and null when missing,
    /// while the flag, colour and Lambertian value always have defaults. IsValid covers only
    /// ColorRgb and Lambertian.
    /// </summary>
    public class TwoDimensionalCloudReference : IDataReference
    {
        [XmlElement("Texture")]
        public TextureReference Texture;
        [XmlElement("NormalMap")]
        public TextureReference NormalMap;
        [XmlElement("UseAlphaOnly")]
        public BoolReference UseAlphaOnly = new BoolReference(false);
        [XmlElement("Color")]
        public ColorRgbReference ColorRgb = new ColorRgbReference(float3.One);
        [XmlElement("Lambertian")]
        public DoubleReference Lambertian = new DoubleReference(0.65);
        [XmlElement("FlowMap")]
        public FlowMapReference FlowMap;

        public bool IsValid() => ColorRgb.IsValid() && Lambertian.IsValid();
        public void OnDataLoad(Mod mod)
        {
            Texture?.OnDataLoad(mod);
            NormalMap?.OnDataLoad(mod);
            UseAlphaOnly.OnDataLoad(mod);
            ColorRgb.OnDataLoad(mod);
            Lambertian.OnDataLoad(mod);
            FlowMap?.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Step settings for raymarching. Scale is a plain XML attribute with no load step, while Size
    /// and Maximum default to 1 astronomical unit unless the data sets them.
    /// </summary>
    public class RaymarchingStepReference : IDataReference
    {
        [XmlAttribute("Scale")]
        public float Scale = 0.0022f;
        [XmlElement("Size")]
        public DistanceReference Size = new DistanceReference(1, DistanceUnit.AstronomicalUnits);
        [XmlElement("MaxSize")]
        public DistanceReference Maximum = new DistanceReference(1, DistanceUnit.AstronomicalUnits);

        public bool IsValid() => Size.IsValid() && Maximum.IsValid();

        public void OnDataLoad(Mod mod)
        {
            Size.OnDataLoad(mod);
            Maximum.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// LightDistance is loaded but is not part of IsValid.
    /// </summary>
    public class RaymarchingReference : IDataReference
    {
        [XmlElement("Step")]
        public RaymarchingStepReference Step = new RaymarchingStepReference();
        [XmlElement("LightDistance")]
        public DistanceReference LightDistance = new DistanceReference(1.0, DistanceUnit.AstronomicalUnits);
        [XmlElement("LightSamples")]
        public DoubleReference LightSamples = new DoubleReference(6.0);

        public bool IsValid() => Step.IsValid() && LightSamples.IsValid();

        public void OnDataLoad(Mod mod)
        {
            Step.OnDataLoad(mod);
            LightDistance.OnDataLoad(mod);
            LightSamples.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Both detail textures are optional. OnDataLoad prepares whichever are present, and
    /// LoadTextures calls Load on them as a separate step, skipping null ones.
    /// </summary>
    public class DetailReference : IDataReference
    {
        [XmlElement("Size")]
        public DistanceReference Size = new DistanceReference(400.0, DistanceUnit.Kilometers);
        [XmlElement("DetailSelector")]
        public TextureReference DetailSelector;
        [XmlElement("Texture")]
        public TextureReference Texture;

        public bool IsValid() => true;

        public void OnDataLoad(Mod mod)
        {
            DetailSelector?.OnDataLoad(mod);
            Texture?.OnDataLoad(mod);
            Size.OnDataLoad(mod);
        }

        public void LoadTextures()
        {
            DetailSelector?.Load();
            Texture?.Load();
        }
    }
    
    /// <summary>
    /// One cloud type. Its StartAltitude and Height set the owning layer's vertical span.
    /// EdgeSharpness is loaded but is not part of IsValid.
    /// </summary>
    public class CloudTypeReference : IDataReference
    {
        [XmlAttribute("Name")]
        public string Name = "";
        
        [XmlElement("StartAltitude")] 
        public DistanceReference StartAltitude = new DistanceReference(1.0, DistanceUnit.Kilometers);
        [XmlElement("Height")] 
        public DistanceReference Height = new DistanceReference(2.0, DistanceUnit.Kilometers);
        [XmlElement("Density")] 
        public DoubleReference Density = new DoubleReference(0.012);
        [XmlElement("NoiseScale")]
        public DistanceReference NoiseScale = new DistanceReference(2.0, DistanceUnit.Kilometers);
        [XmlElement("EdgeSharpness")]
        public DoubleReference EdgeSharpness = new DoubleReference(0.96);
        [XmlElement("MultipleScatteringBrightness")]
        public DoubleReference MultipleScatteringBrightness = new DoubleReference(1.0);
        [XmlElement("CloudShape")]
        public CloudShapeReference CloudShape = new CloudShapeReference();

        public bool IsValid() =>
            StartAltitude.IsValid() && Height.IsValid() && Density.IsValid() &&
            NoiseScale.IsValid() && MultipleScatteringBrightness.IsValid() && CloudShape.IsValid();

        public void OnDataLoad(Mod mod)
        {
            StartAltitude.OnDataLoad(mod);
            Height.OnDataLoad(mod);
            NoiseScale.OnDataLoad(mod);
            EdgeSharpness.OnDataLoad(mod);
            CloudShape.OnDataLoad(mod);
            MultipleScatteringBrightness.OnDataLoad(mod);
            Density.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Shape and density curves. When the XML omits them, ShapeCurve is a default-constructed
    /// spline and DensityCurve comes from CubicHermiteSpline.Linear().
    /// </summary>
    public class CloudShapeReference : IDataReference
    {
        [XmlAttribute("InterpolateShapes")]
        public bool InterpolateShapes = true;
        [XmlElement("ShapeCurve")]
        public CubicHermiteSpline ShapeCurve = new CubicHermiteSpline();
        [XmlElement("DensityCurve")]
        public CubicHermiteSpline DensityCurve = CubicHermiteSpline.Linear();
        
        public bool IsValid() => ShapeCurve.IsValid() && DensityCurve.IsValid();

        public void OnDataLoad(Mod mod)
        {
            ShapeCurve.OnDataLoad(mod);
            DensityCurve.OnDataLoad(mod);
        }
    }

    public class NoiseReference : IDataReference
    {
        [XmlElement("ScrollSpeed")]
        public DoubleReference ScrollSpeed = new DoubleReference(5.0);

        public bool IsValid() => ScrollSpeed.IsValid();
        public void OnDataLoad(Mod mod) => ScrollSpeed.OnDataLoad(mod);
    }
    
    /// <summary>
    /// Unlike the optional flow-map fields that hold it, Texture is used without a null check in
    /// OnDataLoad and LoadTextures, so a FlowMap element needs a Texture. IsValid always returns
    /// true.
    /// </summary>
    public class FlowMapReference : IDataReference
    {
        [XmlElement("Texture")]
        public TextureReference Texture;
        [XmlElement("Displacement")]
        public DistanceReference Displacement = new DistanceReference(1.0, DistanceUnit.Kilometers);
        [XmlElement("LoopDuration")]
        public TimeSpanReference LoopDuration = new TimeSpanReference(60.0);

        public bool IsValid() => true;

        public void OnDataLoad(Mod mod)
        {
            Texture.OnDataLoad(mod);
            Displacement.OnDataLoad(mod);
            LoopDuration.OnDataLoad(mod);
        }

        public void LoadTextures() => Texture.Load();
    }
}
