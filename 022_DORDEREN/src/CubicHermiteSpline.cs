using System.Buffers.Binary;
using System.Xml.Serialization;
using Ellatix.Numerics;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// One key with a value and separate incoming and outgoing slopes in value per unit key. Points
/// compare by key alone.
/// </summary>
[Serializable]
public class SplinePoint : IDataReference, IComparable<SplinePoint>
{
    [XmlElement( "Key" )]
    public DoubleReference Key = new(0);

    [XmlElement( "Value" )]
    public DoubleReference Value = new(0);

    [XmlElement( "InTangent" )]
    public DoubleReference InTangent = new(0);

    [XmlElement( "OutTangent" )]
    public DoubleReference OutTangent = new(0);

    public bool IsValid() => true;

    public void OnDataLoad( Mod mod )
    {
        Key.OnDataLoad( mod );
        Value.OnDataLoad( mod );
        InTangent.OnDataLoad( mod );
        OutTangent.OnDataLoad( mod );
    }

    public int CompareTo( SplinePoint? other ) => Key.Value.CompareTo( other?.Key.Value );
}

[Serializable]
public class CubicHermiteSpline : IDataReference
{
    public enum CurveTextureFormat
    {
        R8UNormValues,
        R16SFloatValues,
        R8g8UNormValuesAndGrad,
        R16g16SFloatValuesAndGrad,
    }

    [XmlElement( ElementName = "SplinePoint" )]
    public List<SplinePoint> SplinePoints = new();

    public bool IsValid() => true;

    public void OnDataLoad( Mod mod )
    {
        foreach ( SplinePoint point in SplinePoints )
        {
            point.OnDataLoad( mod );
        }
        // Evaluate and BinarySearch depend on this key order. List.Sort is not stable, so points
        // that share a key may end up in either order.
        SplinePoints.Sort();
    }

    public double Evaluate( double key )
    {
        int n = SplinePoints.Count;
        // An empty curve reads as 0 everywhere. With a single point both range checks below
        // succeed, so its value holds for every key.
        if ( n == 0 ) return 0.0;

        SplinePoint firstPoint = SplinePoints[0];
        SplinePoint lastPoint  = SplinePoints[n - 1];

        // Outside the key range the end values are held constant rather than extrapolated.
        if ( key <= firstPoint.Key.Value ) return firstPoint.Value.Value;
        if ( key >= lastPoint.Key.Value )  return lastPoint.Value.Value;

        int index = BinarySearch( SplinePoints, key );
        if ( index >= 0 )
        {
            return SplinePoints[index].Value.Value;
        }

        // ~index is the first point with a larger key. The range checks above keep it between 1
        // and n-1, so x0 < key < x1 and deltaX is never zero.
        int i1 = Math.Min( ~index, n - 1 );
        int i0 = Math.Max( i1 - 1, 0 );

        SplinePoint p0 = SplinePoints[i0];
        SplinePoint p1 = SplinePoints[i1];

        double x0     = p0.Key.Value;
        double x1     = p1.Key.Value;
        double deltaX = x1 - x0;

        // Normalized t
        double t  = ( key - x0 ) / deltaX;
        double t2 = t  * t;
        double t3 = t2 * t;

        double h00 = ( 2 * t3 ) - ( 3 * t2 ) + 1;
        double h10 = t3 - ( 2 * t2 ) + t;
        double h01 = ( -2 * t3 ) + ( 3 * t2 );
        double h11 = t3 - t2;

        // Note: Standard cubic Hermite uses tangents * deltaX for the value interpolation.

        double y0 = p0.Value.Value;
        double y1 = p1.Value.Value;
        double d0 = p0.OutTangent.Value; // Outgoing tangent of P0
        double d1 = p1.InTangent.Value; // Incoming tangent of P1

        // Tangents are slopes per unit key, so deltaX rescales them to per unit t. For Linear() at
        // key 0.5: t=0.5, h00=0.5, h10=0.125, h01=0.5, h11=-0.125, giving 0.5.
        return ( h00 * y0 ) + ( h10 * ( deltaX * d0 ) ) + ( h01 * y1 ) + ( h11 * ( deltaX * d1 ) );
    }

