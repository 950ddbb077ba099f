/*
 * Wraps a Name<AssetName> so that asset names compare by that name and convert implicitly to and
 * from string. A default or empty name counts as invalid.
 */
using System.Diagnostics.CodeAnalysis;
using Ellatix.Collections;

namespace Core;

public readonly partial struct AssetName : IEquatable<AssetName>
{
	public readonly Name<AssetName> Name;

	public AssetName()
	{
		this.Name = default;
	}
	
	public AssetName(string assetName)
	{
		this.Name = new Name<AssetName>(assetName);
	}

	public static bool operator ==(AssetName a, AssetName b) => a.Name == b.Name;
	public static bool operator !=(AssetName a, AssetName b) => a.Name != b.Name;
	public bool IsValid => !string.IsNullOrEmpty(this.Name.Value);

	public static implicit operator string(AssetName assetName) => assetName.ToString();
	public static implicit operator AssetName(string assetName) => new (assetName);
	
	/// <summary>
	/// Any other object type falls through to ValueType equality, which is false for it.
	/// </summary>
	public override bool Equals([NotNullWhen(true)] object? obj) => obj switch 
	{
		AssetName assetName => Name == assetName.Name,
		_ => base.Equals(obj),
	};
}
