/*
 * Base type for command-line argument handlers; each one implements Execute with its parameters.
 */
using Ellatix.Logging;
using DORDEREN;
using System.Diagnostics.CodeAnalysis;

namespace DORDEREN;

internal abstract class CliArg
{
    public abstract int? Execute(string[] parameters);
}
