/*
 * Item exposing a string key, a name and an enabled flag.
 */
namespace DORDEREN;

public interface IComboable
{
    public string GetKey();
    public string GetName();
    public bool IsEnabled { get; }
}
