/*
 * Each icon property calls EnsureLoaded, so the first read of any of them loads all four textures
 * from ModLibrary and registers each with ImGui. A texture is bound with
 * Program.LinearClampedSampler only when registering left it without an ImGui reference.
 */
namespace DORDEREN
{
    /// <summary>
    /// Lazily loaded texture handles for the staging UI, bound to ImGui
    /// with linear-clamped sampling.
    /// </summary>
    public static class StagingIcons
    {
        private static bool _loaded;
        private static TextureReference? _liquidEngine;
        private static TextureReference? _decoupleH;
        private static TextureReference? _decoupleV;
        private static TextureReference? _solidEngine;

        public static TextureReference LiquidEngine { get { EnsureLoaded(); return _liquidEngine!; } }
        public static TextureReference DecoupleH   { get { EnsureLoaded(); return _decoupleH!; } }
        public static TextureReference DecoupleV   { get { EnsureLoaded(); return _decoupleV!; } }
        public static TextureReference SolidEngine { get { EnsureLoaded(); return _solidEngine!; } }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before loading, so the loads are never attempted again, even if one
            // of them throws.
            _loaded = true;
            _liquidEngine = Load("IconLiquidEngine");
            _decoupleH    = Load("IconDecoupleH");
            _decoupleV    = Load("IconDecoupleV");
            _solidEngine  = Load("IconSolidEngine");
        }

        private static TextureReference Load(string id)
        {
            var t = ModLibrary.Get<TextureReference>(id);
            t.AddToImgui();
            // Binding happens only when AddToImgui did not already produce an ImGui texture
            // reference.
            if (t.ImguiTextureRef is null)
                t.BindToImgui(Program.LinearClampedSampler);
            return t;
        }
    }
}
