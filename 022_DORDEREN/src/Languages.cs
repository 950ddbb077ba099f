/*
 * Keeps one Language per locale and fills each one with strings read from ResX files.
 * Languages.AddOrAppend finds the Language whose Id equals the file's Locale, or creates one, and
 * Append then merges the file's entries into it. The Language constructor registers itself in
 * Languages.All, so later files for the same locale reach that instance. Two terminal commands
 * list the loaded languages and write a template ResX file built from every current LString
 * instance. That template is then reopened as XML to add guidance comments.
 */
using Ellatix.ImGuiApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Localization;
using Ellatix.Localization.ResX;

namespace DORDEREN;

public class Language : IListable, IKeyed
{
    public const string NAME_DEFINE = "Language";
    private const string FONT_RESX_KEY_NAME = "Font";
    /// <summary>
    /// Only "Font" is dropped when appending; the "Language" entry is kept and stored as an
    /// ordinary localised string.
    /// </summary>
    private static readonly string[] NonLocalisedResXKeyNames = [FONT_RESX_KEY_NAME];

    public readonly string DisplayName;
    private readonly Dictionary<LStringId, string> _localisedStrings;
    public string Id { get; }
    public KeyHash Hash { get; }
    public int LookupIndex { get; set; }

    public static Language CreateUsing(LanguageFileReference parent) => new(parent);

    private Language(LanguageFileReference parent)
    {
        Id = parent.Locale;
        DisplayName = parent.DisplayName;
        _localisedStrings = new Dictionary<LStringId, string>();
        Hash = KeyHash.Make(Id);
        // Registration happens here, so callers must not register again. Id is the locale, which
        // is the key AddOrAppend looks up.
        Languages.All.Register(this);
        Log.Info($"registered language '{DisplayName}'");
    }

    public void ToConsole()
        => ToRow().ToConsole();

    public TableString.Row ToRow()
    {
        // The three cells are the kind, the locale and the number of strings held.
        var span = new InlineArray3<string>();
        span[0] = "language";
        span[1] = Id;
        span[2] = _localisedStrings.Count.ToString();
        return TableString.Row.Create(span);
    }

    public void Append(LanguageFileReference fileRef)
    {
        var fileInfo = new FileInfo(fileRef.ModPath);
        // A missing file throws FileNotFoundException; DoLoad catches only XmlException, so this
        // reaches its caller.
        if (!fileInfo.Exists)
            throw new FileNotFoundException($"Language file '{fileRef.Id}' not found at {fileRef.ModPath}");
        
        using var reader = new ResXReader(fileInfo.FullName);
        // ToDictionary throws if two ResX keys yield equal LStringId values.
        var newData = reader.Data
            .Where(kvPair => !NonLocalisedResXKeyNames.Contains(kvPair.Key))
            .ToDictionary(
                item => LStringId.From(item.Key),
                item => item.Value.Value);
        // Matching keys are overwritten, so the latest file for a locale wins. Keys absent from it
        // keep their earlier values.
        foreach (var (key, value) in newData)
            _localisedStrings[key] = value;
    }
}

public static class Languages
{
    /// <summary>
    /// lists all languages currently loaded into the game
    /// </summary>
    [TerminalAction("languages", "lists all languages currently loaded into the game")]
    public static void AllLanguagesToConsole() => All.ToConsole();

