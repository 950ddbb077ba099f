namespace DORDEREN;

/// <summary>
/// The game's load, behind the loading screen: the mods' assets, their upload to the device.
/// </summary>
public partial class Program
{
    private void LoadGame()
    {
        _ = new Loading();
        ModLibrary.LoadAssets();
        ModLibrary.BindAssets(_renderer);
    }
}
