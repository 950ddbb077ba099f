using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ellatix.Logging;

namespace DORDEREN.AssetReloader;

public partial class ShaderReloader
{
    private const int RETRY_INTERVAL_MS = 50;

    /// <summary>
    /// An editor may still hold a changed file open, so the operation is retried until it runs
    /// without an IO error or timeOutMs passes; then errorMessage is logged and false returned.
    /// </summary>
    private static bool TryFileOperationUntilTimeout(Action operation, int timeOutMs, string errorMessage)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                operation();
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (watch.ElapsedMilliseconds >= timeOutMs)
                {
                    DefaultCategory.Log.Error($"{errorMessage}: {exception.Message}");
                    return false;
                }

                Thread.Sleep(RETRY_INTERVAL_MS);
            }
        }
    }
}
