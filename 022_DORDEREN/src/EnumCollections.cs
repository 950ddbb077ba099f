/*
 * Parses text such as "12.5 km" or "3 hours" into a number and a unit enum, and holds shared
 * StringEnumCollection instances for the game's settings and engine enums. The typed TryParse
 * overloads pass a unit parser to the generic TryParse, which uses a regex to split the number
 * from the unit word. A separate parser function exists for each unit family, and each handles
 * unknown units in its own way.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.Concurrency.Jobs;

namespace DORDEREN;

public static class EnumCollections
{
    /// <summary>
    /// Removes one trailing 's' so plural and singular forms match, e.g. "hours" becomes "hour".
    /// The match is case sensitive, and any unrecognized word returns TimeUnit.Undefined.
    /// </summary>
    public static TimeUnit ParseTimeUnits(string unit)
    {
        if (unit.EndsWith('s')) unit = unit[..^1];
        var ret = unit switch
        {
            "second" => TimeUnit.Seconds,
            "minute" => TimeUnit.Minutes,
            "hour" => TimeUnit.Hours,
            "day" => TimeUnit.Days,
            "week" => TimeUnit.Weeks,
            "month" => TimeUnit.Months,
            "year" => TimeUnit.Years,
            _ => TimeUnit.Undefined,
        };
        return ret;
    }
    
    public static DistanceUnit ParseDistanceUnit(string unit)
    {
        // The 's' check runs before ToLower and is case sensitive, so only a lowercase trailing s
        // is removed; "ms" becomes "m" and maps to Meters.
        if (unit.EndsWith('s')) unit = unit[..^1];
        switch (unit.ToLower())
        {
            case "meter":
            case "m":
                return DistanceUnit.Meters;
            case "km":
                return DistanceUnit.Kilometers;
            case "au":
                return DistanceUnit.AstronomicalUnits;
            case "ly":
                return DistanceUnit.LightYears;
            // Unknown units log an error and return Meters instead of failing, so TryParse still
            // returns true for them.
            default:
                DefaultCategory.Log.Error($"unknown unit '{unit}' for ParseDistanceUnit, falling back to meters");
                return DistanceUnit.Meters;
        }
    }
    
    public static bool TryParse<TValue>(string input, out TValue value, out DistanceUnit unit) where TValue : struct, IComparable<TValue>, IFormattable
    {
        return TryParse(input, out value, out unit, ParseDistanceUnit);
    }
    
    public static bool TryParse<TValue>(string input, out TValue value, out TimeUnit unit) where TValue : struct, IComparable<TValue>, IFormattable
    {
        return TryParse(input, out value, out unit, ParseTimeUnits);
    }
    
    /// <summary>
    /// The regex takes the first match anywhere in the input: digits with optional commas, an
    /// optional decimal part, optional whitespace, then a unit word that may be followed by a slash
    /// or backslash and a second word, as in "m/s". For example, "1,250.5 km" gives "1,250.5" and
    /// "km".
    /// </summary>
    public static bool TryParse<TValue, TUnit>(string input, out TValue value, out TUnit unit, Func<string, TUnit> parser) where TValue : struct, IComparable<TValue>, IFormattable where TUnit : Enum
    {
        var match = Regex.Match(input, @"([\d,]+\.?\d*)\s*([a-zA-Z]+(?:[\\/][a-zA-Z]+)?)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            DefaultCategory.Log.Error("invalid altitude format, expected NUMBER UNIT");
            value = default;
            unit = default;
            return false;
        }

        // Commas are removed and the invariant culture is used, so the dot is always the decimal
        // separator; "1,250.5" parses as 1250.5.
        if (!double.TryParse(match.Groups[1].Value.Replace(",", ""), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
        {
            value = default;
            unit = default;
            return false;
        }
        // Convert.ChangeType rounds to the nearest integer when TValue is an integer type, and it
        // throws if the number does not fit that type.
        value = (TValue)Convert.ChangeType(number, typeof(TValue));
        
        // The unit text is lowercased before it reaches the parser, so the parsers' case handling
        // only ever sees lowercase input.
        var unitText = match.Groups[2].Value.ToLower().Trim();
        if (parser != null)
        {
            unit = parser(unitText);
            return true;
        }
        
        // With no parser, Enum.Parse matches the enum member name, ignoring case, and throws on an
        // unknown name instead of returning false.
        unit = (TUnit)Enum.Parse(typeof(TUnit), unitText, true);
        return true;
    }
    
    /// <summary>
    /// Only this collection gives explicit display labels; every other collection below passes just
    /// the valueCase flag, which is false for texture formats, GLFW keys and modifiers, texture
    /// categories, camera reference frames and channel group types, and true for the rest.
    /// </summary>
    public static readonly StringEnumCollection<GameSettings.VulkanApiVersion> ApiVersions = new(
        new EnumMapping<GameSettings.VulkanApiVersion>(GameSettings.VulkanApiVersion.Vulkan_1_2, "Vulkan 1.2"),
        new EnumMapping<GameSettings.VulkanApiVersion>(GameSettings.VulkanApiVersion.Vulkan_1_3, "Vulkan 1.3")
    );

    public static readonly StringEnumCollection<GameSettings.DisplayMode> DisplayModes = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.AntiAliasing> AntiAliasingMethods = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.Tonemapper> Tonemapper = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.CloudShadows> CloudShadows = new(valueCase: true);

    public
        static readonly StringEnumCollection<DORDEREN.Rendering.Lighting.CascadedShadowSystem.Filter>
        ShadowMapFilter = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.KittenFurQuality> KittenFurQuality =
        new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.ParticleQuality> ParticleQuality = new(valueCase: true);

    public static readonly
        StringEnumCollection<GameSettings.AmbientOcclusionQuality> AmbientOcclusionQuality = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.ShadowSlots> ShadowSlots = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.OceanSimulationQuality> OceanSimulationQuality =
        new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.ExhaustQuality> ExhaustQuality = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.CloudQuality> CloudQuality = new(valueCase: true);

    public static readonly StringEnumCollection<GameSettings.MilkyWayQuality> MilkyWayQuality = new(valueCase: true);

    public static readonly StringEnumCollection<VkShaderStageFlags> ShaderStages = new(valueCase: true);

    public static readonly StringEnumCollection<JobState> ThreadWorkerStates = new(valueCase: true);

    public static readonly StringEnumCollection<ThreadPriority> ThreadPriorities = new(valueCase: true);

    public static readonly StringEnumCollection<JobSchedulerCommands.Action> ThreadActions = new(valueCase: true);

    public static readonly StringEnumCollection<DistanceUnit> DistanceUnits = new(valueCase: true);

    public static readonly StringEnumCollection<TimeUnit> TimeUnits = new(valueCase: true);

    public static readonly StringEnumCollection<VkFormat> TextureFormats = new(valueCase: false);

    public static readonly StringEnumCollection<GlfwKey> GlfwKeys = new(valueCase: false);

    public static readonly StringEnumCollection<GlfwModifier> GlfwModifiers = new(valueCase: false);

    public static readonly StringEnumCollection<GlfwMouseButton> MouseButtons = new (valueCase: true);
    public static readonly StringEnumCollection<InputAction> InputActions = new (valueCase: true);
    public static readonly StringEnumCollection<CameraMode> CameraModes = new (valueCase: true);
    public static readonly StringEnumCollection<ThrusterMapFlags> ThrusterMapFlags = new (valueCase: true);
    public static readonly StringEnumCollection<TextureCategory> TextureCategories = new (valueCase: false);
    public static readonly StringEnumCollection<CameraReferenceFrame> CameraReferenceFrames = new (valueCase: false);
    public static readonly StringEnumCollection<ChannelGroupType> ChannelGroupTypes = new (valueCase: false);
}
