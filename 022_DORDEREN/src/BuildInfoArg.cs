/*
 * Passes the first two parameters to BuildInfo.GenerateBuildInfo, then returns 0.
 */
using DORDEREN;

namespace DORDEREN;

internal class BuildInfoArg : CliArg
{
    public override int? Execute(string[] parameters)
    {
        BuildInfo.GenerateBuildInfo(parameters[0], parameters[1]);
        return 0;
    }
}
