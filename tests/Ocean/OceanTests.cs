using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using DORDEREN;
using DORDEREN.Rendering.Water.Data;
using Xunit;
using static Tests.X11;

namespace Tests.Ocean;

/// <summary>
/// Earth's ocean in the game started as tests/Camera starts it (time stopped, no popup), clouds
/// off so that nothing covers the sea.
/// </summary>
[Collection("Start")]
public class OceanTests
{
    private const string NoClouds = "[graphics]\nclouds = false\n";

    /// <summary>
    /// Following Earth from three of its radii, its disc is the ocean's blue (the grey planet's
    /// sphere under it has red, green and blue near alike, as once the Ocean setting is off), and
    /// every pixel off the disc (the stars drawn before the ocean) in the window's top
    /// half is what it is without the ocean (the start vehicle's glint, which moves along its
    /// orbit between the pictures, off): its pass loads the scene rather than clearing it.
    /// </summary>
    [Fact]
    public void FromOrbitEarthShowsItsOceanAndTheRestOfTheSceneStays()
    {
        using var game = Camera.CameraTests.Start(out var lines, act: "ocean", settings: NoClouds + "showDistantGlints = false\n\n[console]\nonLoad = [ \"follow Earth\" ]\n");
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: ocean on")); }, TimeSpan.FromMinutes(1)));
            var window = FindGameWindow(display, game.Id);
            // The UI off (F1): the HUD's crew portrait changes from frame to frame.
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "F1", 0);
            Thread.Sleep(2000);
            var (on, width, height) = Window(display, window);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: ocean off"); }, TimeSpan.FromMinutes(1)));
            Thread.Sleep(3000);
            var (off, _, _) = Window(display, window);

            // Two points of the disc (its radius is 0.38 of the window's height) off its centre,
            // where the Sun's glint whitens it.
            bool Blue(uint[] pixels, double dx, double dy) =>
                pixels[(int)(height / 2 + dy * height) * width + (int)(width / 2 + dx * height)] is var p && (int)(p & 255) - (int)(p >> 16 & 255) > 50;
            Assert.True(Blue(on, 0, 0.28) && Blue(on, 0.19, 0.17));
            Assert.False(Blue(off, 0, 0.28) || Blue(off, 0.19, 0.17));
            // The window's top half, to a few levels a channel (the faint sky's noise).
            var outside = Enumerable.Range(0, width * height / 2)
                .Where(i => Math.Pow(i % width - width / 2, 2) + Math.Pow(i / width - height / 2, 2) > Math.Pow(0.45 * height, 2)).ToList();
            Assert.Equal(0, outside.Count(i => new[] { 0, 8, 16 }.Any(shift => Math.Abs((int)(off[i] >> shift & 255) - (int)(on[i] >> shift & 255)) > 8)));
            // Not only black: the stars are there.
            Assert.Contains(outside, i => on[i] != 0);
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The camera following the start vehicle over Earth, the ocean renderer answers sea level
    /// (Earth's ocean at 0 km, its radius Earth's 6371 km) for the point of the surface under it,
    /// which a vehicle there reads as its ocean's height; frames go on being drawn with no
    /// exception.
    /// </summary>
    [Fact]
    public void UnderTheCameraTheOceanIsAtSeaLevelAndFramesRunOn()
    {
        using var game = Camera.CameraTests.Start(out var lines, act: "ocean", settings: NoClouds);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: done")); }, TimeSpan.FromMinutes(2)));
            string[] seen;
            lock (lines) seen = [.. lines];
            var ocean = seen.Select(line => Regex.Match(line, @"^tests: ocean on (\w+) at ([-\d.]+) m, radius ([\d.]+) km$")).Single(m => m.Success);
            Assert.Equal("Earth", ocean.Groups[1].Value);
            Assert.Equal(0.0, double.Parse(ocean.Groups[2].Value, CultureInfo.InvariantCulture));
            Assert.Equal(6371.0, double.Parse(ocean.Groups[3].Value, CultureInfo.InvariantCulture));
            var frames = int.Parse(seen.Select(line => Regex.Match(line, @"^tests: (\d+) frames$")).Single(m => m.Success).Groups[1].Value);
            Assert.InRange(frames, 2, int.MaxValue);
            Assert.DoesNotContain(seen, line => line.Contains("Unhandled exception"));
            Assert.False(game.HasExited);
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// An ocean whose data gives its density has that density once loaded, 1025 kg/m³ for
    /// KgM3="1025".
    /// </summary>
    [Fact]
    public void AnOceansDensityFromItsDataIsResolvedOnLoad()
    {
        var ocean = (OceanReference)new XmlSerializer(typeof(OceanReference), new XmlRootAttribute("Ocean"))
            .Deserialize(new StringReader("<Ocean><Density KgM3=\"1025\" /></Ocean>"))!;
        ocean.OnDataLoad(Mod.Empty);
        Assert.Equal(1025.0, (double)ocean.Density);
    }

    /// <summary>The window's pixels, row by row, with its width and height.</summary>
    private static (uint[] Pixels, int Width, int Height) Window(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        var (width, height) = (attributes.Width, attributes.Height);
        var image = XGetImage(display, window, 0, 0, width, height, ~0UL, 2);
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                pixels[y * width + x] = (uint)XGetPixel(image, x, y) & 0xFFFFFF;
        XDestroyImage(image);
        return (pixels, width, height);
    }
}
