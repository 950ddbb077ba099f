/*
 * Holds the camera's follow target, tidal-locking and map settings and its mode, and loads each
 * reference from a mod.
 */
namespace DORDEREN;

public class CameraData : TransformReference
{
    public AstronomicalData Following = new AstronomicalData();
    public BoolReference TidalLocking = new BoolReference();
    public BoolReference MapInverted = new BoolReference();
    public AstronomicalData MapPreviouslyControlled = new AstronomicalData();

    public CameraMode CameraMode;

    /// <summary>
    /// Validity depends only on the base, Following and TidalLocking; MapInverted,
    /// MapPreviouslyControlled and CameraMode do not affect it.
    /// </summary>
    public override bool IsValid() => base.IsValid() && Following.IsValid() && TidalLocking.IsValid();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Following.OnDataLoad(mod);
        TidalLocking.OnDataLoad(mod);
        MapInverted.OnDataLoad(mod);
        MapPreviouslyControlled.OnDataLoad(mod);
    }
}
