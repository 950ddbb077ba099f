using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MathF = System.MathF;

namespace DORDEREN.Rendering.PostProcessing;

// General filmic tone mapping curve.
public class HableFilmicToneCurve
{
    /// <summary>
    /// Only Gamma is used unclamped. GetDirectParamsFromUserParams clamps the strength, length and
    /// angle values, so the default ShoulderStrength of 2.0 acts as 1.0.
    /// </summary>
    public struct UserCurveParams
    {
        public float ToeStrength;
        public float ToeLength;
        public float ShoulderStrength;
        public float ShoulderLength;
        public float ShoulderAngle;
        public float Gamma;

        public UserCurveParams()
        {
            ToeStrength = 0.5f;
            ToeLength = 0.5f;
            ShoulderStrength = 2.0f;
            ShoulderLength = 0.5f;
            ShoulderAngle = 1.0f;
            Gamma = 1.0f;
        }
    }

    /// <summary>
    /// Evaluates ScaleY * exp(LnA) * ((x - OffsetX) * ScaleX)^B + OffsetY. Setting ScaleX and
    /// ScaleY to -1 mirrors the segment about (OffsetX, OffsetY).
    /// </summary>
    public struct CurveSegment
    {
        public float OffsetX;
        public float OffsetY;
        public float ScaleX;
        public float ScaleY;
        public float LnA;
        public float B;

        public float Eval(float x)
        {
            float x0 = (x - OffsetX) * ScaleX;
            float y0 = 0;

            // log(0) is undefined but our function should evaluate to 0.
            if (x0 > 0)
                y0 = MathF.Exp(LnA + B * MathF.Log(x0));

            return y0 * ScaleY + OffsetY;
        }

        /// <summary>
        /// Inverse of Eval. ScaleY and B must be non-zero. Any y at or below OffsetY in the scaled
        /// sense maps to OffsetX.
        /// </summary>
        public float EvalInv(float y)
        {
            float y0 = (y - OffsetY) / ScaleY;
            float x0 = 0;

            if (y0 > 0)
                x0 = MathF.Exp((MathF.Log(y0) - LnA) / B);

            return x0 / ScaleX + OffsetX;
        }
    }

    /// <summary>
    /// Segments are toe, linear and shoulder, in that order. X0 and X1 are in input space
    /// normalized by InvW. Y0 and Y1 are output breakpoints.
    /// </summary>
    public struct FullCurve
    {
        public float W;
        public float InvW;
        public float X0;
        public float X1;
        public float Y0;
        public float Y1;
        public readonly CurveSegment[] Segments;

        public FullCurve()
        {
            W = 1f;
            InvW = 1f;
            X0 = 0.25f;
            X1 = 0.25f;
            Y0 = 0.75f;
            Y1 = 0.75f;
            Segments = new CurveSegment[3];
            for (int i = 0; i < 3; i++)
                Segments[i] = new CurveSegment();
        }

        public float Eval(float x)
        {
            // Segment selection uses the normalized x. For example, with W = 2 an input of 1 tests
            // 0.5 against X0 and X1.
            float normX = x * InvW;
            int index = (normX < X0 ? 0
                : (normX < X1 ? 1
                    : 2));

            var segment = Segments[index];
            return segment.Eval(normX);
        }

        public float EvalInv(float y)
        {
            int index = (y < Y0 ? 0
                : (y < Y1 ? 1
                    : 2));

            var segment = Segments[index];
            float ret = segment.EvalInv(y);
            // The segment returns a normalized x, so multiplying by W restores input units.
            return ret * W;
        }

        /// <summary>
        /// Only InvW, X0, X1 and the segment coefficients are copied. W, Y0 and Y1 are not sent.
        /// </summary>
        public HableToneMapUniforms GetShaderUniforms()
        {
            // Convert to Hable's individual parameter block. This should get baked into the
            // uniforms required by the shader.

            const int SegmentCount = 3;

            var uniforms = new HableToneMapUniforms();
            uniforms.InvW = InvW;
            uniforms.X0 = X0;
            uniforms.X1 = X1;

            // Three segments, matching the InlineArray(3) in HableSegmentUniformArray.
            for (int i = 0; i < SegmentCount; i++)
            {
                uniforms.Segments[i].OffsetX = Segments[i].OffsetX;
                uniforms.Segments[i].OffsetY = Segments[i].OffsetY;
                uniforms.Segments[i].ScaleX = Segments[i].ScaleX;
                uniforms.Segments[i].ScaleY = Segments[i].ScaleY;
                uniforms.Segments[i].LnA = Segments[i].LnA;
                uniforms.Segments[i].B = Segments[i].B;
            }

            return uniforms;
        }
    }

    private struct DirectCurveParams
    {
        public float X0;
        public float Y0;
        public float X1;
        public float Y1;
        public float W;
        public float InvW;
        public float OvershootX;
        public float OvershootY;
        public float Gamma;
    }

