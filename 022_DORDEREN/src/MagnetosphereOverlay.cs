using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Draws a body's dipole field lines, magnetopause and bow shock as orbit lines,
/// in the magnetic frame of the body's magnetosphere reference.
/// </summary>
public static class MagnetosphereOverlay {
    private const int LINE_POINTS = 96;
    private const int RING_POINTS = 64;
    private const int BOUNDARY_MERIDIANS = 4;

    // Dipole L-shells of the closed field lines; those at or beyond the magnetopause are skipped.
    private static readonly double[] ClosedShellsL = [2.0, 3.0, 4.5, 6.0, 8.0, 10.0];

    // Open field lines in the tail lobes, shell L as multiples of the magnetopause L.
    private static readonly double[] LobeShellsOverMagnetopauseL = [1.30, 1.70, 2.30, 3.20];
    /// <summary>
    /// Latitude where a lobe line stops following the dipole and turns down the tail: asin(1/sqrt
    /// 3), about 35.3 degrees.
    /// </summary>
    private static readonly double LobeTurnLatitude = Math.Asin(1 / Math.Sqrt(3));

    // Length of the drawn tail, in magnetopause standoff distances.
    private const double TAIL_LENGTH_STANDOFFS = 6.0;

    private static readonly byte4 FieldLineColor = new(230, 90, 70, 150);
    private static readonly byte4 MagnetopauseColor = new(255, 110, 90, 220);
    private static readonly byte4 BowShockColor = new(190, 205, 235, 150);

    public static bool Show;

    /// <summary>
    /// Draws the body's field lines, magnetopause and bow shock into the viewport's
    /// orbit lines. Does nothing when the solar wind exerts no pressure on the body.
    /// </summary>
    public static void Draw(Celestial body, MagnetosphereReference magnetosphere, IViewport viewport) {
        var wind = Radiation.ComputeSolarWind(body);
        // Written negated so a NaN pressure also returns early.
        if (!(wind.Pressure > 0)) {
            return;
        }

        // Sun direction in the magnetic frame.
        var sun = Double3Ex.Transform(Double3Ex.Transform(wind.DirectionCci, body.GetCci2Ccf()), magnetosphere.Ccf2Mag);
        var radius = body.MeanRadius;

        var standoff = Radiation.ComputeMagnetopauseStandoff(magnetosphere, in wind);
        // Lines are sized in body radii against this L, while the clipping writer works in meters
        // from standoffMeters.
        var magnetopauseL = Radiation.ComputeMagnetopauseL(standoff);
        var standoffMeters = standoff * radius;

        // One stack buffer is reused for every run; the writer flushes when it fills, so lines
        // longer than LINE_POINTS split into runs.
        Span<float3> pointsPositions = stackalloc float3[LINE_POINTS];
        Span<byte4> pointsColors = stackalloc byte4[LINE_POINTS];
        var writer = new LineWriter {
            Positions = pointsPositions,
            Colors = pointsColors,
            Viewport = viewport,
            Magnetosphere = magnetosphere,
            Ccf2Cce = body.GetCcf2Cce(),
            BodyEgo = viewport.GetCamera().GetPositionEgo(body),
            SunMag = sun,
            Standoff = standoffMeters,
            TailLength = TAIL_LENGTH_STANDOFFS * standoffMeters,
            ClipToMagnetopause = true,
        };

        // The sun direction projected onto the magnetic equator.
        var alongSun = Math.Sqrt(sun.X * sun.X + sun.Y * sun.Y);
        // With the sun on the magnetic axis the projection is zero, so the X axis is taken as the
        // day meridian.
        var meridian = alongSun > 0
            ? new double3(sun.X / alongSun, sun.Y / alongSun, 0)
            : double3.UnitX;

        foreach (var shell in ClosedShellsL) {
            if (shell >= magnetopauseL) {
                continue;
            }

            // Day side uses cosLocalTime 1, night side -1, so the shell compression differs
            // between the two.
            DrawClosedLine(ref writer, shell, magnetopauseL, meridian, 1, radius);
            DrawClosedLine(ref writer, shell, magnetopauseL, -meridian, -1, radius);
        }

        // The last closed field line, at the magnetopause, on the day and night sides.
        DrawClosedLine(ref writer, magnetopauseL, magnetopauseL, meridian, 1, radius);
        DrawClosedLine(ref writer, magnetopauseL, magnetopauseL, -meridian, -1, radius);

        foreach (var shell in LobeShellsOverMagnetopauseL) {
            // Lobe lines are drawn on the night meridian only, once per hemisphere.
            DrawLobeLine(ref writer, shell * magnetopauseL, magnetopauseL, -meridian, 1, radius);
            DrawLobeLine(ref writer, shell * magnetopauseL, magnetopauseL, -meridian, -1, radius);
        }

        // Boundaries lie on the magnetopause itself and would be clipped by their own test, so
        // clipping is turned off.
        writer.ClipToMagnetopause = false;
        // Magnetic north with its sun component removed; it fails to normalize when the sun lies
        // along the pole.
        var north = double3.Normalize(double3.UnitZ - sun.Z * sun);
        var dusk = double3.Cross(north, sun);
        DrawBoundary(ref writer, sun, north, dusk, standoffMeters, bowShock: false, MagnetopauseColor);
        DrawBoundary(ref writer, sun, north, dusk, standoffMeters, bowShock: true, BowShockColor);
    }