    /// <summary>
    /// Evaluates the physical slope (dY/dX) of the spline at a specific X coordinate.
    /// This is the analytical derivative of Evaluate(key).
    /// </summary>
    public double EvaluateDerivative( double key )
    {
        int n = SplinePoints.Count;
        if ( n == 0 ) return 0.0;

        SplinePoint firstPoint = SplinePoints[0];
        SplinePoint lastPoint  = SplinePoints[n - 1];

        // Outside the bounds, the tangent of the nearest end point is returned
        if ( key <= firstPoint.Key.Value ) return firstPoint.OutTangent.Value;
        if ( key >= lastPoint.Key.Value )  return lastPoint.InTangent.Value;

        // Find the exact segment where the key falls
        int index = BinarySearch( SplinePoints, key );

        // If we landed exactly on a point, average the incoming and outgoing tangents
        if ( index >= 0 )
        {
            SplinePoint p = SplinePoints[index];
            return 0.5 * ( p.InTangent.Value + p.OutTangent.Value );
        }

        // Same bracketing as in Evaluate: key lies strictly between x0 and x1.
        int i1 = Math.Min( ~index, n - 1 );
        int i0 = Math.Max( i1 - 1, 0 );

        SplinePoint p0 = SplinePoints[i0];
        SplinePoint p1 = SplinePoints[i1];

        double x0     = p0.Key.Value;
        double x1     = p1.Key.Value;
        double deltaX = x1 - x0;

        // Normalized t
        double t = ( key - x0 ) / deltaX;

        // The analytical derivatives of the basis functions with respect to 't'
        double dh00 = ( 6 * t * t ) - ( 6 * t );
        double dh10 = ( 3 * t * t ) - ( 4 * t ) + 1;
        double dh01 = ( -6 * t * t ) + ( 6 * t );
        double dh11 = ( 3 * t * t ) - ( 2 * t );

        // For EaseIn() at key 0.5: dh00=-1.5, dh01=1.5 and both tangents are 0, so dY/dt=1.5. With
        // deltaX=1 the slope is 1.5.
        double y0 = p0.Value.Value;
        double y1 = p1.Value.Value;
        double d0 = p0.OutTangent.Value; // Outgoing tangent of P0
        double d1 = p1.InTangent.Value; // Incoming tangent of P1

        // Evaluate dY/dt
        double dYdt = dh00 * y0 + dh10 * ( deltaX  * d0 ) + dh01 * y1 + dh11 * ( deltaX * d1 );

        // To get dY/dX (the physical slope), divide by deltaX
        return dYdt / deltaX;
    }

    /// <summary>
    /// Evaluates both the value and the physical slope at a specific X coordinate.
    /// X represents the independent variable (e.g., time or distance),
    /// Y represents the dependent value.
    /// </summary>
    public double2 EvaluateWithDerivative( double key )
    {
        // Each call runs its own binary search, so the key is located twice.
        double val = Evaluate( key );
        double der = EvaluateDerivative( key );

        return new double2( val, der );
    }

    public void WriteValuesLUTR8( Renderer renderer, SimpleVkTexture texture, int resolution = 128 )
    {
        // Needs at least one point and a resolution of at least 2. Sample 0 lands on the first key
        // and sample resolution-1 lands on the last.
        double minX = SplinePoints[0].Key.Value;
        double maxX = SplinePoints[^1].Key.Value;

        byte[] data = new byte[resolution];

        for ( int i = 0; i < resolution; i++ )
        {
            // Map array index [0, resolution-1] to spline keys [minX, maxX]
            double t = minX + ( maxX - minX ) * i / ( resolution - 1 );

            double val = Evaluate( t );

            // Clamp and scale to 0-255
            val     = Math.Clamp( val, 0.0, 1.0 );
            // The cast truncates, so 0.5 becomes 127 and only exactly 1.0 reaches 255.
            data[i] = (byte)( val * 255.0 );
        }

        var span = data.AsSpan();
        // The staging pool is disposed when this method returns.
        using var staging = renderer.Allocator.CreateStagingPool( renderer.GraphicsAndCompute );
        var cb = staging.NextCommandBuffer();
        cb.Begin();
        texture.UploadData( staging, cb, span, [], -1 );
        cb.End();
    }


    // Helper function for Unorm 8-bit conversion
    internal static byte ToUnorm8( double v )
    {
        // Values below 0 write 0 and values above 1 write 255; fractions truncate as in the LUT
        // writer.
        return (byte)Math.Clamp( v * 255.0, 0.0, 255.0 );
    }

