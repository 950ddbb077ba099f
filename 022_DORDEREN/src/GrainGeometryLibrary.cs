/*
 * Turns grain geometry templates from mod data into validated lookup tables and keeps them in a
 * library. Each template registers itself with ModLibrary during data loading. LoadAll then calls
 * Create on every registered template, indexes the results by hash and keeps a list sorted by
 * name. Create sorts the depth conditions and checks them, so that lookups can interpolate by
 * depth or, in reverse, by port area.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.Logging;

namespace DORDEREN;

public sealed class GrainGeometry
{
    public required string Id;
    public required KeyHash Hash;
    public required string Name;
    public required string Shape;
    public required string Description;
    public required GrainGeometryTable Lut;
}

/// <summary>
/// Grain geometry sampled at increasing burnback depth. Each array has one entry for every depth condition.
/// </summary>
public struct GrainGeometryTable
{
    /// <summary>
    /// Depth values in meters, starting at 0 and strictly increasing.
    /// </summary>
    public required float[] Depth;
    /// <summary>
    /// Perimeter of the burning grain surface at each depth, in meters.
    /// </summary>
    public required float[] Perimeter;
    /// <summary>
    /// Axial port area at each depth, in square meters.
    /// </summary>
    public required float[] PortArea;

    public readonly int NumPoints => Depth.Length;
    public readonly float MaxDepth => Depth[^1];
    public readonly float InitialPortArea => PortArea[0];
    public readonly float InitialGrainArea => MathF.PI - PortArea[0];

    /// <summary>
    /// Gets the bracketing pair of depth entries and a blend factor from FindSegment, then
    /// interpolates both arrays linearly. For example, with perimeters 0.1 and 0.2 and a blend of
    /// 0.5, the result is 0.15.
    /// </summary>
    public readonly void Lookup(float depth, out float perimeter, out float portArea)
    {
        (var index, var nextIndex, var blend) = FixedReactionTable.FindSegment(Depth, depth);
        perimeter = float.Lerp(Perimeter[index], Perimeter[nextIndex], blend);
        portArea = float.Lerp(PortArea[index], PortArea[nextIndex], blend);
    }

    /// <summary>
    /// Relies on the strict port-area increase that Create enforces; without it the search over
    /// PortArea would not have a single answer.
    /// </summary>
    public readonly float DepthFromPortArea(float portArea)
    {
        // Port area increases strictly with depth, so the lookup can be inverted.
        (var index, var nextIndex, var blend) = FixedReactionTable.FindSegment(PortArea, portArea);
        return float.Lerp(Depth[index], Depth[nextIndex], blend);
    }
}

public static class GrainGeometryLibrary
{
    private static readonly Dictionary<KeyHash, GrainGeometry> GeometriesByHash = new();
    private static readonly List<GrainGeometry> Geometries = [];

    /// <summary>
    /// The span covers the list's storage directly, so it should not be held across LoadAll.
    /// </summary>
    public static ReadOnlySpan<GrainGeometry> All() => Geometries.AsSpan();

    /// <summary>
    /// The first geometry in name order, once LoadAll has sorted the list.
    /// </summary>
    public static GrainGeometry Default
    {
        get
        {
            if (Geometries.Count <= 0)
                throw new Exception("No grain geometries loaded");

            return Geometries[0];
        }
    }

    /// <summary>
    /// A repeated hash makes Dictionary.Add throw before that geometry is added to the list.
    /// LoadAll is meant to run once, because a second call would hit every hash again.
    /// </summary>
    public static void LoadAll()
    {
        foreach (var template in ModLibrary.AllGrainGeometries.GetList())
        {
            var geometry = template.Create();
            GeometriesByHash.Add(geometry.Hash, geometry);
            Geometries.Add(geometry);
        }

        Geometries.Sort((a, b) => string.Compare(a.Name, b.Name));
    }

    /// <summary>
    /// Returns null when no geometry has this hash.
    /// </summary>
    public static GrainGeometry TryGet(KeyHash hash) => GeometriesByHash.GetValueOrDefault(hash);

    public static GrainGeometry GetOrThrow(KeyHash hash, string id)
        => TryGet(hash) ?? throw new Exception($"No grain geometry found with the id: {id} (hash={hash})");
}

public class DepthCondition
{
    /// <summary>
    /// Burnback depth at this condition, in meters.
    /// </summary>
    [XmlElement] public DoubleReference Depth = new();
    /// <summary>
    /// Perimeter of the burning surface at this depth, in meters.
    /// </summary>
    [XmlElement] public DoubleReference Perimeter = new();
    /// <summary>
    /// Axial port area at this depth, in square meters.
    /// </summary>
    [XmlElement] public DoubleReference PortArea = new();

    /// <summary>
    /// Forwards loading to each of the three references.
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        Depth.OnDataLoad(mod);
        Perimeter.OnDataLoad(mod);
        PortArea.OnDataLoad(mod);
    }
}

public class GrainGeometryTemplate : SerializedId
{
    [XmlElement("Name")] public StringReference Name = new();
    [XmlElement("Shape")] public StringReference Shape = new();
    [XmlElement("Description")] public StringReference Description = new();
    [XmlElement("DepthCondition")] public List<DepthCondition> Conditions = [];

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (var condition in Conditions)
            condition.OnDataLoad(mod);

        // An empty name falls back to the template id.
        if (Name.Value.Length <= 0)
            Name.Value = Id;

        ModLibrary.Register(this);
    }

    /// <summary>
    /// Sorts the template's own Conditions list in place, so file order does not matter. Valid data
    /// needs at least two entries, finite values, no negative perimeter, a first depth of zero, and
    /// depth and port area both strictly increasing. For example, depths 0, 0.01, 0.02 with port
    /// areas 0.001, 0.002, 0.0035 pass, while a repeated depth of 0.01 is rejected.
    /// </summary>
    public GrainGeometry Create()
    {
        if (Conditions.Count < 2)
            throw new Exception($"Grain geometry {Id} needs at least two depth conditions");

        Conditions.Sort((a, b) => a.Depth.Value.CompareTo(b.Depth.Value));

        var count = Conditions.Count;
        var depth = new float[count];
        var perimeter = new float[count];
        var portArea = new float[count];

        for (var i = 0; i < count; i++)
        {
            var condition = Conditions[i];

            depth[i] = (float)condition.Depth;
            perimeter[i] = (float)condition.Perimeter;
            portArea[i] = (float)condition.PortArea;

            // The checks run on the narrowed float values that the table will actually store.
            if (!float.IsFinite(depth[i]) || !float.IsFinite(perimeter[i]) || !float.IsFinite(portArea[i]))
                throw new Exception($"Grain geometry {Id} has a non-finite depth condition");

            if (perimeter[i] < 0.0f)
                throw new Exception($"Grain geometry {Id} has a negative perimeter at depth {depth[i]}");

            if (i > 0 && (depth[i] <= depth[i - 1] || portArea[i] <= portArea[i - 1]))
                throw new Exception($"Grain geometry {Id} depth conditions are not strictly increasing at depth {depth[i]}");
        }

        if (depth[0] != 0.0f)
            throw new Exception($"Grain geometry {Id} must start at zero depth");

        return new GrainGeometry
        {
            Id = Id,
            Hash = Hash,
            Name = Name,
            Shape = Shape,
            Description = Description,
            Lut = new GrainGeometryTable
            {
                Depth = depth,
                Perimeter = perimeter,
                PortArea = portArea,
            },
        };
    }

    public override SerializedId Populate()
        => this;

    public override TableString.Row ToRow()
        => TableString.Row.Create([nameof(GrainGeometry), Id]);
}
