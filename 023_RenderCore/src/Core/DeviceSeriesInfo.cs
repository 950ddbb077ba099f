/*
 * Reads the physical device's vendor and device IDs once, at construction, and turns them into
 * read-only flags. The vendor ID is compared against fixed values, and the device ID is checked
 * against tables of inclusive ranges.
 */
using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Vma;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;

namespace Core
{
    public class DeviceSeriesInfo
    {
        public readonly bool IsNvidia;
        public readonly bool IsAmd;
        public readonly bool IsAmd5000Series;
        public readonly bool IsAmd6000Series;        

        /// <summary>
        /// Both bounds are inclusive, so the range (0x7360, 0x7362) matches three IDs. An empty
        /// list gives false.
        /// </summary>
        private bool IsInRanges(int id, List<(int start, int end)> ranges)
        {
            foreach (var (start, end) in ranges)
            {
                if (id >= start && id <= end) return true;
            }
            return false;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these tables are already filled
        /// when the constructor calls IsInRanges.
        /// </summary>
        private readonly List<(int start, int end)> _amd5000DeviceIdRanges = [
            (0x7310, 0x731F),
            (0x7340, 0x734F),
            (0x7360, 0x7362),
        ];
        private readonly List<(int start, int end)> _amd6000DeviceIdRanges = [
            (0x73A0, 0x73FF),
            (0x7420, 0x743F),
        ];

        public DeviceSeriesInfo(Renderer renderer)
        {
            var physicalDeviceProperties = renderer.PhysicalDevice.GetProperties();

            IsNvidia = physicalDeviceProperties.VendorID == 0x10DE;
            IsAmd = physicalDeviceProperties.VendorID == 0x1002;
            // The range check only counts when the vendor flag is set, so a matching device ID
            // from another vendor leaves the series flags false.
            IsAmd5000Series = IsAmd && IsInRanges(physicalDeviceProperties.DeviceID, _amd5000DeviceIdRanges);
            IsAmd6000Series = IsAmd && IsInRanges(physicalDeviceProperties.DeviceID, _amd6000DeviceIdRanges);
        }
    }
}
