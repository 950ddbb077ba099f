namespace DORDEREN;

using Ellatix.Concurrency.Jobs;
using System;
using System.Text.RegularExpressions;

// ReSharper disable InconsistentNaming

// ReSharper disable once InconsistentNaming
public static class ExtensionMethods
{
    public static string ToProper(this string value)
    {
        // Inserts a space before every capital except the first char. "FooBar" becomes "Foo Bar",
        // and "ABC" becomes "A B C".
        return Regex.Replace(value, "(?!^)[A-Z]", " $0");
    }
    
    /// <summary>
    /// True only when every runner is Idle. A scheduler with no runners counts as ready.
    /// </summary>
    public static bool IsReady(this JobScheduler scheduler)
    {
        var runners = scheduler.GetRunners();
        foreach (ref readonly var runner in runners)
        {
            if (runner.State != JobState.Idle)
                return false;
        }

        return true;
    }

    public static void SetPriority(this JobScheduler scheduler, System.Threading.ThreadPriority priority)
    {
        var runners = scheduler.GetRunners();
        foreach (ref readonly var runner in runners)
            runner.ThreadPriority = priority;
    }
}
