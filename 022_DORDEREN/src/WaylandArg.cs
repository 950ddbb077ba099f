/*
 * Handles the -wayland switch: on Linux it clears Program.PreferX11, elsewhere it only logs a
 * warning, and both paths return null.
 */
using Ellatix.Logging;

namespace DORDEREN;

internal class WaylandArg : CliArg
{
    public override int? Execute(string[] parameters)
    {
        if (!OperatingSystem.IsLinux())
        {
            DefaultCategory.Log.Warning("-wayland ignored: the Wayland backend is only available on Linux");
            return null;
        }
            
        Program.PreferX11 = false;
        return null;
    }
}
