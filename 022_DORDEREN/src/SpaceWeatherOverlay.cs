using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>Star-map highlight of magnetic regions, field lines and CME fronts. Draws through the
///  orbit line pass, so it needs no renderer support beyond what every map line uses.</summary>
public static class SpaceWeatherOverlay
{
   public static bool Show = false;

   private const int RING_POINTS = 32;
   private const int ARC_POINTS = 24;

   /// <summary>Vertices buffered before they are handed to the line pass.</summary>
   private const int LINE_BUFFER = 128;

   // Widest CME half-angle drawn.
   private const double MAX_DRAWN_HALF_WIDTH = 80.0 * Math.PI / 180.0;

   // CME state is drawn within this long of its launch.
   private const double CME_SHOWN_SECONDS = 10 * 86400;

   // Largest angle, radians, a field line turns between two of its points.
   private const double MAX_SPIRAL_STEP_RADIANS = 0.05;

   // Most points a field line gets.
   private const int MAX_SPIRAL_POINTS = 1024;

   // Rings sit this far above the surface, as a fraction of the star's radius.
   private const double SURFACE_LIFT = 1.01;

   // A field line's alpha at its far end, as a fraction of its alpha at the star.
   private const double FIELD_LINE_END_ALPHA = 0.25;

   private static readonly byte4 RegionColor = new(255, 200, 80, 255);
   private static readonly byte4 FieldLineColor = new(255, 80, 220, 220);
   private static readonly byte4 SlowCmeColor = new(255, 190, 60, 220);
   private static readonly byte4 FastCmeColor = new(255, 60, 40, 220);

   // The field line's footpoint ring: this fraction of the star's radius, and at least this many of the
   // camera's pixels across.
   private const double FOOTPOINT_RADII = 0.15;
   private const double FOOTPOINT_MIN_PIXELS = 8.0;

   private static readonly List<ActiveRegion> _regions = [];

   private ref struct LineWriter
   {
      public required Span<float3> Positions;
      public required Span<byte4> Colors;
      public required IViewport Viewport;
      public int Count;

      public void Add(double3 positionEgo, byte4 color)
      {
         // A full buffer is handed to the line pass before the next vertex, so a line of any
         // length goes out in pieces without being cut.
         if (Count == Positions.Length)
         {
            Flush();
         }

         Positions[Count] = float3.Pack(ref positionEgo, default(Pack.Float));
         Colors[Count] = color;
         ++Count;
      }

      public void End()
      {
         Flush();
         // Flush before the line end so the buffered tail still belongs to this line.
         OrbitLinePass.AddLineEnd((Viewport)Viewport);
      }

      private void Flush()
      {
         if (Count > 0)
         {
            OrbitLinePass.AddLineVertices((Viewport)Viewport, Positions[..Count], Colors[..Count]);
         }

         Count = 0;
      }
   }

   /// <summary>No-op unless <see cref="Show"/> is on, the map is shown and the star's weather model has
   ///  eruptions.</summary>
   public static void Draw(StellarBody star, IViewport viewport)
   {
      const double ASTRONOMICAL_UNIT_METERS = 149_597_870_700;

      // Drawn only on the map view while the interface is drawn.
      if (!Show || viewport.Mode != CameraMode.Map || !Program.DrawUI)
      {
         return;
      }

      SpaceWeather weather = star.BodyTemplate.SpaceWeather;
      if (weather.Eruptions == null)
         return;

      var camera = viewport.GetCamera();
      double3 starEgo = camera.GetPositionEgo(star);
      var seconds = Universe.GetElapsedSeconds();

      Span<float3> positions = stackalloc float3[LINE_BUFFER];
      Span<byte4> colors = stackalloc byte4[LINE_BUFFER];
      LineWriter writer = new()
      {
         Positions = positions,
         Colors = colors,
         Viewport = viewport,
      };

      // Direction from the star to the camera, used to hide rings on the star's far side.
      var toCamera = -starEgo.Normalized();

      DrawRegions(ref writer, weather, star.MeanRadius, starEgo, toCamera, seconds);

      // A field line is drawn only to a followed object that rides this star's wind. The footpoint's width
      // is at least a few of the camera's pixels whatever the framing.
      double viewedDistance = ASTRONOMICAL_UNIT_METERS;
      var fieldLine = camera.Following;
      if (fieldLine != null && !ReferenceEquals(fieldLine, star) && Radiation.TryGetWindStar(fieldLine.GetPositionEcl(), out var windStar, out var viewedFromStarEcl) && ReferenceEquals(windStar, star))
      {
         viewedDistance = viewedFromStarEcl.Length();
         // Meters one pixel spans at the star's distance, from the vertical field of view over the
         // framebuffer height; the height is kept at least 1 so a zero size cannot divide by zero.
         double metersPerPixel = starEgo.Length() * camera.GetFieldOfView() / Math.Max(1.0, camera.FramebufferSize.Y);
         double footpointSize = Math.Max(FOOTPOINT_RADII * star.MeanRadius, FOOTPOINT_MIN_PIXELS * metersPerPixel);
         DrawFieldLine(ref writer, weather, star.MeanRadius, starEgo, toCamera, viewedFromStarEcl, footpointSize);
      }

      DrawCmes(ref writer, weather, star.MeanRadius, starEgo, viewedDistance, seconds);
   }

