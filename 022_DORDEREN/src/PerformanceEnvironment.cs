/*
 * Environment for performance figures: vacuum or atmospheric.
 */
namespace DORDEREN;

public enum PerformanceEnvironment
{
    Vacuum,
    Atmospheric
}
