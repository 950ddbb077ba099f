/*
 * Manages named assets of one ref type: query, fetch, load now or asynchronously with success and
 * error callbacks, and dispose all; covariant in T.
 */
namespace DORDEREN;

public interface IAssetManager<out T> where T : LoadedAssetRef
{
    bool IsLoaded(Core.AssetName name);
    T TryGet(Core.AssetName name);
    T GetOrLoad(Core.AssetName name);
    void LoadAsync(Core.AssetName name, Action<T> onLoaded, Action<Exception> onError = null);
    void DisposeAll();
}
