/*
 * A process-wide registry of substances, their phases and reactions. LoadAll creates each one from
 * the mod library templates, indexes them by hash, sorts the per-kind lists by name and then
 * buckets the reactions by category. The lookups, span accessors and ImGui drawing helpers only
 * read these collections afterwards, so LoadAll must run before them. Running it a second time
 * with the same templates throws, because Dictionary.Add rejects a hash that is already present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public static class SubstanceLibrary
{
    private static readonly Dictionary<KeyHash, Substance> SubstancesByHash = [];
    /// <summary>
    /// Phases of every substance share this one dictionary, so each solid, liquid and gas needs a
    /// hash distinct from every other phase, or Add throws.
    /// </summary>
    private static readonly Dictionary<KeyHash, SubstancePhase> SubstancePhasesByHash = [];
    private static readonly Dictionary<KeyHash, Reaction> ReactionsByHash = [];

    private static readonly List<Solid> Solids = [];
    private static readonly List<Liquid> Liquids = [];
    private static readonly List<Gas> Gases = [];
    private static readonly List<Reaction> Reactions = [];

    /// <summary>
    /// One list per ReactionCategory, indexed by casting the category to int. This stays in range
    /// only while the enum's values run from 0 to count − 1.
    /// </summary>
    private static readonly List<Reaction>[] ReactionsByCategory = CreateCategoryBuckets();

    // Order in which reactions are shown (used for UI selection)
    private static readonly ReactionCategory[] ReactionCategoryOrder =
    [
        ReactionCategory.Bipropellant,
        ReactionCategory.Hypergolic,
        ReactionCategory.Monopropellant,
        ReactionCategory.Solid,
        ReactionCategory.Thermal,
    ];

    private static List<Reaction>[] CreateCategoryBuckets()
    {
        // Sized from the number of enum values, so every category, including ones left out of
        // ReactionCategoryOrder, gets an empty list rather than null.
        var buckets = new List<Reaction>[Enum.GetValues<ReactionCategory>().Length];
        for (var index = 0; index < buckets.Length; index++)
            buckets[index] = [];
        return buckets;
    }

    /// <summary>
    /// The spans view the lists' backing arrays directly and are only meaningful until a list is
    /// next changed; LoadAll is the only method here that writes them.
    /// </summary>
    public static ReadOnlySpan<Solid> AllSolids() => Solids.AsSpan();
    public static ReadOnlySpan<Liquid> AllLiquids() => Liquids.AsSpan();
    public static ReadOnlySpan<Gas> AllGases() => Gases.AsSpan();
    public static ReadOnlySpan<Reaction> AllReactions() => Reactions.AsSpan();

    public static ReadOnlySpan<Reaction> AllReactions(ReactionCategory category)
        => ReactionsByCategory[(int)category].AsSpan();

    /// <summary>
    /// Full name alone when there is no description, otherwise full name and description on
    /// separate lines.
    /// </summary>
    private static string SubstanceTooltipText(Substance substance)
        => substance.Description.Length > 0 ? substance.FullName + "\n" + substance.Description : substance.FullName;

    public static void DrawSubstanceTooltip(Substance substance) =>
        ImGuiHelper.DrawTooltip((ImString)SubstanceTooltipText(substance), ImGuiDorderenEx.IsItemHovered);

    // Solid reactions with a single reactant show that substance's tooltip; other reactions list
    // their own description followed by each reactant's substance.
    public static void DrawReactionTooltip(Reaction reaction)
    {
        if (reaction.Category == ReactionCategory.Solid && reaction.ReactantPhases.Length == 1)
        {
            DrawSubstanceTooltip(reaction.ReactantPhases[0].Substance);
            return;
        }

        var lines = new List<string>();
        if (reaction.Description.Length > 0)
            lines.Add(reaction.Description);
        foreach (var phase in reaction.ReactantPhases)
            lines.Add(SubstanceTooltipText(phase.Substance));

        // A reaction with no description and no reactants produces no lines, so no tooltip is
        // drawn.
        if (lines.Count > 0)
            ImGuiHelper.DrawTooltip((ImString)string.Join("\n\n", lines), ImGuiDorderenEx.IsItemHovered);
    }

    /// <summary>
    /// Returns null when nothing was clicked this frame, so a non-null result marks a new pick. The
    /// passed-in selection only decides which entry is highlighted.
    /// </summary>
    public static Reaction DrawReactionOptions(Reaction selected)
    {
        Reaction result = null;
        // A counter shared across all categories gives each Selectable a unique ImGui ID, even
        // when two reactions share a name.
        var id = 0;

        foreach (var category in ReactionCategoryOrder)
        {
            var list = AllReactions(category);
            // Empty categories are skipped, header included.
            if (list.IsEmpty)
                continue;

            ImGui.TextDisabled((ImString)category.ToString());

            foreach (var substance in list)
            {
                ImGui.PushID(id++);
                if (ImGui.Selectable((ImString)substance.Name, ReferenceEquals(substance, selected)))
                    result = substance;

                DrawReactionTooltip(substance);
                ImGui.PopID();
            }
        }

        return result;
    }

    public static void LoadAll()
    {
        foreach (var template in ModLibrary.AllSubstances.GetList())
        {
            var substance = template.Create();
            // A duplicate substance hash makes Add throw and stops the load partway.
            SubstancesByHash.Add(substance.Hash, substance);

            if (substance.Solid is { } solid)
            {
                SubstancePhasesByHash.Add(solid.Hash, solid);
                Solids.Add(solid);
            }

            if (substance.Liquid is { } liquid)
            {
                SubstancePhasesByHash.Add(liquid.Hash, liquid);
                Liquids.Add(liquid);
            }

            if (substance.Gas is { } gas)
            {
                SubstancePhasesByHash.Add(gas.Hash, gas);
                Gases.Add(gas);
            }
        }

        foreach (var template in ModLibrary.AllReactions.GetList())
        {
            var reaction = template.Create();
            // Reactions are indexed and listed here, but bucketed by category only after the name
            // sort below, so each bucket inherits name order.
            ReactionsByHash.Add(reaction.Hash, reaction);
            Reactions.Add(reaction);
        }

        // Sort for consistent UI presentation
        // ReSharper disable StringCompareIsCultureSpecific.1
        Solids.Sort((a, b) => string.Compare(a.Name, b.Name));
        Liquids.Sort((a, b) => string.Compare(a.Name, b.Name));
        Gases.Sort((a, b) => string.Compare(a.Name, b.Name));
        Reactions.Sort((a, b) => string.Compare(a.Name, b.Name));
        // ReSharper restore StringCompareIsCultureSpecific.1

        foreach (var reaction in Reactions)
            ReactionsByCategory[(int)reaction.Category].Add(reaction);
    }

    /// <summary>
    /// The TryGet methods return null for an unknown hash; the OrThrow variants below wrap them and
    /// put both the id and the hash in the exception message.
    /// </summary>
    public static Substance TryGetSubstance(KeyHash hash) =>
        SubstancesByHash.TryGetValue(hash, out var substance) ? substance : null;

    public static SubstancePhase TryGetSubstancePhase(KeyHash hash) =>
        SubstancePhasesByHash.TryGetValue(hash, out var substancePhase) ? substancePhase : null;

    /// <summary>
    /// Returns null both for an unknown hash and for a hash that names a different kind of phase,
    /// such as asking for a Solid with a liquid's hash.
    /// </summary>
    public static T TryGetSpecificPhase<T>(KeyHash hash) where T : SubstancePhase =>
        SubstancePhasesByHash.TryGetValue(hash, out var substancePhase) && substancePhase is T specificPhase
            ? specificPhase
            : null;

    public static Solid TryGetSolid(KeyHash hash) => TryGetSpecificPhase<Solid>(hash);
    public static Liquid TryGetLiquid(KeyHash hash) => TryGetSpecificPhase<Liquid>(hash);
    public static Gas TryGetGas(KeyHash hash) => TryGetSpecificPhase<Gas>(hash);

    public static Reaction TryGetReaction(KeyHash hash) =>
        ReactionsByHash.TryGetValue(hash, out var reaction) ? reaction : null;

    public static Substance GetSubstanceOrThrow(KeyHash hash, string id) =>
        TryGetSubstance(hash) ?? throw new Exception($"No substance found with the id: {id} (hash={hash})");

    public static SubstancePhase GetSubstancePhaseOrThrow(KeyHash hash, string id) =>
        TryGetSubstancePhase(hash) ?? throw new Exception($"No substance phase found with the id: {id} (hash={hash})");

    public static Solid GetSolidPhaseOrThrow(KeyHash hash, string id) =>
        TryGetSolid(hash) ?? throw new Exception($"No solid found with the id: {id} (hash={hash})");

    public static Liquid GetLiquidPhaseOrThrow(KeyHash hash, string id) =>
        TryGetLiquid(hash) ?? throw new Exception($"No liquid found with the id: {id} (hash={hash})");

    public static Gas GetGasPhaseOrThrow(KeyHash hash, string id) =>
        TryGetGas(hash) ?? throw new Exception($"No gas found with the id: {id} (hash={hash})");

    public static Reaction GetReactionOrThrow(KeyHash hash, string id) =>
        TryGetReaction(hash) ?? throw new Exception($"No reaction found with the id: {id} (hash={hash})");
}
