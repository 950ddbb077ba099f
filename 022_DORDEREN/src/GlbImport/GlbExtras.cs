using System.Buffers.Binary;
using System.Text.Json;

namespace DORDEREN.GlbImport;

/// <summary>
/// The custom (<c>extras</c>) properties a model-set author attached to nodes and materials,
/// read straight from the GLB's JSON chunk. Only ever reads the format's own <c>nodes</c> and
/// <c>materials</c> arrays, indexed to match the built asset lists.
/// </summary>
public sealed class GlbExtras
{
#pragma warning disable IDE1006 // Refers to GLB's burned-in format
    /// <summary>
    /// The first four bytes of the file, read little-endian, are compared against this to decide
    /// between GLB and bare JSON.
    /// </summary>
    private const uint GlbMagic = 0x46546C67; // 'glTF'
    private const uint JsonChunk = 0x4E4F534A; // 'JSON'
#pragma warning restore IDE1006

    /// <summary>
    /// Keyed by position in the glTF array. Only entries with a non-empty extras object are stored,
    /// so a missing key means the entry has no custom properties.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, JsonElement>> _nodes = [];
    private readonly Dictionary<int, Dictionary<string, JsonElement>> _materials = [];

    private GlbExtras()
    {
    }

    /// <summary>
    /// Reads <paramref name="filePath"/>'s custom properties. Only ever reads the format's own
    /// <c>nodes</c> and <c>materials</c> arrays; indices into the arrays match the built asset lists.
    /// </summary>
    public static GlbExtras Read(string filePath)
    {
        GlbExtras result = new();
        using JsonDocument document = JsonDocument.Parse(ReadJsonChunk(filePath));
        Collect(document.RootElement, "nodes", result._nodes);
        Collect(document.RootElement, "materials", result._materials);
        return result;
    }

    /// <summary>Custom properties on the node at <paramref name="nodeIndex"/>, or an empty set.</summary>
    public IReadOnlyDictionary<string, JsonElement> ForNode(int nodeIndex)
    {
        // Every miss returns the same shared empty instance.
        return _nodes.TryGetValue(nodeIndex, out Dictionary<string, JsonElement>? extras) ? extras : Empty;
    }

    /// <summary>Custom properties on the material at <paramref name="materialIndex"/>, or an empty set.</summary>
    public IReadOnlyDictionary<string, JsonElement> ForMaterial(int materialIndex)
    {
        return _materials.TryGetValue(materialIndex, out Dictionary<string, JsonElement>? extras) ? extras : Empty;
    }

    private static readonly Dictionary<string, JsonElement> Empty = [];

    /// <summary>
    /// Reports custom properties the builder doesn't know - a typo would otherwise silently do nothing.
    /// </summary>
    public static void CheckKeys(string setPrefix, IReadOnlyDictionary<string, JsonElement> extras,
        IReadOnlySet<string> known, string what)
    {
        foreach (string key in extras.Keys)
        {
            // Keys starting with '_' are exempt and are never reported.
            if (known.Contains(key) || key.StartsWith('_')) continue;

            // A near-miss is fatal rather than a warning, because the intended property would
            // otherwise silently not apply.
            string? suggestion = NearestKnownKey(key, known);
            if (suggestion != null)
                throw new Exception($"{what} has custom property '{key}', which looks like a misspelling of '{suggestion}'.");

            Console.WriteLine($"{setPrefix}[WARNING] {what} has unrecognised custom property '{key}', which was ignored.");
        }
    }

    /// <summary>
    /// The closest known property key when it's plausibly a misspelling, otherwise <c>null</c> - anything
    /// further would be a false positive on perfectly valid properties.
    /// </summary>
    private static string? NearestKnownKey(string key, IReadOnlySet<string> known)
    {
        foreach (string candidate in known)
        {
            // Returns the first candidate in the set's enumeration order that matches, not
            // necessarily the nearest one.
            if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase)) return candidate;
            // For example, 'colider' against 'collider' is one insertion, so it is caught as a
            // misspelling.
            if (EditDistance(key.ToLowerInvariant(), candidate.ToLowerInvariant()) <= 2) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Levenshtein distance using two rolling rows, so memory is O(b.Length). For example, "kitten"
    /// and "sitting" give 3.
    /// </summary>
    private static int EditDistance(string a, string b)
    {
        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are insertion, deletion and substitution, in that order.
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, the last computed row sits in previous. When a is empty the loop
        // never runs and the result is b.Length.
        return previous[b.Length];
    }

