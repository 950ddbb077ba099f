using System.Text;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN
{
    public class WorkerProfilerWindow : ProfilerWindowBase
    {
        public CpuProfiler[] _profilers;
        /// <summary>
        /// These start at -1, before any profiler or frame has been selected.
        /// </summary>
        private int _selectedProfilerIndex = -1;
        private int _selectedFrameIndex = -1;

        private readonly ProfilerTag _windowTag;
        public ImString ImDisplayName => _windowTag.Id;

        private bool _paused;
        private float _graphHeight = 40.0f;
        private float _summaryGraphHeight = 120.0f;
        private float[][] _allFrameTimes;
        private uint[][] _allFrameFlags;
        private float[] _avgFrameTimes;
        private float[] _maxFrameTimes;

        public WorkerProfilerWindow(string name, CpuProfiler[] profilers)
        {
            // The tag's Id doubles as the ImGui display name through ImDisplayName.
            _windowTag = new ProfilerTag(
                Encoding.UTF8.GetBytes(name), 0);

            _profilers = profilers;

            SetWindowTitle("CPU Profiler - " + name);
        }
    }
}
