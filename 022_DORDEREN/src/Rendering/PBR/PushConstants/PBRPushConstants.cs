/*
 * Reads four display settings and packs them, with one fixed bit, into a single uint that is
 * pushed as a push constant. Stars and atmosphere are set only when reflections are also on, the
 * sun bit is set only when no editor exists, and atmosphere lighting stays at its default of
 * false.
 */
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.PBR.PushConstants;

public class PBRPushConstants
{
    public void Push(CommandBuffer inCommandBuffer, VkPipelineLayout inPipelineLayout,
        VkShaderStageFlags inStage, ByteSize inOffset)
    {
        bool reflect = GameSettings.ShowReflections();
        bool stars = GameSettings.ShowStars();
        bool atmos = GameSettings.ShowAtmosphere();
        bool thinFilmInterference = GameSettings.ShowThinFilmInterference();

        var data = new Data(
            stars: reflect && stars,
            atmos: reflect && atmos,
            thinFilmInterference: thinFilmInterference,
            sun: Program.Editor is null
        );

        // Data holds only one uint, so this pushes four bytes at inOffset.
        inCommandBuffer.PushConstants(inPipelineLayout, inStage, inOffset, data);
    }

    public struct Data
    {
        /// <summary>
        /// Bit 1 is stars, 2 atmosphere, 4 thin-film interference, 8 sun and 16 atmosphere
        /// lighting; higher bits stay zero.
        /// </summary>
        private uint _starsAtmosThinFilm;

        public bool StarsEnabled
        {
            get => (_starsAtmosThinFilm & 1u) != 0;
            // Each setter clears its bit, then ORs it back in if the value is true. For example,
            // 0b0101 with AtmosphereEnabled = true gives (5 & ~2) | 2 = 7.
            set => _starsAtmosThinFilm = (_starsAtmosThinFilm & ~1u) | (value ? 1u : 0);
        }

        public bool AtmosphereEnabled
        {
            get => (_starsAtmosThinFilm & 2u) != 0;
            set => _starsAtmosThinFilm = (_starsAtmosThinFilm & ~2u) | (value ? 2u : 0);
        }

        public bool ThinFilmInterferenceEnabled
        {
            get => (_starsAtmosThinFilm & 4u) != 0;
            set => _starsAtmosThinFilm = (_starsAtmosThinFilm & ~4u) | (value ? 4u : 0);
        }

        public bool SunEnabled
        {
            get => (_starsAtmosThinFilm & 8u) != 0;
            set => _starsAtmosThinFilm = (_starsAtmosThinFilm & ~8u) | (value ? 8u : 0);
        }

        public bool AtmosphereLightingEnabled
        {
            get => (_starsAtmosThinFilm & 16u) != 0;
            set => _starsAtmosThinFilm = (_starsAtmosThinFilm & ~16u) | (value ? 16u : 0);
        }

        public Data(bool stars, bool atmos, bool thinFilmInterference, bool sun = true, bool atmosphereLighting = false)
        {
            StarsEnabled = stars;
            AtmosphereEnabled = atmos;
            ThinFilmInterferenceEnabled = thinFilmInterference;
            SunEnabled = sun;
            AtmosphereLightingEnabled = atmosphereLighting;
        }
    }
}
