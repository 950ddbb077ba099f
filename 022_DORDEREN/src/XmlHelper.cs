using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Hosts the cache of XML serializers.
/// </summary>
/// <remarks>
/// Implements a cache of <see cref="XmlSerializer"/>s and allows for the serialization of objects without
/// emitting NaN 32 bit floats, which python-eve's XML parser fails to handle.
/// </remarks>
public static class XmlHelper
{
    /// <summary>
    /// Builds the overrides once, before any serializer is created, so that the cached AssetBundle
    /// serializer knows every concrete component type.
    /// </summary>
    static XmlHelper()
    {
        Serializers = new Dictionary<Type, XmlSerializer>();

        AttributeOverrides = new XmlAttributeOverrides();
        // The base type itself is left out; only concrete subclasses get an element name.
        var saveDataTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t != typeof(ModuleBase.SaveDataBase) && typeof(ModuleBase.SaveDataBase).IsAssignableFrom(t));

        var savedComponentAttributes = new XmlAttributes();
        var saveDataArray = saveDataTypes.ToArray();
        foreach (var type in saveDataArray)
        {
            var xmlTypeAttr = type.GetCustomAttribute<XmlTypeAttribute>();
            // The element name comes from XmlType when it is present, otherwise from the class
            // name; two subclasses with the same name cannot be told apart in the XML.
            var xmlElementAttr = new XmlElementAttribute(xmlTypeAttr?.TypeName ?? type.Name, type);
            savedComponentAttributes.XmlElements.Add(xmlElementAttr);
        }

        AttributeOverrides.Add(typeof(PartInstance), nameof(PartInstance.Components), savedComponentAttributes);

        var templateDataTypes =
            Assembly.GetExecutingAssembly().GetTypes().Where(t => t != typeof(ModuleBase.TemplateDataBase) && typeof(ModuleBase.TemplateDataBase).IsAssignableFrom(t));
        var templateComponentAttributes = new XmlAttributes();
        var templateDataArray = templateDataTypes.ToArray();
        foreach (var type in templateDataArray)
        {
            var xmlTypeAttr = type.GetCustomAttribute<XmlTypeAttribute>();
            var xmlElementAttr = new XmlElementAttribute(xmlTypeAttr?.TypeName ?? type.Name, type);
            templateComponentAttributes.XmlElements.Add(xmlElementAttr);
        }

        AttributeOverrides.Add(typeof(PartTemplate), nameof(PartTemplate.Components), templateComponentAttributes);

        // Serializers built with overrides are not reused by the framework, so this one is created
        // once and kept in the cache.
        var assetBundleSerializer = new XmlSerializer(typeof(AssetBundle), AttributeOverrides);
        Serializers.Add(typeof(AssetBundle), assetBundleSerializer);
    }

    public static Dictionary<Type, XmlSerializer> Serializers;

    public static XmlAttributeOverrides AttributeOverrides;

    /// <summary>
    /// Serialize an object using a <see cref="XmlSerializer"/>.
    /// </summary>
    /// <param name="serializer">A <see cref="XmlSerializer"/>.</param>
    /// <param name="obj">Object to serialize.</param>
    /// <param name="filePath">File path to write serialized object to.</param>
    /// <typeparam name="T">Any serializable object.</typeparam>
    public static void SerializeWithoutNaN<T>(XmlSerializer serializer, T obj, string filePath)
        where T : class
    {
        // The using declarations dispose in reverse order, flushing the filtering writer and the
        // XML writer before the file is closed.
        using var sw = new StreamWriter(filePath);
        var xmlWriterSettings = new XmlWriterSettings
        {
            Indent = true,
        };

        using var xw = XmlWriter.Create(sw, xmlWriterSettings);
        using var filteringXw = new NaNFilteringXmlWriter(xw);

        serializer.Serialize(filteringXw, obj);
    }

    /// <summary>
    /// Serialize using a <see cref="XmlSerializer"/>.
    /// </summary>
    /// <param name="serializer">A <see cref="XmlSerializer"/>.</param>
    /// <param name="obj">Object to serialize.</param>
    /// <param name="stream">Stream to write serialized object.</param>
    /// <typeparam name="T">Any serializable object.</typeparam>
    /// <returns>A <see cref="ReadOnlySpan{T}"/> of serialized bytes.</returns>
    public static ReadOnlySpan<byte> SerializeWithoutNaN<T>(XmlSerializer serializer, T obj, MemoryStream stream, bool indent = false)
        where T : class
    {
        // leaveOpen keeps the caller's MemoryStream usable after the writer is disposed; a null
        // encoding and a buffer size of -1 select the StreamWriter defaults.
        using (var sw = new StreamWriter(stream, encoding: null, bufferSize: -1, leaveOpen: true))
        {
            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = indent,
            };

            // The writers are closed before Length is read, so every buffered byte is already in
            // the stream.
            using (var xw = XmlWriter.Create(sw, xmlWriterSettings))
            using (var filteringXw = new NaNFilteringXmlWriter(xw))
            {
                serializer.Serialize(filteringXw, obj);
            }
        }

        // The span starts at zero, so it includes any bytes already in the stream, and it points
        // into the stream's own buffer until the stream is written again.
        return stream.GetBuffer().AsSpan(0, (int)stream.Length);
    }
}
