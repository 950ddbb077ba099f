namespace DORDEREN;

/// <summary>
/// Viewport-type defaults shared by every viewport.
/// </summary>
public static class ViewportPresets
{
    /// <summary>
    /// This is the only preset with audio, shadows, raytracing and selection. The other presets
    /// leave these out.
    /// </summary>
    public const ViewportOptionFlags MAIN_GAME = ViewportOptionFlags.HasUi | ViewportOptionFlags.HasInput | ViewportOptionFlags.HasAudio
                                               | ViewportOptionFlags.RenderGizmos | ViewportOptionFlags.RenderOrbitLines | ViewportOptionFlags.RenderWorldUi
                                               | ViewportOptionFlags.UseShadows | ViewportOptionFlags.UseRaytracing
                                               | ViewportOptionFlags.RenderStars | ViewportOptionFlags.RenderAtmosphere
                                               | ViewportOptionFlags.RenderVehicles | ViewportOptionFlags.RenderPartModels
                                               | ViewportOptionFlags.AllowSelection
                                               | ViewportOptionFlags.RenderTerrain | ViewportOptionFlags.RenderClouds;

    // A non-primary game viewport: UI and input, no audio, shadows, raytracing or selection.
    public const ViewportOptionFlags SECONDARY_GAME = ViewportOptionFlags.HasUi | ViewportOptionFlags.HasInput
                                                    | ViewportOptionFlags.RenderGizmos | ViewportOptionFlags.RenderOrbitLines | ViewportOptionFlags.RenderWorldUi
                                                    | ViewportOptionFlags.RenderStars | ViewportOptionFlags.RenderAtmosphere
                                                    | ViewportOptionFlags.RenderVehicles | ViewportOptionFlags.RenderPartModels
                                                    | ViewportOptionFlags.RenderTerrain | ViewportOptionFlags.RenderClouds;

    // The part-editor thumbnail: models only, no UI, input, shadows, or raytracing.
    public const ViewportOptionFlags PART_THUMBNAIL = ViewportOptionFlags.RenderPartModels;

    // A character portrait viewport: vehicles and part models only, no UI,
    // input, shadows, or raytracing.
    public const ViewportOptionFlags CHARACTER_PORTRAIT = ViewportOptionFlags.RenderVehicles | ViewportOptionFlags.RenderPartModels;

    /// <summary>
    /// Called from the ViewportBase constructor for every viewport. A new ViewportType falls to
    /// Forward unless it gets its own case here.
    /// </summary>
    public static ViewportLightMode LightModeFor(ViewportType inType) => inType switch
    {
        // The main scene view uses the clustered light list.
        ViewportType.Main => ViewportLightMode.Clustered,

        // The part thumbnail uses no light mode.
        ViewportType.PartThumbnail => ViewportLightMode.None,

        // Everything else uses forward lighting.
        _ => ViewportLightMode.Forward,
    };
}
