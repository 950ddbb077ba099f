using System.Diagnostics;
using System.Globalization;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Editor;

/// <summary>
/// The vehicle editor as a player meets it, in one game started as the README starts it in a
/// 1280×720 window, time running, the startup hook ("editor") telling what the Parts window lists
/// and, while a part is held, where the pointer seats it. Keys and clicks reach the window through
/// X11; the Parts window stands where ImGui first puts a window (60,60), its category combo on top,
/// its part buttons under it; the LAUNCH panel at the bottom right.
/// </summary>
[Collection("Start")]
public class EditorTests
{
    private static readonly Lazy<(List<string> Lines, uint[] Enclosure, uint[] WithPod, uint PodButton)> Run = new(BuildAndLaunch);

    /// <summary>
    /// Once the mods load, the Parts window's categories are the Core parts' built-in ones and the
    /// Core's Tanks, each listing its parts, every part with an image; the crew pod's button shows it.
    /// </summary>
    [Fact]
    public void TheEditorListsTheCorePartsByCategoryWithTheirImages()
    {
        var (lines, _, _, podButton) = Run.Value;

        Assert.Equal(["category Capsules: CrewPod", "category Engines: UpperEngine LowerEngine",
            "category Interstage: Decoupler", "category Tanks: UpperTank LowerTank"],
            lines.Where(line => line.StartsWith("tests: category")).Select(line => line["tests: ".Length..]));
        var images = lines.Single(line => line.StartsWith("tests: images")).Split(' ');
        Assert.All((string[])["CrewPod", "UpperTank", "UpperEngine", "Decoupler", "LowerTank", "LowerEngine"], part => Assert.Contains(part, images));
        Assert.DoesNotContain(lines, line => line.Contains("has no EditorTagDef definition"));

        // The pod's grey image over the button's blue.
        var (r, g, b) = (podButton >> 16 & 255, podButton >> 8 & 255, podButton & 255);
        Assert.True(r > 40 && Math.Abs((int)r - (int)b) < 20 && Math.Abs((int)g - (int)b) < 20, $"{podButton:x6}");
    }

    /// <summary>
    /// The editor's scene is its lit enclosure; the pod spawned as the root shows in it; a tank and
    /// an engine seated below it build a vehicle of three parts, which LAUNCH VEHICLE puts on the
    /// pad: landed, its bottom on the ground, resting there as the planet turns with no error.
    /// </summary>
    [Fact]
    public void AVehicleBuiltFromAPodATankAndAnEngineLaunchesAndRestsOnThePad()
    {
        var (lines, enclosure, withPod, _) = Run.Value;

        Assert.NotEmpty(enclosure);
        Assert.All(enclosure, pixel => Assert.Equal(enclosure[0], pixel));
        Assert.NotEqual(0u, enclosure[0]);
        Assert.NotEqual(enclosure, withPod);
        Assert.Contains("tests: building 3 parts", lines);

        var launched = lines.Where(line => line.StartsWith("tests: launched NewRocket_1 ")).Select(line => line.Split(' ')).ToList();
        Assert.Equal(10, launched.Count);
        Assert.All(launched, words => Assert.Equal("Landed", words[3]));
        var bottoms = launched.Select(words => double.Parse(words[5], CultureInfo.InvariantCulture)).ToList();
        Assert.All(bottoms, bottom => Assert.InRange(bottom, -0.3, 0.3));
        Assert.InRange(bottoms.Max() - bottoms.Min(), 0.0, 0.01);
        Assert.DoesNotContain(lines, line => line.Contains("non-CCF frame") || line.Contains("CCI origin with no orbit") || line.Contains("Unhandled exception"));
    }

    /// <summary>
    /// Leaving the editor over unsaved work asks first, listing the vehicle: CANCEL stays (the
    /// vehicle is then launched), DISCARD leaves. The VEHICLE panel's SAVE writes a vehicle save
    /// that loads back with the same parts.
    /// </summary>
    [Fact]
    public void LeavingWithUnsavedWorkAsksFirstAndTheSavedVehicleLoadsBackWithItsParts()
    {
        var lines = Run.Value.Lines;

        var confirms = lines.FindAll(line => line.StartsWith("tests: confirm"));
        // The last may go unseen: DISCARD closes the editor in the same frame.
        Assert.Equal(["tests: confirm CrewPod", "tests: confirm closed", "tests: confirm CrewPod"], confirms.Take(3));
        Assert.True(lines.IndexOf("tests: confirm closed") < lines.FindIndex(line => line.StartsWith("tests: launched")));
        var saved = lines.Single(line => line.StartsWith("tests: saved"))["tests: saved ".Length..].Split(", built ");
        Assert.Equal("CrewPod LowerEngine UpperTank", saved[0]);
        Assert.Equal(saved[1], saved[0]);
        Assert.Contains("tests: editor left", lines);
    }