    private static void DrawClosedLine(ref LineWriter writer, double l, double magnetopauseL, double3 meridian, double cosLocalTime, double bodyRadius) {
        var lShell = Radiation.ComputeShellDipoleL(l, magnetopauseL, cosLocalTime);
        var landingLatitude = Radiation.ComputeFootLatitude(lShell);

        for (var i = 0; i < LINE_POINTS; i++) {
            // Runs latitude from -landingLatitude to +landingLatitude, so the first and last
            // points lie on the foot latitudes.
            var latitude = landingLatitude * (2.0 * i / (LINE_POINTS - 1) - 1);
            writer.Add(DipolePoint(lShell * bodyRadius, latitude, meridian), FieldLineColor);
        }

        writer.End();
    }

    private static void DrawLobeLine(ref LineWriter writer, double l, double magnetopauseL, double3 midnight, double hemisphere, double bodyRadius) {
        // From the foot up the dipole line to the turn latitude.
        var lShell = Radiation.ComputeShellDipoleL(l, magnetopauseL, cosLocalTime: -1);
        var landingLatitude = Radiation.ComputeFootLatitude(lShell);

        // Half the points follow the dipole, half the straight tail, so the line fits one
        // LINE_POINTS buffer.
        for (var i = 0; i < LINE_POINTS / 2; i++) {
            var latitude = hemisphere * (landingLatitude +
                (LobeTurnLatitude - landingLatitude) * i / (LINE_POINTS / 2 - 1));
            writer.Add(DipolePoint(lShell * bodyRadius, latitude, midnight), FieldLineColor);
        }

        // Then straight down the tail, away from the sun, in equal steps.
        var turn = DipolePoint(lShell * bodyRadius, hemisphere * LobeTurnLatitude, midnight);
        // Steps cover from the turn point to the tail end; since the turn is usually antisunward
        // the dot product shortens the distance.
        var step = (writer.TailLength + double3.Dot(turn, writer.SunMag)) / (LINE_POINTS / 2);
        for (var i = 1; i <= LINE_POINTS / 2; i++) {
            writer.Add(turn - writer.SunMag * (step * i), FieldLineColor);
        }

        writer.End();
    }

    /// <summary>
    /// A boundary surface of revolution about the sun axis, drawn as four
    /// meridian arcs and a ring at right angles to the sun.
    /// </summary>
    private static void DrawBoundary(ref LineWriter writer, double3 sun, double3 north, double3 dusk, double standoff, bool bowShock, byte4 color) {
        for (var meridian = 0; meridian < BOUNDARY_MERIDIANS; meridian++) {
            var azimuthRad = 2 * Math.PI * meridian / BOUNDARY_MERIDIANS;
            var (azimuthSin, azimuthCos) = Math.SinCos(azimuthRad);
            var plane = azimuthCos * north + azimuthSin * dusk;
            for (var i = 0; i < LINE_POINTS; i++) {
                // Divides by LINE_POINTS, not LINE_POINTS - 1, so the arc stops just short of the
                // anti-sun pole.
                var polarRad = Math.PI * i / LINE_POINTS;
                var (polarSin, polarCos) = Math.SinCos(polarRad);
                var radialMeters = BoundaryRadius(standoff, polarCos, bowShock);
                writer.Add(radialMeters * (polarCos * sun + polarSin * plane), color);
            }

            writer.End();
        }

        var equatorMeters = BoundaryRadius(standoff, 0, bowShock);
        // Inclusive bound repeats the first point so the ring closes.
        for (var i = 0; i <= RING_POINTS; i++) {
            var azimuthRad = 2 * Math.PI * i / RING_POINTS;
            var (azimuthSin, azimuthCos) = Math.SinCos(azimuthRad);
            writer.Add(equatorMeters * (azimuthCos * north + azimuthSin * dusk), color);
        }

        writer.End();
    }