    // Solve the function of the form ln(Ax^B) to fit a curve that goes through (x0,y0) with slope m.
    private static void SolveAb(out float lnA, out float B, float x0, float y0, float m)
    {
        // For y = A*x^B the slope is B*y/x. Solving at (x0, y0) gives B. For example, x0 = 0.25,
        // y0 = 0.125 and m = 1 give B = 2 and A = 2. Both x0 and y0 must be positive for the logs
        // to be finite.
        B = (m * x0) / y0;
        lnA = MathF.Log(y0) - B * MathF.Log(x0);
    }

    private static void AsSlopeIntercept(out float m, out float b, float x0, float x1, float y0, float y1)
    {
        float dy = (y1 - y0);
        float dx = (x1 - x0);

        // A zero-width linear section falls back to slope 1. This happens whenever
        // ShoulderStrength clamps to 1, because then x1 == x0 and y1 == y0.
        if (dx == 0f)
            m = 1f;
        else
            m = dy / dx;

        b = y0 - x0 * m;
    }

    private static float EvalDerivativeLinearGamma(float m, float b, float g, float x)
    {
        // Derivative of (m*x + b)^g.
        return g * m * MathF.Pow(m * x + b, g - 1f);
    }

    public static FullCurve CreateCurve(UserCurveParams userCurveParams)
    {
        DirectCurveParams direct = GetDirectParamsFromUserParams(userCurveParams);

        DirectCurveParams fDirect = direct;
        FullCurve curve = new FullCurve();

        // We want to allow the user to use the gamma post adjustment. This means we need to
        // evalulate the full curve, gamma adjust then refit. Gamma changes the shoulder factor
        // as the toe is fully determined by the previously defined linear section.
        curve.W = direct.W;

        curve.InvW = 1.0f / direct.W;

        // The input here are not normalized and the user values don't have the W
        // pre-applied. We apply that now to get them into normalized space.
        fDirect.W = 1.0f;
        fDirect.X0 /= direct.W;
        fDirect.X1 /= direct.W;
        fDirect.OvershootX = direct.OvershootX / direct.W;

        float slopeStart = 0.0f;
        float slopeEnd = 0.0f;

        // Apply the linear segment which parameterize in direct space before applying gamma.
        AsSlopeIntercept(out float m, out float b, fDirect.X0, fDirect.X1, fDirect.Y0, fDirect.Y1);

        var gamma = direct.Gamma;
        // (m*x + b)^g is rewritten as exp(g*ln m) * (x + b/m)^g, so the power-segment form can
        // hold it. This requires m > 0.
        curve.Segments[1].OffsetX = -(b / m);
        curve.Segments[1].OffsetY = 0f;
        curve.Segments[1].ScaleX = 1f;
        curve.Segments[1].ScaleY = 1f;
        curve.Segments[1].LnA = gamma * MathF.Log(m);
        curve.Segments[1].B = gamma;

        // The toe and shoulder are fitted to these slopes so the curve stays smooth where they
        // join the linear section.
        slopeStart = EvalDerivativeLinearGamma(m, b, gamma, fDirect.X0);
        slopeEnd = EvalDerivativeLinearGamma(m, b, gamma, fDirect.X1);


        // Apply gamma to the user params and change into unsigned space needed by Hable curve.
        fDirect.Y0 = MathF.Max(1e-9f, MathF.Pow(fDirect.Y0, fDirect.Gamma));
        fDirect.Y1 = MathF.Max(1e-9f, MathF.Pow(fDirect.Y1, fDirect.Gamma));
        fDirect.OvershootY = MathF.Pow(1f + fDirect.OvershootY, fDirect.Gamma) - 1f;

        curve.X0 = fDirect.X0;
        curve.X1 = fDirect.X1;
        curve.Y0 = fDirect.Y0;
        curve.Y1 = fDirect.Y1;

        // Toe section.
        {
            CurveSegment toeSegment = new CurveSegment();
            toeSegment.OffsetX = 0f;
            toeSegment.OffsetY = 0f;
            toeSegment.ScaleX = 1f;
            toeSegment.ScaleY = 1f;
            SolveAb(out toeSegment.LnA, out toeSegment.B, fDirect.X0, fDirect.Y0, slopeStart);
            curve.Segments[0] = toeSegment;
        }

        // Shoulder Section
        {
            CurveSegment shoulderSegment = new CurveSegment();

            // Use the math above to work out what B and lnA should be for this section.
            float x0 = (1f + fDirect.OvershootX) - fDirect.X1;
            float y0 = (1f + fDirect.OvershootY) - fDirect.Y1;
            SolveAb(out shoulderSegment.LnA, out shoulderSegment.B, x0, y0, slopeEnd);
            shoulderSegment.OffsetX = (1f + fDirect.OvershootX);
            shoulderSegment.OffsetY = (1f + fDirect.OvershootY);
            shoulderSegment.ScaleX = -1f;
            shoulderSegment.ScaleY = -1f;
            curve.Segments[2] = shoulderSegment;
        }

        // Normalize so that we hit 1.0 at our white point. We wouldn't have do this if we
        // skipped the overshoot part.
        {
            // This is the shoulder's value at the normalized white point x = 1. Dividing every
            // segment's Y by it makes Eval(W) == 1. All three segments are scaled together so
            // their joins stay continuous.
            float scale = curve.Segments[2].Eval(1f);
            float invScale = 1f / scale;
            curve.Segments[0].OffsetY *= invScale;
            curve.Segments[0].ScaleY *= invScale;

            curve.Segments[1].OffsetY *= invScale;
            curve.Segments[1].ScaleY *= invScale;

            curve.Segments[2].OffsetY *= invScale;
            curve.Segments[2].ScaleY *= invScale;
        }

        return curve;
    }