    /// <summary>
    /// A part prefab's collider marker 2 m along the X of a node raised 5 m and turned a quarter
    /// about Z sits where the file shows it: 2 m up, 5 m forward.
    /// </summary>
    [Fact]
    public void APrefabsColliderMarkerUnderATurnedNodeTakesItsParentsPlace()
    {
        var prefab = new FileInfo(Path.Combine(Directory.CreateTempSubdirectory("prefab").FullName, "Box_Prefab.gltf"));
        File.WriteAllText(prefab.FullName, """{"asset":{"version":"2.0"},"nodes":[{"name":"Frame","translation":[0,0,5],"rotation":[0,0,0.70710678,0.70710678],"children":[1]},{"name":"_ColPrim_Box","translation":[2,0,0]}]}""");
        var set = new DORDEREN.GlbImport.PartInputSet { Stem = "Box" };
        set.PrefabGlbs.Add(prefab);

        var part = DORDEREN.GlbImport.PartAssetBundler.Build("", set).Assets.OfType<PartTemplate>().Single();
        var box = part.Components.OfType<ColliderModule.Template>().Single().Colliders.Single();
        Assert.Equal((0.0, 2.0, 5.0), (Math.Round(box.LocationAsmb.X, 4), Math.Round(box.LocationAsmb.Y, 4), Math.Round(box.LocationAsmb.Z, 4)));
    }

