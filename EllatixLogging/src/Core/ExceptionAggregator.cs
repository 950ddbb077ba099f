using System.Collections.Concurrent;

namespace Ellatix.Core.Logging;

/// <summary>
/// Holds exceptions caught where they may not be thrown (native callbacks), until a caller on a
/// managed thread throws them with <see cref="CheckExceptions"/>.
/// </summary>
public sealed class ExceptionAggregator
{
    private readonly ConcurrentQueue<Exception> _exceptions = new();

    public void Push(string message, Exception exception) => _exceptions.Enqueue(new Exception(message, exception));

    /// <summary>Throws every exception pushed since the last check, if any, as one.</summary>
    public void CheckExceptions()
    {
        if (_exceptions.IsEmpty)
            return;

        var exceptions = new List<Exception>();
        while (_exceptions.TryDequeue(out var exception))
            exceptions.Add(exception);
        throw new AggregateException(exceptions);
    }
}
