namespace DORDEREN;

/// <summary>
/// Ages the explosion volumes and removes those whose life has run out.
/// </summary>
public class ExplosionVolumeMaintenance
{
    private readonly ExplosionVolumeStore _store;

    public ExplosionVolumeMaintenance(ExplosionVolumeStore store)
    {
        _store = store;
    }

    public void Run(ExplosionTimingProfile timing)
    {
        for (int index = _store.Count - 1; index >= 0; index--)
        {
            var volume = _store[index];
            if (volume.GetAgeSeconds(timing.Now) >= volume.LifeSeconds) _store.RemoveAt(index);
        }
    }
}
