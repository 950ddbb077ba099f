 /*
  * Reads an XML file into a library object through a serializer cached per type in
  * XmlHelper.Serializers, then hands the loaded object its mod. A missing file, an exception or a
  * null result all come back as default.
  */
 using System;
 using System.IO;
 using System.Xml.Serialization;

 namespace DORDEREN;

/// <summary>
/// Load an serialized object from disk.
/// </summary>
public static class XmlLoader
{
    /// <summary>
    /// Loads and deserializes an object to be used as a library.
    /// </summary>
    public static T? Load<T>(string filePath, Mod mod)
        where T : ILibraryData
    {
        if (!TryDeserialize<T>(filePath, out var result))
        {
            return default;
        }

        result?.OnDataLoad(mod);

        return result;
    }

    private static bool TryDeserialize<T>(string filePath, out T? result)
    {
        try
        {
            result = Deserialize<T>(filePath);

            return result != null;
        }
        catch (Exception ex)
        {
            DefaultCategory.Log.Error(ex);
        }

        result = default;
        return false;
    }

    private static T? Deserialize<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return default;
        }

        using var file = File.OpenRead(filePath);

        // A type without a cached serializer gets one built without the attribute overrides that
        // XmlHelper adds, and it is cached for later loads.
        if (!XmlHelper.Serializers.TryGetValue(typeof(T), out var serializer))
        {
            serializer = new XmlSerializer(typeof(T));
            XmlHelper.Serializers.Add(typeof(T), serializer);
        }

        var obj = serializer.Deserialize(file);

        return obj is T v ? v : default;
    }
}
