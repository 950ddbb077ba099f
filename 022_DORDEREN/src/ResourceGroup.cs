/*
 * Collects the parts of a PartTree whose Stage equals Number, and records whether any of their
 * module subtrees hold an engine controller, decoupler or tank. The constructor fills the cache at
 * once. ResetCache clears it and marks it stale, and the Parts getter rebuilds it on the next
 * read. The flags are only refreshed by RecacheParts, so after ResetCache they keep their old
 * values until Parts is read. Changing Number does not refresh the cache by itself.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;


namespace DORDEREN
{
    public class ResourceGroup
    {
        private List<Part> _partsCache = [];

        public bool Highlight = false;

        /// <summary>
        /// The stage number this group represents
        /// </summary>
        public int Number = 0;

        /// <summary>
        /// True if the group contains any engine parts
        /// </summary>
        public bool ContainsEngine = false;

        /// <summary>
        /// True if the group contains any decoupler parts
        /// </summary>
        public bool ContainsDecoupler = false;

        /// <summary>
        /// True if the group contains any tank parts
        /// </summary>
        public bool ContainsTank = false;

        private bool _partsCached;
        private PartTree _partTree;

        public ResourceGroup(PartTree partTree, int number)
        {
            _partTree = partTree;
            Number = number;

            RecacheParts();
        }

        public ReadOnlySpan<Part> Parts
        {
            get
            {
                if (!_partsCached)
                    RecacheParts();

                // The span views the list's own storage, so a later recache changes or invalidates
                // it; don't hold it across calls that reset the cache.
                return _partsCache.AsSpan();
            }
        }

        public void ResetCache()
        {
            _partsCache.Clear();
            _partsCached = false;
        }

        /// <summary>
        /// Recache parts function.
        /// </summary>
        public void RecacheParts()
        {
            // Flags are cleared first so a recache after parts leave this stage does not keep a
            // stale true.
            _partsCache.Clear();
            _partsCached = true;
            ContainsEngine = false;
            ContainsDecoupler = false;
            ContainsTank = false;

            foreach (var part in _partTree.Parts)
            {
                if (part.Stage != Number)
                    continue;

                _partsCache.Add(part);

                // Once a flag is true, its check is skipped for the remaining parts; each flag
                // ends as the OR over all matching parts.
                if (!ContainsEngine)
                    ContainsEngine = part.SubtreeModules.HasAny<EngineController>();
                if (!ContainsDecoupler)
                    ContainsDecoupler = part.SubtreeModules.HasAny<Decoupler>();
                if (!ContainsTank)
                    ContainsTank = part.SubtreeModules.HasAny<Tank>();
            }
        }
    }
}
