using System.IO;
using CommunityToolkit.HighPerformance;
using Ellatix.Collections;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Monitor.Common;
using Ellatix.Monitor.Logging;
using Ellatix.VulkanApi;
using DORDEREN.Networking;
using DORDEREN.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// The start: the crash monitor and the logs, the command line, the settings, the window, the
/// renderer, the UI, audio, the mods and the game's load, then the frame loop until the window
/// closes. The first screen is the start configuration popup when the settings ask for it; the
/// system it chooses starts once it closes.
/// </summary>
public partial class Program
{
    /// <summary>The command line options; an option's parameters are the words after it.</summary>
    private static readonly Dictionary<string, CliArg> CliArgs = new()
    {
        ["-force-x11"] = new ForceX11Arg(),
        ["-wayland"] = new WaylandArg(),
        ["-fixed-viewport"] = new FixedViewportArg(),
        ["-build-info"] = new BuildInfoArg(),
    };

    /// <summary>The popup shown before the system starts; the game starts once it closes.</summary>
    private static Popup? _startPopup;

    /// <summary>Made once the mods' shaders are loaded; each frame, while [graphics] HotShaders is on, it recompiles the changed ones.</summary>
    private static AssetReloader.ShaderReloader? _shaderReloader;

    public static int Main(string[] inArgs)
    {
        Directory.CreateDirectory(Constants.LogsFolderPath);
        using var monitor = new Ellatix.Monitor.Monitor(Path.Combine(Constants.LogsFolderPath, "monitor.log"));
        MonitorLogger.LogFormatter = DORDERENLogFormatter.MonitorLogFormatter;
        monitor.AddLogger(new LoggerOptions { LogFilePath = Path.Combine(Constants.LogsFolderPath, "DORDEREN.log"), MaxArchives = 10 });
        monitor.AddCollector(new CollectorOptions { DumpPath = Constants.CrashDumpFolderPath, LastChance = DumpType.Mini, KeepCount = 10 });

        using var loggerFactory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Debug)
            .AddProvider(monitor.LogProvider)
            .AddProvider(ConsoleWindow)
            .AddConsole(options => options.FormatterName = "DORDERENFormatter")
            .AddConsoleFormatter<DORDERENLogFormatter, ConsoleFormatterOptions>());
        LogCategory.Factory = loggerFactory;
        // Stopping the monitor's helper logs, so the monitor stops before the factory goes (and
        // again, doing nothing, as the using above ends).
        using var monitorBeforeLogs = monitor;

        for (var i = 0; i < inArgs.Length; i++)
        {
            if (!CliArgs.TryGetValue(inArgs[i], out var option))
            {
                DefaultCategory.Log.Warning($"unknown option '{inArgs[i]}'");
                continue;
            }

            var parameters = inArgs.Skip(i + 1).TakeWhile(arg => !arg.StartsWith('-')).ToArray();
            i += parameters.Length;
            if (option.Execute(parameters) is { } exitCode)
                return exitCode;
        }

        DORDEREN.Input.OnApplicationStart();
        Languages.OnApplicationStart();
        GameSettings.OnApplicationStart();
        GameSettings.LoadFromFile();

        using var program = new Program(inArgs);
        program.Start();
        return program.Run();
    }

    private void Start()
    {
        if (OperatingSystem.IsLinux() && PreferX11)
            ForceX11Arg.Apply();
        if (!Glfw.Init())
            throw new InvalidOperationException("GLFW failed to initialise");
        Glfw.JoystickCallback += DORDEREN.Input.JoystickEvent;

        var settings = GameSettings.Current;
        Glfw.DefaultWindowHints();
        Glfw.WindowHint(GlfwWindowHint.ClientApi, GlfwConstants.NoApi);
        // The settings have no size before the first run: the window opens at the monitor's.
        var videoMode = Glfw.PrimaryMonitor.VideoMode;
        var size = settings.ScreenWidth > 0 && settings.ScreenHeight > 0 ? new int2(settings.ScreenWidth, settings.ScreenHeight) : new int2(videoMode.Width, videoMode.Height);
        _window = Glfw.CreateWindow(new GlfwWindow.CreateInfo { Title = Constants.APP_NAME_FULL, Size = size });
        GameSettings.PopulateSupportedResolutions(_window);
        settings.ApplyTo(_window);
        _window.OnSize += (window, newSize) =>
        {
            if (window.IsWindowed) GameSettings.Current.UpdateScreenSize(newSize.X, newSize.Y);
        };

        _renderer = new Core.Renderer(_window, VkFormat.D32Sfloat, GameSettings.GetPresentMode(), VkUtils.ApiVersion);
        Profiler.Gpu.Init(_renderer.Device, _renderer.PhysicalDevice, _renderer.MaxFramesInFlight);
        Profiler.Vram.Init(_renderer);
        ShaderModuleUtils.Init(VkUtils.ApiVersion, _renderer.RayQueriesSupported);
        GameSettings.PlatformOverrides();
        MainPass = new SwapchainPassState
        {
            Pass = _renderer.MainRenderPass,
            ClearValues = new NativeList<VkClearValue>([new VkClearValue { Color = new VkClearColorValue { Float32 = Color.Black.AsFloat4 } }]),
        };

        ImGui.CreateContext();
        ImPlot.CreateContext();
        ImGuiBackend.Initialize(_window, _renderer);
        FontManager.Initialize(_renderer.Device);

        StartTerminal();

        GameAudio.Initialize();
        ModLibrary.ReadManifest();
        ModLibrary.ConfirmNewMods();
        ModLibrary.LoadMods();
        ModLibrary.PrepareMods();
        VersionHistory.Initialize();
        ResourceGroupsPanel.Initialize();

        // Without the start popup, the system last played (or the first offered) loads alone.
        if (!GameSettings.ShowSystemSelection())
            SystemLibrary.Default = SelectSystem.Systems.Find(system => system.Id == GameSettings.Current.System.LastSystemId) ?? SelectSystem.Systems[0];
        LoadGame();
        _shaderReloader = new AssetReloader.ShaderReloader();
        VkPushConstantRange compositeRange = new() { StageFlags = VkShaderStageFlags.Fragment, Size = ByteSize.Of<CompositeData>() };
        _screenshotCapture = new ScreenshotCapture(_renderer, [ModLibrary.Get<ShaderReference>("FullScreenTriangleVert")!, ModLibrary.Get<ShaderReference>("CompositeFrag")!],
            LinearClampedSampler, compositeRange);
        VehicleSaves.OnApplicationStart();
        GameSaves.OnApplicationStart();
        LayoutSaves.OnApplicationStart();
        LayoutSaves.ApplyStartupDefault();
        TerminalInterface.Execute(GameSettings.Current.Console.OnBoot.AsSpan());
        if (VersionInfo.AllowUpdateCheck())
            VersionInfo.CheckOnLaunch();
        if (GameSettings.ShowSystemSelection())
            _startPopup = ConfigOnStartPopup.Create();
        else
            StartGame();
    }

    /// <summary>The terminal with every command the game offers; the console's submitted lines run on it.</summary>
    public void StartTerminal()
    {
        TerminalInterface = new TerminalInterface();
        ConsoleWindow.Submitted += line => TerminalInterface.Execute(line);
        GameSettings.ApplyTo(ConsoleWindow);
        Universe.RegisterCommands(this);
        JobSchedulerCommands.RegisterCommands(this);
        DefaultVehicleSaves.RegisterCommands(this);
        Languages.RegisterCommands(this);
        SystemLibrary.RegisterCommands(this);
        TerminalCommands.RegisterCommands(this);
        GameSaves.RegisterCommands(this);
        VehicleSaves.RegisterCommands(this);
    }

    public override void Dispose()
    {
        _renderer?.Device.WaitIdle();
        RetiredResourceQueue.ForceFlush();
        SafeDisposeBufferWrapper.ForceDisposeQueuedBuffers();
        ImGuiBackend.Shutdown();
        ImPlot.DestroyContext();
        ImGui.DestroyContext();
        Network.Shutdown();
        if (GameAudio.System.IsNotNull()) GameAudio.Shutdown();
        MainPass?.Dispose();
        _renderer?.Dispose();
        _window?.Dispose();
        Glfw.Terminate();
    }
}
