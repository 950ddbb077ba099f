/*
 * Caches loaded assets by name and lets only one thread build a given name at a time. GetOrLoad
 * claims a per-name flag in LoadingAssetMap, calls the subclass's CreateAsset, stores the result
 * in AssetMap and clears the flag. Other callers for that name poll until the asset appears or the
 * flag disappears. LoadedAssetRef gives each asset a dispose-once guard, LoadAsync runs GetOrLoad
 * on a worker, and DisposeAll disposes and empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Core;

namespace DORDEREN;

public abstract class LoadedAssetRef : IAssetRef, IDisposable
{
    /// <summary>
    /// Any value above zero marks the asset disposed; the atomic increment below lets exactly one
    /// of several concurrent Dispose callers reach Destroy.
    /// </summary>
    private int _disposeCount = 0;
    public AssetName Id { get; protected set; }
    public bool IsDisposed => _disposeCount > 0;
    public bool IsValid => !IsDisposed;

    /// <summary>
    /// Lets a reference stand in a condition: it tests true only when non-null and not yet
    /// disposed.
    /// </summary>
    public static bool operator true(LoadedAssetRef x) => x != null && !x.IsDisposed;
    public static bool operator false(LoadedAssetRef x) => x != null && x.IsDisposed;

    protected LoadedAssetRef()
    {
    }

    protected virtual void Destroy()
    {
    }

    public void Dispose()
    {
        // Only allow the first call.
        if (Interlocked.Increment(ref _disposeCount) != 1)
        {
            return;
        }

        GC.SuppressFinalize(this);
        Destroy();
    }
}

/// <summary>
/// Asset Reference Manager 
/// </summary>
public abstract class AssetManager<T> : IAssetManager<T>
    where T : LoadedAssetRef
{
    protected ConcurrentDictionary<AssetName, T> AssetMap;
    protected ConcurrentDictionary<AssetName, bool> LoadingAssetMap;
 

    public AssetManager(int capacity = 1024)
    {
        var processorCount = Environment.ProcessorCount;
        // For example, eight processors give a concurrency level of 16; capacity sets the initial
        // size of both maps.
        var concurrencyLevel = processorCount * 2;

        AssetMap = new ConcurrentDictionary<AssetName, T>(concurrencyLevel, capacity);
        LoadingAssetMap = new ConcurrentDictionary<AssetName, bool>(concurrencyLevel, capacity);
    }

    /// <summary>
    ///     Must check if the asset is loaded before calling GetOrLoad() to ensure the asset is not in the middle of loading.
    /// </summary>
    public bool IsLoaded(AssetName name)
    {
        if (!AssetMap.TryGetValue(name, out var asset)) return false;

        // A disposed asset still sitting in the map counts as not loaded.
        return asset.IsValid;
    }

    public bool TryAdd(T asset)
    {
        return AssetMap.TryAdd(asset.Id, asset);
    }

    public T TryGet(AssetName name)
    {
        if (!AssetMap.TryGetValue(name, out var asset)) return default;

        return asset;
    }

    public T GetOrLoad(AssetName name)
    {
        if (AssetMap.TryGetValue(name, out var asset)) return asset;

        // Avoid multiple threads loading the same asset at the same time.
        if (LoadingAssetMap.TryAdd(name, true))
        {
            try
            {
                // Another thread may have finished loading before the flag was set.
                if (AssetMap.TryGetValue(name, out asset)) return asset;

                var loadedAsset = CreateAsset(name);

                if (!AssetMap.TryAdd(name, loadedAsset))
                    if (!AssetMap.TryUpdate(name, loadedAsset, asset!))
                        throw new Exception("Threading issue: Failed to add asset to map");

                return loadedAsset;
            }
            catch (Exception ex)
            {
                // CreateAsset failures are wrapped here, and the finally block still clears the
                // flag, so waiting threads stop polling and throw.
                throw new Exception("Failed to load asset", ex);
            }
            finally
            {
                LoadingAssetMap.TryRemove(name, out _);
            }
        }

        // Wait for other thread to complete loading the asset.
        while (!AssetMap.ContainsKey(name))
        {
            // A missing flag with no stored asset means the loading thread failed, so this thread
            // throws instead of waiting forever.
            if (!LoadingAssetMap.ContainsKey(name))
                throw new Exception("Asset loading error - asset was not loaded");

            // Spin :(
            Thread.Sleep(1);
        }

        if(AssetMap.TryGetValue(name, out asset)) return asset;
        
        throw new Exception("Failed to load or retrieve asset");
    }

    protected abstract T CreateAsset(AssetName name);

    public void LoadAsync(AssetName name, Action<T> onLoaded, Action<Exception> onError = null)
    {
        // Run the loading task on a background worker thread
        Task.Run(() =>
        {
            try
            {
                var asset = GetOrLoad(name);
                // The callback runs on the worker thread; if it throws, onError receives that
                // exception too.
                onLoaded(asset);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        });
    }

    public void DisposeAll()
    {
        // Each asset is disposed before the map is cleared, so references handed out earlier
        // report IsValid as false.
        foreach (var asset in AssetMap.Values) asset.Dispose();

        AssetMap.Clear();
    }
}