   private static void DrawRegions(ref LineWriter writer, SpaceWeather weather, double starRadius, double3 starEgo, double3 toCamera, double seconds)
   {
      const double ALPHA_SMALLEST = 0.02;
      const double PER_UNIT_WEIGHT = 0.012;
      const double BRIGHTNESS_SMALLEST = 110;
      const double BRIGHTNESS_PER_UNIT_WEIGHT = 30;

      _regions.Clear();
      EruptionHistory.GetRegions(weather, seconds, _regions);

      foreach (var region in _regions)
      {
         var directionEcl = EruptionHistory.GetDirectionEcl(weather, region.Latitude, region.Longitude, seconds);
         // Regions facing away from the camera would draw through the star, so they are skipped.
         if (double3.Dot(directionEcl, toCamera) <= 0)
            continue;

         // Size and brightness grow with the log of the weight, so heavy regions do not dwarf the
         // star; brightness is clamped to a byte.
         var size = starRadius * (ALPHA_SMALLEST + PER_UNIT_WEIGHT * Math.Log(1 + region.Weight));
         var brightness = (byte)Math.Clamp(BRIGHTNESS_SMALLEST + BRIGHTNESS_PER_UNIT_WEIGHT * Math.Log(1 + region.Weight), 0, 255);
         DrawSurfaceRing(ref writer, starEgo, directionEcl, starRadius, size, RegionColor with { W = brightness });
      }
   }

   private static void DrawFieldLine(ref LineWriter writer, SpaceWeather weather, double starRadius, double3 starEgo, double3 toCamera, double3 viewedFromStarEcl, double footpointSize)
   {
      var viewedDistance = viewedFromStarEcl.Length();

      // Enough points that the spiral turns at most MAX_SPIRAL_STEP_RADIANS between two of them, from the
      // star's rotation over the wind's travel time.
      var steps = (int)Math.Clamp(Math.Ceiling((weather.RotationPeriod is { } rotationPeriod ? 2 * Math.PI / rotationPeriod.GetSeconds() * viewedDistance / (1000 * weather.WindSpeedKilometersPerSecond) : 0) / MAX_SPIRAL_STEP_RADIANS) + 2, RING_POINTS / 2.0, MAX_SPIRAL_POINTS);
      for (int i = 0; i < steps; ++i)
      {
         var fromStar = (double)i / (steps - 1);

         // Points run evenly in distance from the surface out to the viewed object.
         var liftMeters = starRadius + (viewedDistance - starRadius) * fromStar;
         var windEcl = EruptionHistory.GetFieldLineDirectionEcl(weather, viewedFromStarEcl, liftMeters);

         // Alpha fades linearly from the full field-line alpha at the star to a quarter of it at
         // the far end.
         writer.Add(starEgo + windEcl * liftMeters, FieldLineColor with { W = (byte)(FieldLineColor.W * (1 - (1 - FIELD_LINE_END_ALPHA) * fromStar)) });
      }

      writer.End();

      // The footpoint direction is taken at lift 0, the line's foot on the star.
      var directionEcl = EruptionHistory.GetFieldLineDirectionEcl(weather, viewedFromStarEcl, 0);
      if (double3.Dot(directionEcl, toCamera) > 0)
      {
         DrawSurfaceRing(ref writer, starEgo, directionEcl, starRadius, footpointSize, FieldLineColor);
      }
   }