    /// <summary>
    /// Boundary radius at the given cosine of the angle from the sun direction.
    /// </summary>
    private static double BoundaryRadius(double standoff, double cosFromStar, bool bowShock)
        => bowShock
            ? Radiation.ComputeBowShockRadius(standoff, cosFromStar)
            : Radiation.ComputeMagnetopauseRadius(standoff, cosFromStar);

    /// <summary>
    /// A point on the dipole field line of equatorial radius <paramref name="equatorialRadius"/>
    /// at <paramref name="latitude"/>, in the meridian plane spanned by the equatorial radial
    /// <paramref name="meridian"/> and the pole: radius equatorialRadius x cos(latitude)^2.
    /// </summary>
    private static double3 DipolePoint(double equatorialRadius, double latitude, double3 meridian) {
        var (sin, cos) = Math.SinCos(latitude);
        var radius = equatorialRadius * cos * cos;
        // The meridian is a unit equatorial vector, so the point lies in its plane with the
        // magnetic pole along Z.
        return radius * cos * meridian + new double3(0, 0, radius * sin);
    }

    /// <summary>
    /// Accumulates field-line vertices into line runs, starting a new run
    /// whenever the line is clipped.
    /// </summary>
    private ref struct LineWriter {
        public required Span<float3> Positions;
        public required Span<byte4> Colors;
        public required IViewport Viewport;
        public required MagnetosphereReference Magnetosphere;
        public required doubleQuat Ccf2Cce;
        public required double3 BodyEgo;
        public required double3 SunMag;
        public required double Standoff;
        public required double TailLength;
        public required bool ClipToMagnetopause;

        public int Count;

        public void Add(double3 positionMag, byte4 color) {
            var alongSun = double3.Dot(positionMag, SunMag);

            // Beyond the tail length, or outside the magnetopause, the run ends.
            if (alongSun < -TailLength) {
                End();
                return;
            }

            // Points outside end the current run, so a line leaving and re-entering the
            // magnetopause draws as separate runs.
            if (ClipToMagnetopause && !InsideMagnetopause(positionMag, alongSun)) {
                End();
                return;
            }

            // A full buffer is flushed and the point starts a new run, which leaves a gap of one
            // segment.
            if (Count == Positions.Length) {
                End();
            }

            // Fade the line out along the tail.
            var tail = alongSun < 0 ? 1 + alongSun / TailLength : 1;

            var position = BodyEgo + Double3Ex.Transform(Magnetosphere.FromMag(positionMag), Ccf2Cce);
            Positions[Count] = float3.Pack(ref position, default);
            Colors[Count] = new byte4(color.X, color.Y, color.Z, (byte)(color.W * tail));
            Count++;
        }

        private readonly bool InsideMagnetopause(double3 positionMag, double alongSun) {
            var r = positionMag.Length();
            // The origin counts as inside to avoid dividing by zero; the 1.001 factor keeps points
            // lying on the boundary.
            return r <= 0
                || r <= 1.001 * Radiation.ComputeMagnetopauseRadius(Standoff, alongSun / r);
        }

        // Flushes the current run; runs of fewer than two points draw nothing.
        public void End() {
            if (Count > 1) {
                OrbitLinePass.AddLineVertices((Viewport)Viewport,
                    Positions[..Count], Colors[..Count]);
                OrbitLinePass.AddLineEnd((Viewport)Viewport);
            }
            Count = 0;
        }
    }
}