    /// <summary>
    /// makes a language file for the provided <paramref name="locale"/>
    /// </summary>
    /// <param name="locale">Must be in the form language-COUNTRYCODE note prepare to be shouted at if country code is not uppercase two letter</param>
    [TerminalAction("generatelanguage", "makes a language file for the provided language locale code")]
    public static void GenerateLanguage(string locale)
    {
        // This count is read before writing and is used only in the log message.
        var countBefore = Ellatix.Localization.LStrings.LStringInstances.Count;
        Log.Info($"generating language file for '{locale}' locale using '{countBefore}' strings");
        var culture = System.Globalization.CultureInfo.GetCultureInfo(locale);
        Log.Info($"found language '{culture.DisplayName}'");
        // The file name comes from culture.Name rather than the raw argument, for example
        // "fr-FR.resx". Any existing file with that name is deleted first.
        var name = culture.Name + ".resx";
        var nullPath = Path.Combine(Constants.DocumentsFolderPath, name);
        if (File.Exists(nullPath))
            File.Delete(nullPath);
        Log.Info($"exporting language file to '{nullPath}'");

        using (var writer = new ResXWriter(nullPath))
        {
            // Font gets an empty value and Language gets the culture's display name. Each string's
            // comment is its Template, which records the source text at generation time.
            writer.AddString("Font", string.Empty, null);
            writer.AddString(Language.NAME_DEFINE, culture.DisplayName, null);
            foreach (var (_, data) in Ellatix.Localization.LStrings.LStringInstances)
            {
                writer.AddString(data.Id.ToString(), data.Template, data.Template);
            }
        }

        var nonLocalisedKeyFontComment = "special value for language font";
        var nonLocalisedKeyNameComment = "special value for language display name";
        // The written file is reopened as XML so comments can be inserted; PreserveWhitespace
        // keeps its layout.
        var doc = XDocument.Load(nullPath, LoadOptions.PreserveWhitespace);
        var root = doc.Element("root");
        // If there is no root element, the file stays as written, without comments and without a
        // second save.
        if (root != null)
        {
            root.AddBeforeSelf(new XComment("Parsed values are included in capitals surrounded by braces, such as {NAME}.\n" +
                                            "The contents of the braces themselves needs to be preserved, but they may freely be moved around within the string.\n" +
                                            "The comment field includes the default english string at the time of file generation so is useful for determining when a string has changed.\n" +
                                            "Strings for the in-game console typically are printed with no capitalization so will be listed here uncapitalized.\n" +
                                            "The filename is used for the locale Code according to ISO 639-1. By default the language name is taken from this. To override this, enter an entry for 'Language'.\n" +
                                            "The 'Font' value is a special entry that will be used to select which game font is to be used to allow for special characters."));
            // The data elements are copied to a list so that adding nodes inside the loop does not
            // disturb the enumeration.
            var nodesData = root.Elements("data").ToList();
            foreach (var item in nodesData)
                switch (item.Attribute("name")?.Value)
                {
                    // Only the two special entries are marked, each with an XML comment before it
                    // and a comment child element; every other data entry is left unchanged.
                    case Language.NAME_DEFINE:
                        item.AddBeforeSelf(new XComment($"* {nonLocalisedKeyNameComment} *"));
                        item.Add(new XElement("comment", nonLocalisedKeyNameComment));
                        break;
                    // This literal must match Language's private FONT_RESX_KEY_NAME, or the Font
                    // entry would be loaded as a localised string.
                    case "Font":
                        item.AddBeforeSelf(new XComment($"* {nonLocalisedKeyFontComment} *"));
                        item.Add(new XElement("comment", nonLocalisedKeyFontComment));
                        break;
                }

            doc.Save(nullPath);
        }

        Log.Debug($"finished generating '{culture.DisplayName}' language file at '{nullPath}'");
    }

    public static void RegisterCommands(Program program)
    {
        Program.TerminalInterface.RegisterCommand(GenerateLanguage, program);
        Program.TerminalInterface.RegisterCommand(AllLanguagesToConsole, program);
    }

    /// <summary>
    /// Entries are looked up by Id, which for a Language is its locale.
    /// </summary>
    public static readonly LookupCollection<Language> All = new("Languages");


    public static void AddOrAppend(LanguageFileReference newData)
    {
        // The first file for a locale creates the Language, and every file, including that first
        // one, is then appended.
        if (!All.TryGet(newData.Locale, out var existing))
            existing = Language.CreateUsing(newData);
        existing.Append(newData);
    }

    public static void OnApplicationStart()
    {
    }
}
