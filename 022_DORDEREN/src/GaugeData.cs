using System.Collections.Generic;

namespace DORDEREN
{
    public abstract class GaugeData
    {
        /// <summary>
        /// Sources are never removed, and a source registered twice is animated twice.
        /// </summary>
        private static List<GaugeData> _registeredDataSources = new List<GaugeData>();

        /// <summary>
        /// Updates all registered data sources.
        /// </summary>
        /// <param name="dt">Delta time.</param>
        public static void AnimateAll(double dt)
        {
            // Calling Register from inside Animate changes the list during enumeration, and
            // List<T> throws.
            foreach (var source in _registeredDataSources)
            {
                source.Animate(dt);
            }
        }

        /// <summary>
        /// Registers a new data source to be updated.
        /// </summary>
        public static void Register(GaugeData dataSource)
        {
            _registeredDataSources.Add(dataSource);
        }

        public abstract void Animate(double dt);
    }
}
