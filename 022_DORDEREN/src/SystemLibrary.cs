/*
 * Keeps a static registry of system templates, looked up by hashed id, and exposes it through
 * terminal commands. RegisterCommands must run before the two attributed actions can be reached
 * from the terminal. After templates are loaded, PopulateMeshCollections and
 * PopulateHeightmapCollections replace each body's collection with its populated form. The
 * heightmap pass also refreshes the texture references of every body.
 */
using System;
using Ellatix.ImGuiApi.Abstractions;
using DORDEREN;

namespace DORDEREN;
#nullable enable

public static class SystemLibrary
{
    /// <summary>
    /// Starts as null behind the null-forgiving operator, so it must be assigned before anything
    /// reads it.
    /// </summary>
    public static SystemInfo Default { get; set; } = null!;
    internal static SerializedCollection<SystemTemplate> Lookup =
        new("system templates");

    public static SystemTemplate? Find(KeyHash hash)
    {
        return Lookup.Find(hash);
    }
    /// <summary>
    /// Hashes the id with KeyHash.Make and then uses the hash lookup, so both overloads find the
    /// same entry.
    /// </summary>
    public static SystemTemplate? Find(string id)
    {
        return Find(KeyHash.Make(id));
    }
    public static void RegisterCommands(Program program)
    {
        Program.TerminalInterface.RegisterCommand(
            FindSystemTemplate,
            program);
        Program.TerminalInterface.RegisterCommand(
            AllSystemsToConsole,
            program);
    }
    [TerminalAction("systemtemplates",
        "list all system templates",
        ArgParseMode.None)]
    public static void AllSystemsToConsole()
    {
        Lookup.ToConsole();
    }

    [TerminalAction("template",
        "debug information for the provided celestial system",
        ArgParseMode.None)]
    private static void FindSystemTemplate(string id)
    {
        // A null or empty id is rejected with a logged error instead of being hashed.
        if (string.IsNullOrEmpty(id))
        {
            Log.Error("error no system id provided");
            return;
        }
        var found = Find(id);
        if (found == null)
        {
            Log.Error($"system '{id}' not found");
            return;
        }
        found.ToConsole();
    }

    public static void PopulateMeshCollections()
    {
        foreach (var system in Lookup.GetList())
        {
            foreach (var body in system.Bodies)
            {
                if (body.MeshCollection != null)
                {
                    body.MeshCollection = body.MeshCollection.Populate();
                }
            }
        }
    }
    public static void PopulateHeightmapCollections()
    {
        foreach (var system in Lookup.GetList())
        {
            foreach (var body in system.Bodies)
            {
                if (body.HeightmapCollection != null)
                {
                    body.HeightmapCollection = body.HeightmapCollection.Populate();
                }
                // Runs for every body, with or without a heightmap collection. It comes after the
                // replacement above, so it sees the populated collection.
                body.UpdateTextureReferences();
            }
        }
    }
    public static void PrepareCanvases(RendererContext rendererContext)
    {
    }

    public static SystemTemplate First()
    {
        // An empty registry throws here instead of returning null.
        return Lookup.First() ??
                throw new InvalidOperationException("no system templates found");
    }
}
