/*
 * Describes one language resource file for a locale and merges it into the shared language table
 * when it loads. Equality and hashing use only Hash, and sorting uses DisplayName. DoLoad requires
 * Mod and LocalPath, runs OnDataLoad, derives DisplayName from Locale, then passes itself to
 * Languages.AddOrAppend and ModLibrary.Register. An XmlException from those two calls is logged
 * with its line and position; other exceptions propagate.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace DORDEREN;

public class LanguageFileReference : FileReference, IEquatable<LanguageFileReference>, IComboable, IComparable<LanguageFileReference>, IListable
{
    [XmlIgnore] public string DisplayName = string.Empty;


    [XmlAttribute("Locale")] public string Locale = string.Empty;

    public override int GetHashCode() => HashCode.Combine(Hash);

    public bool Equals(LanguageFileReference other)
    {
        return Hash == other?.Hash;
    }

    public string GetKey() => Id;
    public string GetName() => DisplayName;
    public bool IsEnabled { get; }

    public int CompareTo(LanguageFileReference other)
    {
        if (ReferenceEquals(this, other)) return 0;
        // A null other sorts first (returns 1), and names are compared by ordinal, so case affects
        // order.
        return ReferenceEquals(null, other) ? 1 : string.Compare(DisplayName, other.DisplayName, StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as LanguageFileReference);
    }

    public static bool operator ==(LanguageFileReference left, LanguageFileReference right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
    public static bool operator !=(LanguageFileReference left, LanguageFileReference right) => !(left == right);

    internal override void DoLoad()
    {
        if (Mod == null)
            throw new NullReferenceException($"Mod is null for mesh {ModPath}");
        if (string.IsNullOrEmpty(LocalPath))
            throw new NullReferenceException($"LocalPath is null or empty for mesh in '{Mod}'");
        OnDataLoad(Mod);
        // This must run before AddOrAppend, because a new Language copies DisplayName from this
        // reference; an unknown locale makes GetCultureInfo throw here, outside the try.
        DisplayName = CultureInfo.GetCultureInfo(Locale).DisplayName;

        try
        {
            Languages.AddOrAppend(this);
            ModLibrary.Register(this);
        }
        catch (XmlException exception)
        {
            Log.Error($"error with language file '{ModPath}' at l:{exception.LineNumber} p:{exception.LinePosition}");
        }
    }
}
