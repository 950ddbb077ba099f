
namespace Ellatix.TextureApi;

public static partial class TextureLoader
{
    public class LoadDiagnostics
    {
        /// <summary>
        /// Enables the tracing of texture loads, which records the call chain of functions that led to the loading as
        /// well as the underlying pointers. This can be retrieved with <see cref="GetCurrentTracedLoads"/>
        /// </summary>
        public void EnableLoadTracing(bool enableTracking)
        {
            // Turning tracing off clears all recorded loads, so turning it back on starts from an
            // empty set.
            _isTracingEnabled = enableTracking;
            if (!_isTracingEnabled) _resourceTracker.Reset();
        }

        /// <summary>
        /// Gets the collection of current loads that are being traced. The call stack will contain at most
        /// <paramref name="stackFrameCount"/> stack frames.
        /// </summary>
        public IReadOnlyCollection<LoadTrace> GetCurrentTracedLoads(int stackFrameCount = DefaultFriendlyStackFrameCount) =>
            [.. _resourceTracker.CurrentResources().Select(entry => new LoadTrace
            {
                Instance = entry.Instance,
                FriendlyStackTrace = entry.StackTrace.FriendlyStackTraceStrings(stackFrameCount),
            })];

        public LoadDiagnostics()
        {
            _isTracingEnabled = false;
            _resourceTracker = new ResourceTracker<ITexture>();
        }

        /// <summary>
        /// Loads made while tracing is off are never recorded.
        /// </summary>
        internal void Track(ITexture texture)
        {
            if (_isTracingEnabled) _resourceTracker.Track(texture);
        }

        /// <summary>
        /// A texture loaded while tracing was off and unloaded after it was turned on is not in the
        /// set, and Untrack then throws.
        /// </summary>
        internal void Untrack(ITexture texture)
        {
            if (_isTracingEnabled) _resourceTracker.Untrack(texture);
        }

        private bool _isTracingEnabled;
        private readonly ResourceTracker<ITexture> _resourceTracker;
    }

    public struct LoadTrace
    {
        public ITexture Instance;
        public IList<string> FriendlyStackTrace;
    }
}