   private static void DrawCmes(ref LineWriter writer, SpaceWeather weather, double starRadius, double3 starEgo, double viewedDistance, double seconds)
   {
      var eruptions = weather.SignificantEruptions.Update(weather, seconds);
      for (int i = 0; i < eruptions.Length; ++i)
      {
         var eruption = eruptions[i];
         var age = seconds - eruption.Seconds;
         // CMEs not yet launched or older than ten days are not drawn.
         if (age < 0 || age > CME_SHOWN_SECONDS)
            continue;

         var frontDistance = CmeFlight.GetFrontDistance(weather, in eruption, starRadius, seconds, out var windSpeedKilometersPerSecond);

         // The forecast's error shrinks as the front nears the viewed distance.
         var withinRange = 1 - Math.Clamp(frontDistance / viewedDistance, 0.0, 1.0);

         var bigError = SpaceWeatherAlerts.ComputeForecastError(weather, in eruption) * withinRange;
         var bigBand = SpaceWeatherAlerts.FORECAST_BAND_AT_LAUNCH_SECONDS * withinRange;
         var metersPerSecond = windSpeedKilometersPerSecond * 1000;

         // Forecast time errors become distances at the wind speed; both edges are held at or
         // above the surface.
         var shockFrontDistance = Math.Max(starRadius, frontDistance - (bigError - bigBand) * metersPerSecond);
         var lowerEdgeDistance = Math.Max(starRadius, frontDistance - (bigError + bigBand) * metersPerSecond);

         // Colour runs from the slow to the fast colour between 600 and 3000 km/s, and fades to
         // clear over the shown span.
         var speedFraction = Math.Clamp((eruption.SpeedKilometersPerSecond - 600) / 2400, 0, 1);
         var alpha = (byte)(SlowCmeColor.W * (1 - age / CME_SHOWN_SECONDS));
         var color = new byte4((byte)(SlowCmeColor.X + (FastCmeColor.X - SlowCmeColor.X) * speedFraction), (byte)(SlowCmeColor.Y + (FastCmeColor.Y - SlowCmeColor.Y) * speedFraction), (byte)(SlowCmeColor.Z + (FastCmeColor.Z - SlowCmeColor.Z) * speedFraction), alpha);

         var axisEcl = EruptionHistory.GetDirectionEcl(weather, in eruption);
         var halfWidth = Math.Min(0.5 * eruption.Width, MAX_DRAWN_HALF_WIDTH);

         GetBasis(axisEcl, out var sideEcl, out var upEcl);

         DrawCap(ref writer, starEgo, axisEcl, sideEcl, upEcl, halfWidth, shockFrontDistance, color);

         // The forecast's early edge, fainter, and four flank lines from the surface to the forecast front.
         var back = color with { W = (byte)(color.W / 2) };
         DrawCap(ref writer, starEgo, axisEcl, sideEcl, upEcl, halfWidth, lowerEdgeDistance, back);
         for (int edge = 0; edge < 4; ++edge)
         {
            var angle = Math.PI / 2 * edge;
            var towardEdgeEcl = Tilt(axisEcl, sideEcl * Math.Cos(angle) + upEcl * Math.Sin(angle), halfWidth);
            writer.Add(starEgo + towardEdgeEcl * starRadius, color with { W = (byte)(color.W / 3) });
            writer.Add(starEgo + towardEdgeEcl * shockFrontDistance, color);
            writer.End();
         }
      }
   }

   private static void DrawCap(ref LineWriter writer, double3 starEgo, double3 axisEcl, double3 sideEcl, double3 upEcl, double halfWidth, double radius, byte4 color)
   {
      // One point past the last angle repeats the first, so the ring closes.
      for (int point = 0; point <= RING_POINTS; ++point)
      {
         var angle = 2 * Math.PI * point / RING_POINTS;
         var directionEcl = Tilt(axisEcl, sideEcl * Math.Cos(angle) + upEcl * Math.Sin(angle), halfWidth);
         writer.Add(starEgo + directionEcl * radius, color);
      }

      writer.End();

      for (int side = 0; side < 2; ++side)
      {
         var amount = side == 0 ? sideEcl : upEcl;
         for (int point = 0; point <= ARC_POINTS; ++point)
         {
            // Each arc sweeps from -halfWidth to +halfWidth across the axis, drawing the cap's two
            // cross sections.
            var alpha = halfWidth * (2.0 * point / ARC_POINTS - 1);
            var directionEcl = axisEcl * Math.Cos(alpha) + amount * Math.Sin(alpha);
            writer.Add(starEgo + directionEcl * radius, color);
         }

         writer.End();
      }
   }

   /// <summary>A ring of radius <paramref name="size"/> just above the star's surface, facing along
   ///  <paramref name="directionEcl"/>.</summary>
   private static void DrawSurfaceRing(ref LineWriter writer, double3 starEgo, double3 directionEcl, double starRadius, double size, byte4 color)
   {
      GetBasis(directionEcl, out var sideEcl, out var upEcl);
      var center = starEgo + directionEcl * (starRadius * SURFACE_LIFT);

      for (int point = 0; point <= RING_POINTS; ++point)
      {
         var angle = 2 * Math.PI * point / RING_POINTS;
         var towardEcl = sideEcl * Math.Cos(angle) + upEcl * Math.Sin(angle);
         writer.Add(center + towardEcl * size, color);
      }

      writer.End();
   }

   private static double3 Tilt(double3 axisEcl, double3 towardEcl, double angle) => axisEcl * Math.Cos(angle) + towardEcl * Math.Sin(angle);

   /// <summary>Two unit axes perpendicular to a direction and to each other.</summary>
   private static void GetBasis(double3 axisEcl, out double3 sideEcl, out double3 upEcl)
   {
      // The helper axis must not be near parallel to the direction, or the cross product would be
      // near zero and normalising it would fail.
      var helper = Math.Abs(axisEcl.Z) < 0.9 ? double3.UnitZ : double3.UnitX;
      sideEcl = double3.Cross(helper, axisEcl).Normalized();
      upEcl = double3.Cross(axisEcl, sideEcl);
   }
}