    public void WriteValuesToByteArray( byte[] data, CurveTextureFormat format, int column = 0, int numColumns = 1, int resolution = 128 )
    {
        // 1. Determine bytes per pixel and vector length for the destination buffer
        int pixelStride = format switch
        {
            CurveTextureFormat.R8UNormValues            => 1,
            CurveTextureFormat.R16SFloatValues          => 2,
            CurveTextureFormat.R8g8UNormValuesAndGrad   => 2,
            CurveTextureFormat.R16g16SFloatValuesAndGrad => 4,
            _ => throw new ArgumentOutOfRangeException( nameof( format ), format, null )
        };

        // Samples are interleaved: each sample index holds numColumns pixels side by side, so
        // several curves can share one texture. For R16g16 with numColumns=3, column 1 and sample
        // 2, offset = 2*12 + 1*4 = 28.
        int vectorLength = numColumns * pixelStride;

        // Sanity check on bounds
        if ( data.Length < resolution * vectorLength )
        {
            throw new ArgumentException( $"Data array must be at least {resolution * vectorLength} bytes long." );
        }

        // 2. Determine the sampling range based on the spline's keys
        double minX = SplinePoints[0].Key.Value;
        double maxX = SplinePoints[^1].Key.Value;

        for ( int i = 0; i < resolution; i++ )
        {
            // 3. Map array index [0, resolution-1] to spline keys [minX, maxX]
            double t = minX + ( maxX - minX ) * i / ( resolution - 1 );

            // 4. Sample the spline (value y and derivative m)
            var  evaluationResult = EvaluateWithDerivative( t );
            var (y, m)            = (evaluationResult.X, evaluationResult.Y);

            // column must be between 0 and numColumns-1; the length check above assumes this.
            int offset = ( i * vectorLength ) + ( column * pixelStride );

            // 5. Write data dynamically based on format and column
            switch ( format )
            {
                case CurveTextureFormat.R8UNormValues:
                    data[offset] = ToUnorm8( y );
                    break;

                case CurveTextureFormat.R16SFloatValues:
                    // Magnitudes beyond the Half range (about 65504) become infinity, and small
                    // slopes lose precision.
                    var hY = (Half)y;
                    ushort bitsY = BitConverter.HalfToUInt16Bits( hY );
                    data[offset]     = (byte)( bitsY        & 0xFF ); // Little Endian
                    data[offset + 1] = (byte)( bitsY >> 8 );
                    break;

                case CurveTextureFormat.R8g8UNormValuesAndGrad:
                    data[offset]     = (byte)Math.Clamp( y * 255.0, 0.0, 255.0 );
                    // Slopes are clamped to 0..1 like values, so any negative slope writes 0 and
                    // any slope of 1 or more writes 255.
                    data[offset + 1] = (byte)Math.Clamp( m * 255.0, 0.0, 255.0 );
                    break;

                case CurveTextureFormat.R16g16SFloatValuesAndGrad:
                    var hYGrad = (Half)y;
                    var hMGrad = (Half)m;
                    ushort bitsYGrad = BitConverter.HalfToUInt16Bits( hYGrad );
                    ushort bitsMGrad = BitConverter.HalfToUInt16Bits( hMGrad );
                    
                    data[offset]     = (byte)( bitsYGrad & 0xFF ); // Value L
                    data[offset + 1] = (byte)( bitsYGrad >> 8 );   // Value H
                    data[offset + 2] = (byte)( bitsMGrad & 0xFF ); // Grad L
                    data[offset + 3] = (byte)( bitsMGrad >> 8 );   // Grad H
                    break;
            }
        }
    }

    /// <summary>
    /// Binary search on list ordered by key. Returns index of key or ~index (bitwise complement of insert position).
    /// </summary>
    public static int BinarySearch( List<SplinePoint> splinePoints, double key )
    {
        // Requires the list to be sorted ascending by key. With duplicate keys any matching index
        // may be returned, and an empty list gives ~0.
        int left  = 0;
        int right = splinePoints.Count - 1;

        while ( left <= right )
        {
            int middle   = ( left + right ) >> 1;
            int compared = splinePoints[middle].Key.Value.CompareTo( key );
            if ( compared == 0 ) return middle;

            if ( compared < 0 ) left  = middle + 1;
            else right = middle - 1;
        }

        return ~left;
    }

    public static CubicHermiteSpline EaseIn()
    {
        // Zero tangents at both ends give 3t²-2t³, which is 0.5 at key 0.5 and 0.15625 at key
        // 0.25.
        return new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new DoubleReference( 0 ), Value = new DoubleReference( 0 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 1 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
            ]
        };
    }

    public static CubicHermiteSpline EaseOut()
    {
        // Mirror of EaseIn: 1 - (3t²-2t³) over keys 0 to 1.
        return new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new DoubleReference( 0 ), Value = new DoubleReference( 1 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 0 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
            ]
        };
    }

    public static CubicHermiteSpline FlatOne()
    {
        // Both points sit at key 1, so every key hits Evaluate's range checks and returns 1, with
        // slope 0. The lookup writers sample key 1 at every index.
        return new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 1 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 1 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
            ]
        };
    }

    public static CubicHermiteSpline FlatZero()
    {
        return new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new DoubleReference( 0 ), Value = new DoubleReference( 0 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 0 ), InTangent = new DoubleReference( 0 ), OutTangent = new DoubleReference( 0 ) },
            ]
        };
    }

    public static CubicHermiteSpline Linear()
    {
        // Unit tangents over a unit interval reproduce value = key exactly between 0 and 1.
        return new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new DoubleReference( 0 ), Value = new DoubleReference( 0 ), InTangent = new DoubleReference( 1 ), OutTangent = new DoubleReference( 1 ) },
                new SplinePoint { Key = new DoubleReference( 1 ), Value = new DoubleReference( 1 ), InTangent = new DoubleReference( 1 ), OutTangent = new DoubleReference( 1 ) },
            ]
        };
    }
}