    /// <summary>
    /// Ctrl+E, the pod from Capsules, then the first tank from Tanks and the second engine (the
    /// lower stage's, which lifts it) from Engines, each held part dropped where the hook says it
    /// seats; Ctrl+E and CANCEL, SAVE; LAUNCH VEHICLE and the no-crew
    /// popup's CONFIRM; once the launched vehicle has stood ten seconds, the editor again with a pod,
    /// Ctrl+E and DISCARD; the game's lines until then.
    /// </summary>
    private static (List<string>, uint[], uint[], uint) BuildAndLaunch()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        if (Directory.Exists(VehicleSaves.SaveFolderPath))
            Directory.Delete(VehicleSaves.SaveFolderPath, true);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nwidth = 1280\nheight = 720\nposX = 0\nposY = 0\nmode = \"Windowed\"\nantialiasing = \"MultisampleX4\"\n\n" +
            // The costly passes off: on lavapipe slow frames stretch every step of the building.
            TestSettings.CheapGraphics +
            "[interface]\nwelcomePopup = false\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n" +
            "[console]\nonLoad = [ \"simspeed 1\" ]\n");
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        start.Environment["TESTS_ACT"] = "editor";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        var display = XOpenDisplay(0);
        bool Has(string text) { lock (lines) return lines.Any(line => line.Contains(text)); }
        string Tail() { lock (lines) return string.Join("\n", lines.TakeLast(30)); }
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Has("tests: images"), TimeSpan.FromMinutes(5)));
            var window = FindGameWindow(display, game.Id);
            // A click on the scene first takes the keyboard from whatever window holds it.
            Click(display, window, 640, 500);
            SendKey(display, window, "e", CONTROL_MASK);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: building 0 parts"), TimeSpan.FromMinutes(1)));
            Thread.Sleep(3000);
            var enclosure = Pixels(display, window, 640, 360, 9);
            var podButton = Pixels(display, window, 99, 160, 1).Single();

            Click(display, window, 99, 160);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: building 1 parts"), TimeSpan.FromMinutes(1)));
            Thread.Sleep(3000);
            var withPod = Pixels(display, window, 640, 360, 9);
            // Closer to the pod, so the parts' connectors lie well apart on the screen.
            Send(display, window, MOTION_NOTIFY, 0, 0, 700, 300);
            for (var i = 0; i < 3; i++)
                Send(display, window, BUTTON_PRESS, 4, 0, 700, 300, pause: 300);

            // The combo's rows: Capsules, Engines, Interstage, Tanks.
            Seat(display, window, lines, 210, 99, 2);
            Seat(display, window, lines, 162, 171, 3);

            // Ctrl+E over the unsaved vehicle asks first; CANCEL stays. The VEHICLE panel's SAVE row
            // writes the vehicle under its name.
            // Keys reach the editor while the pointer is over its scene.
            Send(display, window, MOTION_NOTIFY, 0, 0, 900, 250, pause: 2000);
            SendKey(display, window, "e", CONTROL_MASK);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: confirm CrewPod"), TimeSpan.FromMinutes(1)), Tail());
            Click(display, window, 683, 465);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: confirm closed"), TimeSpan.FromMinutes(1)), Tail());
            Click(display, window, 576, 554);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: saved"), TimeSpan.FromMinutes(1)), Tail());

            Click(display, window, 1162, 674);
            Thread.Sleep(3000);
            Click(display, window, 591, 424);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count(line => line.StartsWith("tests: launched")) == 10; }, TimeSpan.FromMinutes(2)));
            // The editor again, a pod from Capsules, Ctrl+E: the confirmation's DISCARD leaves.
            Click(display, window, 640, 500);
            SendKey(display, window, "e", CONTROL_MASK);
            Thread.Sleep(5000);
            Click(display, window, 207, 107);
            Click(display, window, 101, 138);
            Click(display, window, 99, 160);
            Send(display, window, MOTION_NOTIFY, 0, 0, 900, 250, pause: 3000);
            SendKey(display, window, "e", CONTROL_MASK);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count(line => line == "tests: confirm CrewPod") == 2; }, TimeSpan.FromMinutes(1)), Tail());
            Click(display, window, 789, 465);
            Assert.True(SpinWait.SpinUntil(() => Has("tests: done"), TimeSpan.FromMinutes(1)), Tail());
            lock (lines) return ([.. lines], enclosure, withPod, podButton);
        }
        finally
        {
            XCloseDisplay(display);
            if (!game.HasExited) game.Kill(true);
        }
    }

    /// <summary>
    /// The category at that row of the combo, the part button at that column, the held part moved
    /// under the pointer until the hook says where it seats, there dropped: the vehicle then has
    /// that many parts.
    /// </summary>
    private static void Seat(nint display, nint window, List<string> lines, int categoryY, int buttonX, int parts)
    {
        Click(display, window, 207, 107);
        Click(display, window, 101, categoryY);
        Click(display, window, buttonX, 160);
        int seats;
        lock (lines) seats = lines.Count(line => line.StartsWith("tests: seat at"));
        Send(display, window, MOTION_NOTIFY, 0, 0, 420, 420);
        Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count(line => line.StartsWith("tests: seat at")) > seats; }, TimeSpan.FromMinutes(1)));
        string seat;
        lock (lines) seat = lines.Last(line => line.StartsWith("tests: seat at"));
        var at = seat["tests: seat at ".Length..].Split(',').Select(int.Parse).ToArray();
        Send(display, window, MOTION_NOTIFY, 0, 0, at[0], at[1], pause: 3000);
        Click(display, window, at[0], at[1]);
        Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains($"tests: building {parts} parts"); }, TimeSpan.FromMinutes(1)));
        Send(display, window, MOTION_NOTIFY, 0, 0, 700, 600, pause: 2000);
    }

    /// <summary>A quick click, its press and release within one frame.</summary>
    private static void Click(nint display, nint window, int x, int y)
    {
        Send(display, window, MOTION_NOTIFY, 0, 0, x, y);
        Send(display, window, BUTTON_PRESS, 1, 0, x, y, flush: false);
        Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, x, y, pause: 2000);
    }

    /// <summary>The size×size pixels of the window around (x, y), or none while it is not viewable.</summary>
    private static uint[] Pixels(nint display, nint window, int x, int y, int size)
    {
        // Only a viewable window can be read; IsViewable is 2.
        if (XGetWindowAttributes(display, window, out var attributes) == 0 || attributes.MapState != 2) return [];
        var image = XGetImage(display, window, x - size / 2, y - size / 2, size, size, ~0UL, 2);
        if (image == 0) return [];
        var pixels = new uint[size * size];
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
                pixels[row * size + column] = (uint)XGetPixel(image, column, row) & 0xFFFFFF;
        XDestroyImage(image);
        return pixels;
    }
}
