/*
 * Loader with a settable id and a Load call.
 */
namespace DORDEREN;

public interface ILoader
{
    string Id { get; set; }
    void Load();
}
