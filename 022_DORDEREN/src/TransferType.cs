namespace DORDEREN;

/// <summary>
/// A kind of transfer the planner offers, by key and shown name.
/// </summary>
public class TransferType(string key, string name) : IComboable
{
    public string GetKey() => key;
    public string GetName() => name;
    public bool IsEnabled => true;
}
