using Ellatix.Numerics;
using Ellatix.Logging;
using System.Xml.Serialization;

namespace DORDEREN;
/// <summary>
/// Tiled height texture, sampled biplanar with per-cell random offsets and mirroring to hide
/// repeats. It adds height only and leaves the gradient untouched.
/// </summary>
public class TilingDetailModifierReference : ModifierReference
{

  [XmlElement("Texture")]
  public TextureReference Texture;

  [XmlElement("Additive")]
  public BoolReference Additive = new(false);

  private const float MODIFIER_BIPLANAR_BLEND_STRENGTH = 4.0f;

  public TilingDetailModifierReference()
  {
    // Default to no textures. 
    Type = ProceduralModifiersRenderData.ModifierType.TilingDetail;
    Requirements = ProceduralModifiersRenderData.ModifierRequirements.Texture;
  }

  public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
  {
    ProceduralModifiersRenderData.ModifierRenderParams renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);
    // The texture slot comes from the caller, and Additive packs as 0 or 1.
    renderParams.IntParam1 = modifierTextureIndex;
    renderParams.IntParam2 = Additive.Value ? 1 : 0;
    renderParams.NoiseType = Type;
    return renderParams;
  }

  protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
  {
    base.DrawParameters(celestial, ref needsUpdate);
    needsUpdate |= ImGuiHelper.DrawCheckbox("Additive", ref Additive.Value);
  }

  public override void OnDataLoad(Mod mod)
  {
    base.OnDataLoad(mod);
    Additive.OnDataLoad(mod);

    // The load comes before the fallback, so a fallback texture is never loaded through the mod.
    // Every modifier adds exactly one entry to TextureReferences.
    Texture?.OnDataLoad(mod);
    if (Texture == null)
    {
      Log.Error(TypeString + ": HeightMap is null, defaulting to black.");
      Texture = TextureReference.EmptyBlack;
    }
    TextureReferences.Add(Texture);
  }

  public override bool IsValid()
  {
    return base.IsValid() && Additive.IsValid() && Texture != null;
  }

  private float Smoothstep(float edge0, float edge1, float x)
  {
    float t = float.Clamp((x - edge0) / (edge1 - edge0), 0.0f, 1.0f);
    return t * t * (3.0f - 2.0f * t);
  }

  // GLSL-style sign function, returns zero for zero
  private float SignGLSL(float x)
  {
    // Unlike SignNotZero, this returns 0 for 0.
    return x > 0.0f ? 1.0f : (x < 0.0f ? -1.0f : 0.0f);
  }

  private float TextureNoTileHeight(TextureReference tex, float2 uv)
  {
    // Implementation of Heitz noTile.
    float2 i = float2.Floor(uv);
    int2 iIdx = new((int)i.X, (int)i.Y);
    float2 f = uv - i;

    float4 o1 = NoiseFunctions.Hash4(new int2(iIdx.X, iIdx.Y));
    float4 o2 = NoiseFunctions.Hash4(new int2(iIdx.X + 1, iIdx.Y));
    float4 o3 = NoiseFunctions.Hash4(new int2(iIdx.X, iIdx.Y + 1));
    float4 o4 = NoiseFunctions.Hash4(new int2(iIdx.X + 1, iIdx.Y + 1));

    // The hash values in ZW become ±1 to mirror each cell. Exactly 0.5 gives 0, which collapses
    // that axis.
    o1.ZW = new float2(SignGLSL(o1.Z - 0.5f), SignGLSL(o1.W - 0.5f));
    o2.ZW = new float2(SignGLSL(o2.Z - 0.5f), SignGLSL(o2.W - 0.5f));
    o3.ZW = new float2(SignGLSL(o3.Z - 0.5f), SignGLSL(o3.W - 0.5f));
    o4.ZW = new float2(SignGLSL(o4.Z - 0.5f), SignGLSL(o4.W - 0.5f));

    float2 r1 = uv * o1.ZW + o1.XY;
    float2 r2 = uv * o2.ZW + o2.XY;
    float2 r3 = uv * o3.ZW + o3.XY;
    float2 r4 = uv * o4.ZW + o4.XY;

    // A cell's own sample is used alone for fractions up to 0.25 and its neighbour's from 0.75,
    // with a blend in between.
    float2 fI = new()
    {
      X = Smoothstep(0.25f, 0.75f, f.X),
      Y = Smoothstep(0.25f, 0.75f, f.Y),
    };

    // Tile texture using repeat mode.
    float res1 = (float)Celestial.SampleHeightMapBilinear(tex, (double2)r1);
    float res2 = (float)Celestial.SampleHeightMapBilinear(tex, (double2)r2);
    float res3 = (float)Celestial.SampleHeightMapBilinear(tex, (double2)r3);
    float res4 = (float)Celestial.SampleHeightMapBilinear(tex, (double2)r4);

    return float.Lerp(float.Lerp(res1, res2, fI.X), float.Lerp(res3, res4, fI.X), fI.Y);
  }

  // Adopted from hm_GLSL_raw_sign
  private float SignNotZero(float x)
  {
    return x < 0.0f ? -1.0f : 1.0f;
  }

  public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
  {
    // NOTE: The gradient is never provided to TextureData modifier, so no gradient computations are done in this method.
    if (Texture == null)
      return;
    float baseFreq = (float)Frequency;
    float ampScale = (float)Amplitude;

    float3 t = float3.Abs(modData.TextureNormal);
    int3 axis;
    if (t.X > t.Y && t.X > t.Z) axis = new int3(0, 1, 2);
    else axis = t.Y > t.Z ? new int3(1, 2, 0) : new int3(2, 0, 1);

    int3 project;

    // Determine secondary component of the texture normal "squint".
    if (t.X < t.Y && t.X < t.Z) project = new int3(0, 1, 2);
    else project = t.Y < t.Z ? new int3(1, 2, 0) : new int3(2, 0, 1);

    // project third component as 3-project. This should be guaranteed to be the 'missing' index.
    int3 project2 = new int3(3, 3, 3) - project - axis;

    // Alternative axis selection if axis is invalid.
    if (project2[0] == 3 || project2[1] == 3 || project2[2] == 3)
    {
      // Ties make axis and project agree, which gives indices of 3 or below 0. An all-equal normal
      // yields (-1,3,1), and then both planes use the major axis.
      project2 = axis;
    }

    float2 weights = new(t[axis.X], t[project2.X]);
    // Maps about 0.577 to 0 and 1 to 1, so a component below about 0.577 gets no weight. The
    // weights are then square-rooted and normalised to sum to 1.
    weights = float2.Clamp(weights * 2.36574389426f - float2.One * 1.36574389426f, float2.Zero, float2.One);

    weights.X = MathF.Pow(weights.X, 0.5f);
    weights.Y = MathF.Pow(weights.Y, 0.5f);
    weights /= (weights.X + weights.Y);

    // xy and zw are derived from sampling biplanar mapping onto a cube based on the normal.
    float3 rawPos = modData.Position * baseFreq;
    float2 uvP = new((float)rawPos[axis.Y], (float)rawPos[axis.Z]);
    float2 uvQ = new((float)rawPos[project2.Y], (float)rawPos[project2.Z]);

    float result1 = TextureNoTileHeight(Texture, uvP);
    float result2 = TextureNoTileHeight(Texture, uvQ);

    // TerrainData:: HeightMap is initialized to black if null.
    // Blend depends on mode.
    float result = result1 * weights.X + result2 * weights.Y;
    // Non-additive mode centres the texture on 0.5. A sample of 0.8 with amplitude 2 adds 0.6,
    // against 1.6 when additive.
    result = Additive ? result : result - 0.5f;
    result *= ampScale;

    // Sample and add height.
    heightKm += result * modData.ModifierWeight;

    // Texture modifier does not provide gradient.
  }
}
