using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using static Ellatix.Logging.DefaultCategory;

using JetBrains.Annotations;

namespace DORDEREN;

/// <summary>A static class for managing default vehicle save files.</summary>
[PublicAPI]
public static class DefaultVehicleSaves
{
    #region Properties and Fields

    /// <summary>
    /// The folder is relative to the working directory, so the path resolves to
    /// Content/Core/defaultvehicles under wherever the process was started.
    /// </summary>
    private const string SAVES_FOLDER = "defaultvehicles";
    private const string CONTENT_FOLDER = "Content";
    private const string CORE = "Core";

    /// <summary>Gets the full SaveFolderPath path.</summary>
    public static string SaveFolderPath => Path.Combine(CONTENT_FOLDER, CORE, SAVES_FOLDER);

    /// <summary>An XML serializer for VehicleSaveData</summary>
    public static XmlSerializer VehicleSerializer { get; } = new(typeof(VehicleSaveData));

    private static SortMode _sortMode = SortMode.Date;
    private static bool _sortAscending = false;

    /// <summary>
    /// This comparison is chosen once, from _sortMode, when the type initializes. Assigning
    /// _sortMode later does not change the comparison Sort uses.
    /// </summary>
    private static Comparison<VehicleSave> _sortFunc = _sortMode switch
    {
        SortMode.Name => (a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal),
        SortMode.Date => (a, b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
        SortMode.Size => (a, b) => a.Size.CompareTo(b.Size),
        SortMode.Version => (a, b) => string.Compare((string)a.Version, (string)b.Version, StringComparison.Ordinal),
        _ => (a, b) => 0
    };

    /// <summary>A collection of VehicleSave.</summary>
    private static LookupCollection<VehicleSave> Saves { get; } = new(SAVES_FOLDER, true);

    /// <summary>Sorts the saves with the current sorting mode.</summary>
    public static void Sort() => Saves.Sort(_sortFunc, _sortAscending);

    #endregion

    #region Methods

    /// <summary>Check if all the folders we use to save exist or create them if not.</summary>
    private static void CheckDirectories()
    {
        // CreateDirectory also creates any missing parent folders, so Content and Core need not
        // exist beforehand.
        if (!Directory.Exists(SaveFolderPath)) Directory.CreateDirectory(SaveFolderPath);
    }

    /// <summary>Prepares the save folder and loads the saves on startup.</summary>
    public static void OnApplicationStart()
    {
        // The folder must exist before Refresh, because Directory.GetDirectories throws on a
        // missing path.
        CheckDirectories();
        Refresh();
    }

    /// <summary>Refreshes the saves in the directory.</summary>
    public static void Refresh()
    {
        // The collection is emptied first, so a save whose folder was deleted does not survive a
        // refresh.
        Saves.Clear();
        var directories = Directory.GetDirectories(SaveFolderPath);
        // Each save is a subdirectory. Loose files directly in the folder are never read.
        foreach (var directory in directories) UncompressedVehicleSave.FromDirectory(directory, true);
        Sort();
    }

    /// <summary>Registers an existing VehicleSave with the collection.</summary>
    /// <param name="save">A Save.</param>
    public static void Register(VehicleSave save)
    {
        Saves.Register(save);
        // The list is sorted again after every registration, so listings keep the current sort
        // order.
        Sort();
    }

    /// <summary>Finds the save requested in the collection, returning null if not found</summary>
    /// <param name="name">The Save name to find.</param>
    /// <returns>The requested<see cref="VehicleSave" />.</returns>
    public static VehicleSave? FindSave(string name) { return Saves.Get(name); }

    #endregion

    #region Terminal Interface

    /// <summary>
    /// Typing "defaultvehiclesavefiles" in the terminal runs this method.
    /// </summary>
    [TerminalAction("defaultvehiclesavefiles", "prints all default vehicle saves")]
    private static void ListSaves()
    {
        Log.Debug($"vehicle save file location '{SaveFolderPath}'");
        Saves.ToConsole();
    }

    public static void RegisterCommands(Program program)
    {
        Program.TerminalInterface.RegisterCommand(ListSaves, program);
    }

    #endregion
}
