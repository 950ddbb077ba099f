namespace DORDEREN;

/// <summary>
/// A body offered as a transfer end: a vehicle, a celestial or a star. The default and a negative
/// index hold none, whose key is "N/A".
/// </summary>
public struct TransferObject(Astronomical? body) : IComboable
{
    private const string NONE_KEY = "N/A";

    /// <summary>
    /// The body at an index of the current system's list.
    /// </summary>
    public TransferObject(int index) : this(index >= 0 ? Universe.CurrentSystem?.GetIndex(index) : null) { }

    public Astronomical? Body { get; } = body;
    public string GetKey() => Body?.Id ?? NONE_KEY;
    public string GetName() => Body?.Id ?? NONE_KEY;
    public bool IsEnabled => true;
}
