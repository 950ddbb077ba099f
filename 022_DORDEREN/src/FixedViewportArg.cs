/*
 * Handles a flag by setting Program.AllowMultipleWindows to false; Execute returns null.
 */
using DORDEREN;
using System.Runtime.CompilerServices;

namespace DORDEREN;

internal class FixedViewportArg : CliArg
{
    public override int? Execute(string[] parameters)
    {
        Program.AllowMultipleWindows = false;
        return null;
    }
}
