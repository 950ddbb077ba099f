/*
 * Switches the GC to sustained low-latency mode for a using block and restores the prior mode on
 * Dispose.
 */
using System.Runtime;

namespace DORDEREN;

public readonly ref struct GcSustainedLowLatencyScope
{
    private readonly GCLatencyMode _previousMode;

    public GcSustainedLowLatencyScope()
    {
        _previousMode = GCSettings.LatencyMode;
        // An active no-GC region is left alone, and Dispose then skips the restore as well.
        if (_previousMode == GCLatencyMode.NoGCRegion)
        {
            return;
        }
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
    }

    public void Dispose()
    {
        if (_previousMode != GCLatencyMode.NoGCRegion)
        {
            GCSettings.LatencyMode = _previousMode;
        }
    }
}
