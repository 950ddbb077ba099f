namespace Core;

/// <summary>The typed comparison, hash and text of an asset name, all by its <see cref="Name"/>.</summary>
public readonly partial struct AssetName
{
	public bool Equals(AssetName other) => Name == other.Name;
	public override int GetHashCode() => Name.GetHashCode();
	public override string ToString() => Name.ToString();
}
