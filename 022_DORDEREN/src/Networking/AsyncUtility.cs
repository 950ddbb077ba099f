/*
 * Links a caller's cancellation token with a timeout, so the returned source cancels on whichever
 * comes first.
 */
using System;
using System.Threading;

namespace DORDEREN.Networking;

public static class AsyncUtility
{
    public static CancellationTokenSource AddTimeoutTokenSource(CancellationToken token, int millisecondTimeout)
    {
        var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(millisecondTimeout));
        return CancellationTokenSource.CreateLinkedTokenSource(token, timeoutTokenSource.Token);
    }
}