    /// <summary>
    /// Reads a boolean extra; tolerates it being written as 1/0, "true"/"false" or "1"/"0".
    /// </summary>
    public static bool TryGetBool(IReadOnlyDictionary<string, JsonElement> extras, string key, out bool value)
    {
        value = false;
        // An absent key returns false. A present but unreadable value throws instead.
        if (!extras.TryGetValue(key, out JsonElement element)) return false;

        switch (element.ValueKind)
        {
            case JsonValueKind.True: value = true; return true;
            case JsonValueKind.False: return true;
            // Any non-zero number counts as true, so 0.5 reads as true.
            case JsonValueKind.Number: value = element.GetDouble() != 0; return true;
            case JsonValueKind.String:
                string text = element.GetString() ?? "";
                // bool.TryParse ignores case, so "True" and "FALSE" are both accepted.
                if (bool.TryParse(text, out value)) return true;
                // Parsed with the invariant culture, so '.' is the decimal separator whatever the
                // machine's locale.
                if (double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out double asNumber))
                {
                    value = asNumber != 0;
                    return true;
                }

                break;
        }

        throw new Exception($"Custom property '{key}' is not a boolean.");
    }

    /// <summary>Reads a numeric extra.</summary>
    public static bool TryGetFloat(IReadOnlyDictionary<string, JsonElement> extras, string key, out float value)
    {
        value = 0f;
        if (!extras.TryGetValue(key, out JsonElement element)) return false;

        if (element.ValueKind == JsonValueKind.Number)
        {
            // Narrowed from double to float, so precision beyond float's range of digits is lost.
            value = (float)element.GetDouble();
            return true;
        }

        if (element.ValueKind == JsonValueKind.String && float.TryParse(element.GetString(),
            System.Globalization.CultureInfo.InvariantCulture, out value)) return true;

        throw new Exception($"Custom property '{key}' is not a number.");
    }

    /// <summary>
    /// Reads a list of floats, typed or comma separated.
    /// </summary>
    public static bool TryGetFloats(IReadOnlyDictionary<string, JsonElement> extras, string key, out float[] values)
    {
        values = [];
        if (!extras.TryGetValue(key, out JsonElement element)) return false;

        // Every array entry must be a number; quoted numbers inside an array are rejected.
        if (element.ValueKind == JsonValueKind.Array)
        {
            List<float> list = [];
            foreach (JsonElement child in element.EnumerateArray())
            {
                if (child.ValueKind != JsonValueKind.Number)
                    throw new Exception($"Custom property '{key}' contains a non-numeric entry.");

                list.Add((float)child.GetDouble());
            }

            values = list.ToArray();
            return true;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            // Empty terms are dropped, so "1,,2" gives [1, 2] and "" gives an empty array that
            // still returns true.
            string[] terms = (element.GetString() ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            float[] parsed = new float[terms.Length];
            for (int i = 0; i < terms.Length; i++)
            {
                if (!float.TryParse(terms[i], System.Globalization.CultureInfo.InvariantCulture, out parsed[i]))
                    throw new Exception($"Custom property '{key}' contains a non-numeric entry '{terms[i]}'.");
            }

            values = parsed;
            return true;
        }

        throw new Exception($"Custom property '{key}' is not a list of numbers.");
    }

    private static void Collect(JsonElement root, string arrayName, Dictionary<int, Dictionary<string, JsonElement>> into)
    {
        if (!root.TryGetProperty(arrayName, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
            return;

        // Counts every entry, including those without extras, so keys stay aligned with the glTF
        // node and material indices.
        int index = 0;
        foreach (JsonElement item in array.EnumerateArray())
        {
            if (item.TryGetProperty("extras", out JsonElement extras) && extras.ValueKind == JsonValueKind.Object)
            {
                Dictionary<string, JsonElement> table = [];
                // Clone detaches each value from the JsonDocument, which Read disposes before
                // returning. A key repeated in the JSON keeps its last value.
                foreach (JsonProperty property in extras.EnumerateObject()) table[property.Name] = property.Value.Clone();
                // An empty extras object is not stored, so lookups fall back to the shared empty
                // set.
                if (table.Count > 0) into[index] = table;
            }

            index++;
        }
    }

    /// <summary>
    /// Pulls the JSON chunk out of a GLB without parsing the whole file.
    /// </summary>
    private static byte[] ReadJsonChunk(string filePath)
    {
        byte[] bytes = File.ReadAllBytes(filePath);
        // The 12-byte GLB header holds magic, version and total length. Anything that does not
        // start with the magic is parsed whole as JSON.
        if (bytes.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != GlbMagic)
            return bytes; // Not a GLB; treat it as bare JSON.

        int offset = 12; // magic + version + length
        // Each chunk begins with an 8-byte header: length, then type.
        while (offset + 8 <= bytes.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4));
            offset += 8;

            // The chunk's bounds are checked before slicing.
            if (offset + length > bytes.Length) throw new Exception($"'{Path.GetFileName(filePath)}' has a truncated GLB chunk.");
            if (type == JsonChunk) return bytes[offset..(offset + length)];

            offset += length;
        }

        throw new Exception($"'{Path.GetFileName(filePath)}' has no GLB JSON chunk.");
    }
}
