namespace Tests;

/// <summary>Settings that several tests' games share.</summary>
internal static class TestSettings
{
    /// <summary>
    /// The [graphics] section with the costly render passes off: on lavapipe their slow frames hold
    /// the game's time back from real speed and take the cores its other work needs.
    /// </summary>
    public const string CheapGraphics =
        "[graphics]\nambientOcclusion = false\nlightSystemShadows = false\nvesselCascadeShadows = false\nterrainShadows = false\n" +
        "cascadedShadowMapSize = 1024\nterrainShadowMapSize = 1024\nLightAtlasShadowMapSize = 1024\nocean = false\natmosphere = false\nclouds = false\nglobalBloom = false\nthresholdBloom = false\n\n";
}