    private static DirectCurveParams GetDirectParamsFromUserParams(UserCurveParams userCurveParams)
    {
        var direct = new DirectCurveParams();
        float toeStrength = userCurveParams.ToeStrength;
        float toeLength = userCurveParams.ToeLength;
        float shoulderStrength = userCurveParams.ShoulderStrength;
        float shoulderLength = userCurveParams.ShoulderLength;
        float shoulderAngle = userCurveParams.ShoulderAngle;
        float inGamma = userCurveParams.Gamma;

        const float kSrcGamma = 2.2f;

        // Fit the base to the contrast value. This will allow us to match a nice range of
        // inputs.
        toeLength = MathF.Pow(Math.Clamp(toeLength, 0.0f, 1.0f), kSrcGamma);
        toeStrength = Math.Clamp(toeStrength, 0.0f, 1.0f);
        shoulderAngle = Math.Clamp(shoulderAngle, 0.0f, 1.0f);

        // Apply a minimum value to the length to avoid numerical issues.
        shoulderLength = MathF.Max(1e-9f, shoulderLength);

        // The 1e-9 floor keeps the value positive. Once it reaches 1, the linear section collapses
        // to a point.
        shoulderStrength = Math.Clamp(shoulderStrength, 1e-9f, 1f);

        // General normalized points to place the transition from the toe to the linear
        // section.
        float x0 = toeLength * 0.5f;
        float y0 = (1.0f - toeStrength) * x0;

        // Remaining y-range after the initial linear section.
        float remainingY = 1f - y0;

        // The initial x-point of the shoulder in normalized space.
        float initialX1 = x0 + remainingY;

        // Modulate the point where the shoulder begins by the strength factor. Values below
        // 1.0 push the shoulder down creating a more "Reinhard-esque" curve.
        float x1 = x0 + (1f - shoulderStrength) * remainingY;

        // Similarly, modulate the height of the toe transition by the shoulder strength.
        // Values below 1.0 push the toe transition higher.
        float y1 = y0 + (1f - shoulderStrength) * remainingY;

        // Calculate the overshoot width beyond the white point. Higher shoulder lengths
        // push this point further.
        float wOvershootProjection = MathF.Pow(2f, shoulderLength) - 1f;
        // With the default parameters, initialX1 ≈ 1.054 and the projection is 2^0.5 - 1 ≈ 0.414,
        // so w ≈ 1.469.
        float w = initialX1 + wOvershootProjection;

        // Basic four-point hable block defined in x0y0x1y1 space with a known width.
        direct.X0 = x0;
        direct.Y0 = y0;
        direct.X1 = x1;
        direct.Y1 = y1;
        direct.W = w;
        direct.Gamma = inGamma;

        // Direct overshoot definitions. These have been defined in the x0y0x1y1 space and
        // are used directly.
        direct.OvershootX = direct.W * 2f * shoulderAngle * shoulderLength;
        direct.OvershootY = 0.5f * shoulderAngle * shoulderLength;

        return direct;
    }

    /// <summary>
    /// Pack = 1 adds no implicit padding. Six floats plus two padding floats make each segment 32
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HableSegmentUniform
    {
        public float OffsetX;
        public float OffsetY;
        public float ScaleX;
        public float ScaleY;
        public float LnA;
        public float B;
        private float padding0;
        private float padding1; // Align to 8 bytes
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [InlineArray(3)]
    public struct HableSegmentUniformArray
    {
        public HableSegmentUniform segments;
    }

    /// <summary>
    /// 3 * 32 bytes of segments plus four floats gives 112 bytes. The field order and sizes must
    /// match what the shader reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HableToneMapUniforms
    {
        public HableSegmentUniformArray Segments;
        public float InvW;
        public float X0;
        public float X1;
        private float padding0; // Align to 16 bytes
    }
}
