/*
 * Listable library entry with an id, its hash, a reference check and a Mod data-load hook.
 */
namespace DORDEREN;

public interface ILibraryData : IListable
{
    string Id { get; }
    bool IsReference();
    KeyHash Hash { get; }
    void OnDataLoad(Mod mod);
}
