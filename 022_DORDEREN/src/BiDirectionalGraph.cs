using System.Collections.Generic;

namespace DORDEREN;

/// <summary>
/// A bidirectional undirected graph.
/// </summary>
/// <typeparam name="TKey"> Node </typeparam>
/// <typeparam name="TEntry"> Edge </typeparam>
public class BiDirectionalGraph<TKey, TEntry>
    where TKey : notnull
{
    /// <summary>
    /// The number of nodes in the graph.
    /// </summary>
    public int NodeCount => _graph.Count;

    /// <summary>
    /// Nodes store entries, not neighbour keys. An entry is whatever the caller uses to describe
    /// the other end.
    /// </summary>
    private Dictionary<TKey, List<TEntry>> _graph = new();

    /// <summary>
    /// Adds a node to the graph.
    /// </summary>
    public void AddNode(TKey node)
    {
        // Adding an existing node keeps its list.
        if (!_graph.ContainsKey(node))
        {
            _graph.Add(node, []);
        }
    }

    /// <summary>
    /// Adds an entry to the node's edge list.
    /// </summary>
    public void AddEntry(TKey node, TEntry entry)
    {
        // Creates the node when it is missing. The same entry may be stored more than once.
        AddNode(node);
        _graph[node].Add(entry);
    }

    /// <summary>
    /// Adds an edge between two nodes.
    /// </summary>
    public void AddEdge(TKey source, TKey destination, TEntry sourceEdge, TEntry destinationEdge)
    {

        AddNode(source);
        AddNode(destination);

        // Entries are crossed: the source stores destinationEdge and the destination stores
        // sourceEdge. A null entry is skipped, but both nodes are still created.
        if(destinationEdge != null)
            _graph[source].Add(destinationEdge);

        if(sourceEdge != null)
            _graph[destination].Add(sourceEdge);
    }

    /// <summary>
    /// Checks if an edge exists between two nodes.
    /// </summary>
    public bool IsAdjacent(TKey source, TEntry destination)
    {
        // Linear search of the node's list using default equality; this is the same test as
        // ContainsEdge.
        return _graph.ContainsKey(source) && _graph[source].Contains(destination);
    }

    /// <summary>
    /// Checks if a node exists in the graph.
    /// </summary>
    public bool ContainsNode(TKey node)
    {
        return _graph.ContainsKey(node);
    }

    /// <summary>
    /// Checks if an edge exists between two nodes.
    /// </summary>
    public bool ContainsEdge(TKey source, TEntry destination)
    {
        return _graph.ContainsKey(source) && _graph[source].Contains(destination);
    }

    /// <summary>
    /// Gets all edges of a node.
    /// </summary>
    public List<TEntry> GetNodeEdges(TKey source)
    {
        // A missing node yields a fresh empty list that is not stored. An existing node returns
        // its live list, so changing that list changes the graph.
        if (!_graph.TryGetValue(source, out var edges))
            return [];

        return edges;
    }
}
