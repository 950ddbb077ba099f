/*
 * Reference to an asset by AssetName, with a validity flag.
 */
namespace DORDEREN;

public interface IAssetRef
{
    Core.AssetName Id { get; }
    bool IsValid { get; }
}
