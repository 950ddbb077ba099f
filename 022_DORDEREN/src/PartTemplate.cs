/*
 * Holds a part's XML-deserialized definition: display name, sub-part instances, connectors and
 * lists of rocket, power, mass and module templates. `OnDataLoad` finishes loading each child,
 * turns tag strings into editor tags, reports duplicate module Ids, and registers the template. A
 * game-data subclass that finds its key already registered merges itself into the registered entry
 * through `ApplyGameData`. That merge appends lists, merges connectors by Id and adds symmetry
 * siblings. `ResolveConsumerFeedPoints` turns each rocket core's feed references into
 * `ResolvedConsumerFeeds`, logging errors instead of throwing. The small classes at the end carry
 * serialized per-instance connector and symmetry-layer data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Logging;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN
{
    /// <summary>
    /// A part definition read from XML. Many fields are filled by the serializer, and the fields
    /// marked `XmlIgnore` are filled later by `OnDataLoad`, `ApplyGameData` or
    /// `ResolveConsumerFeedPoints`.
    /// </summary>
    public class PartTemplate : SerializedId, IKeyed, IDisposable
    {
        /// <summary>
        /// Not serialized; this class never sets it, so it keeps whatever the owner of the index
        /// assigns.
        /// </summary>
        [XmlIgnore]
        public int LookupIndex { get; set; }

        /// <summary>
        /// If the XML leaves this empty, `OnDataLoad` sets it to `Id`.
        /// </summary>
        [XmlAttribute] public string DisplayName;
        [XmlElement("SubPart")] public List<PartInstance> SubPartInstances = new List<PartInstance>();
        [XmlElement("DockingPort")] public DockingPortTemplate DockingPort;
        [XmlElement("PrimarySequenceModule")] public SubPartIdReference PrimarySequenceModule;
        [XmlElement("EVADoor")] public EVADoorTemplate EVADoor;
        [XmlElement("Control")] public ControlTemplate Control;
        [XmlElement("RocketEngineController")] public List<RocketEngineControllerTemplate> RocketEngineControllers = new List<RocketEngineControllerTemplate>();
        [XmlElement("RocketThrusterController")] public List<RocketThrusterControllerTemplate> RocketThrusterControllers = new List<RocketThrusterControllerTemplate>();
        
        /// <summary>
        /// Raw tag names as read from XML; `OnDataLoad` turns each one into an entry in
        /// `EditorTags` through `VehicleEditor.RegisterTag`.
        /// </summary>
        [XmlElement("EditorTag")] public List<StringReference> EditorTagsStrings = new List<StringReference>();
        /// <summary>
        /// Registered tags used by `IsHidden` and `HasEditorTag`. Game data appends to it directly,
        /// without going through the strings.
        /// </summary>
        [XmlIgnore] public List<EditorTag> EditorTags = new List<EditorTag>();

        [XmlElement("Rocket")] public List<RocketTemplate> Rockets = new List<RocketTemplate>();
        /// <summary>
        /// The element name picks the concrete core type, so a `Combustor` element becomes a
        /// `CombustorTemplate` in this one list.
        /// </summary>
        [XmlElement("Combustor", typeof(CombustorTemplate))]
        [XmlElement("SolidMotor", typeof(SolidMotorTemplate))]
        public List<RocketCoreTemplate> RocketCores = new List<RocketCoreTemplate>();

        /// <summary>
        /// Parent-side wiring for consumers whose `FeedsFrom` entries have `Parent` set. Matching
        /// is by consumer Id, optionally narrowed by sub-part Id.
        /// </summary>
        [XmlElement("ConsumerFeedWiring")] public List<ConsumerFeedWiring> ConsumerFeedWiring = new List<ConsumerFeedWiring>();
        /// <summary>
        /// Output of `ResolveConsumerFeedPoints`. It is cleared and rebuilt on each call.
        /// </summary>
        [XmlIgnore] public List<ResolvedConsumerFeeds> ConsumerFeeds = new List<ResolvedConsumerFeeds>();

        [XmlElement("DeLavalNozzle", typeof(DeLavalNozzleTemplate))]
        [XmlElement("SolidMotorNozzle", typeof(SolidMotorNozzleTemplate))]
        public List<RocketNozzleTemplate> RocketNozzles = new List<RocketNozzleTemplate>();

        /// <summary>
        /// As with `RocketCores`, each element name maps to one mass subtype, and all of them share
        /// this list.
        /// </summary>
        [XmlElement("CustomMass", typeof(CustomMassTemplate))]
        [XmlElement("SolidSphereMass", typeof(SolidSphereMassTemplate))]
        [XmlElement("HollowSphereMass", typeof(HollowSphereMassTemplate))]
        [XmlElement("SolidCylinderMass", typeof(SolidCylinderMassTemplate))]
        [XmlElement("HollowOpenCylinderMass", typeof(HollowOpenCylinderMassTemplate))]
        [XmlElement("HollowOpenSemiEllipsoidMass", typeof(HollowOpenSemiEllipsoidMassTemplate))]
        [XmlElement("SolidOgiveMass", typeof(SolidOgiveMassTemplate))]
        [XmlElement("HollowOpenOgiveMass", typeof(HollowOpenOgiveMassTemplate))]
        [XmlElement("SolidConeMass", typeof(SolidConeMassTemplate))]
        [XmlElement("HollowOpenConeMass", typeof(HollowOpenConeMassTemplate))]
        [XmlElement("SolidTruncatedConeMass", typeof(SolidTruncatedConeMassTemplate))]
        [XmlElement("HollowOpenTruncatedConeMass", typeof(HollowOpenTruncatedConeMassTemplate))]
        [XmlElement("SolidCuboidMass", typeof(SolidCuboidMassTemplate))]
        [XmlElement("HollowCuboidMass", typeof(HollowCuboidMassTemplate))]
        public List<AsmbMassTemplate> InertMasses = new List<AsmbMassTemplate>();

        [XmlElement("Battery")] public List<BatteryTemplate> Batteries = new List<BatteryTemplate>();
        [XmlElement("Generator")] public List<GeneratorTemplate> Generators = new List<GeneratorTemplate>();
        [XmlElement("SolarPanel")] public List<SolarPanelTemplate> SolarPanels = new List<SolarPanelTemplate>();
        [XmlElement("SolarTracker")] public List<SolarTrackerTemplate> SolarTrackers = new List<SolarTrackerTemplate>();
        [XmlElement("PowerConsumer")] public List<PowerConsumerTemplate> PowerConsumers = new List<PowerConsumerTemplate>();
        [XmlElement("MagneticScoop")] public List<MagneticScoopTemplate> MagneticScoops = new List<MagneticScoopTemplate>();
        [XmlElement("Diameter")] public List<DistanceReference> Diameters = new List<DistanceReference>();
        [XmlElement("Connector")] public List<Part.Connector.TemplateBase> Connectors = new List<Part.Connector.TemplateBase>();
        [XmlElement("Grab")] public List<GrabTemplate> Grabs = new List<GrabTemplate>();
        [XmlElement("Aligned")] public List<Part.AlignedConnectors.AlignedConnectorsRef> Aligned = new List<Part.AlignedConnectors.AlignedConnectorsRef>();
        [XmlElement("SymmetryGroup")] public List<Part.SymmetryGroupRef> SymmetryGroups = new List<Part.SymmetryGroupRef>();
        [XmlElement("Thumbnail")] public Rendering.Thumbnails.ThumbnailReference Thumbnail;
        /// <summary>
        /// Has no `XmlElement` attribute, so the serializer uses its default wrapper element named
        /// after the field. These module templates are the containers that feed resolution searches
        /// by Id.
        /// </summary>
        public List<ModuleBase.TemplateDataBase> Components = new List<ModuleBase.TemplateDataBase>();
        
        /// <summary>
        /// Set only by `PartGameDataReference`. It stops the base `OnDataLoad` from registering,
        /// because the subclass registers on its own terms.
        /// </summary>
        [XmlIgnore] protected bool _isGameData = false;
        /// <summary>
        /// Set by the sub-part subclasses' constructors.
        /// </summary>
        [XmlIgnore] public bool IsSubPart = false;

        /// <summary>
        /// Starts from 0.0, so an empty list gives 0 and a negative diameter is never returned.
        /// Each `DistanceReference` is passed to `Math.Max` through its conversion to double.
        /// </summary>
        public double FindLargestDiameter()
        {
            var maxSize = 0.0;
            foreach (var d in Diameters) maxSize = Math.Max(maxSize, d);
            return maxSize;
        }

        /// <summary>
        /// True when the registered `EditorTag.Hidden` tag is present.
        /// </summary>
        public bool IsHidden => EditorTags.Contains(EditorTag.Hidden);

        /// <summary>
        /// True if this template carries the given tag.
        /// </summary>
        public bool HasEditorTag(EditorTag tag) => EditorTag.MatchAny(EditorTags.AsSpan(), new ReadOnlySpan<EditorTag>(in tag));
        /// <summary>
        /// Marks this object as a full template rather than a reference.
        /// </summary>
        public override bool IsReference() => false;
        public PartTemplate() { }

        /// <summary>
        /// Calls base loading first, then loads every child template or reference. Each call
        /// appends the registered tags to `EditorTags`.
        /// </summary>
        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            foreach (var j in SubPartInstances) j.OnDataLoad(mod);
            foreach (var k in Connectors) k.OnDataLoad(mod);
            foreach (var l in Grabs) l.OnDataLoad(mod);
            foreach (var m in EditorTagsStrings) EditorTags.Add(VehicleEditor.RegisterTag(m));
            foreach (var m in RocketCores) m.OnDataLoad(mod);
            foreach (var m in ConsumerFeedWiring) m.OnDataLoad(mod);
            foreach (var m in RocketNozzles) m.OnDataLoad(mod);
            foreach (var m in Rockets) m.OnDataLoad(mod);
            foreach (var m in RocketEngineControllers) m.OnDataLoad(mod);
            foreach (var m in RocketThrusterControllers) m.OnDataLoad(mod);
            foreach (var m in InertMasses) m.OnDataLoad(mod);
            Thumbnail?.OnDataLoad(mod);
            PrimarySequenceModule?.OnDataLoad(mod);
            DockingPort?.OnDataLoad(mod);
            foreach (var m in Diameters) m.OnDataLoad(mod);
            EVADoor?.OnDataLoad(mod);
            Control?.OnDataLoad(mod);
            foreach (var m in Batteries) m.OnDataLoad(mod);
            foreach (var m in Generators) m.OnDataLoad(mod);
            foreach (var m in SolarPanels) m.OnDataLoad(mod);
            foreach (var m in SolarTrackers) m.OnDataLoad(mod);
            foreach (var m in PowerConsumers) m.OnDataLoad(mod);
            foreach (var m in MagneticScoops) m.OnDataLoad(mod);
            foreach(var m in Components) m.OnDataLoad(mod);
            // Runs after every component has loaded, so Ids assigned during loading are compared.
            WarnOnDuplicateModuleIds();

            // Game data loads through this same method, so its empty name also becomes its Id.
            // `ApplyGameData` relies on this when it treats a name equal to the Id as unset.
            if (string.IsNullOrEmpty(DisplayName))
                DisplayName = Id;

            // Game-data subclasses skip this registration and handle registration in their own
            // override.
            if (IsReferenceable && !_isGameData)
                ModLibrary.Register(this);
        }

        /// <summary>
        /// Releases only the thumbnail; the other child templates are left alone.
        /// </summary>
        public void Dispose()
        {
            Thumbnail?.Dispose();
        }

        /// <summary>
        /// Merges a game-data template into this one. Sub-parts with a matching Id are updated in
        /// place and new ones are added. Most lists are appended, connectors with a matching Id are
        /// merged, and single references are replaced only when the game data supplies one.
        /// </summary>
        public void ApplyGameData(PartGameDataReference gameData)
        {
            foreach (var subPartInstance in gameData.SubPartInstances)
            {
                // Matches on sub-part Id, so game data can update an existing sub-part instead of
                // duplicating it.
                ApplyOrAddSubPartInstance(subPartInstance);
            }
            EditorTags.AddRange(gameData.EditorTags);
            RocketEngineControllers.AddRange(gameData.RocketEngineControllers);
            RocketThrusterControllers.AddRange(gameData.RocketThrusterControllers);
            Rockets.AddRange(gameData.Rockets);
            RocketCores.AddRange(gameData.RocketCores);
            ConsumerFeedWiring.AddRange(gameData.ConsumerFeedWiring);
            RocketNozzles.AddRange(gameData.RocketNozzles);
            InertMasses.AddRange(gameData.InertMasses);
            
            // Only connectors go through the pooled buffer. Every other list is appended
            // wholesale.
            var connectorCount = gameData.Connectors.Count;
            if(connectorCount > 0)
            {
                // A rented copy lets matched entries be removed without changing
                // `gameData.Connectors`. The buffer returns to the pool when this block ends.
                using var spanOwn = SpanOwner<Part.Connector.TemplateBase>.Allocate(connectorCount);
                var connectorSpan = spanOwn.Span;
                gameData.Connectors.CopyTo(connectorSpan);
                // Merge flags and capabilities of matching game data connectors into existing ones
                for(int i = 0; i < Connectors.Count; i++)
                {
                    for (int j = 0; j < connectorCount; j++)
                    {
                        // Connectors are matched by Id. Once a game-data entry is merged it is
                        // removed, so it merges into only the first existing connector with that
                        // Id.
                        if (!Connectors[i].Id.Equals(connectorSpan[j].Id))
                            continue;
                        
                        Connectors[i].Flags |= connectorSpan[j].Flags;
                        Connectors[i].Capabilities |= connectorSpan[j].Capabilities;
                        // Shifts the tail left over the matched slot. Example: buffer [A,B,C] with
                        // count 3 and a match at j=1 becomes [A,C,C] with count 2. The `j--` then
                        // makes the next pass check C at index 1.
                        connectorSpan.Slice(j + 1).CopyTo(connectorSpan.Slice(j));
                        connectorCount--;
                        j--;
                    }
                }
                // Add unique connectors
                for (int j = 0; j < connectorCount; j++)
                {
                    // Only game-data connectors that matched no existing Id reach here. They are
                    // added as the same objects, not copies.
                    Connectors.Add(connectorSpan[j]);
                }
            }
            if(gameData.DockingPort != null) DockingPort = gameData.DockingPort;
            // A missing reference or an empty Id keeps the current primary sequence module.
            if(!string.IsNullOrEmpty(gameData.PrimarySequenceModule?.Id)) PrimarySequenceModule = gameData.PrimarySequenceModule;
            if(gameData.EVADoor != null) EVADoor = gameData.EVADoor;
            if(gameData.Control != null) Control = gameData.Control;
            Diameters.AddRange(gameData.Diameters);
            Batteries.AddRange(gameData.Batteries);
            Generators.AddRange(gameData.Generators);
            SolarPanels.AddRange(gameData.SolarPanels);
            SolarTrackers.AddRange(gameData.SolarTrackers);
            PowerConsumers.AddRange(gameData.PowerConsumers);
            Aligned.AddRange(gameData.Aligned);
            SymmetryGroups.AddRange(gameData.SymmetryGroups); 
            Grabs.AddRange(gameData.Grabs);
            if(gameData.Thumbnail != null) Thumbnail = gameData.Thumbnail;
            // An empty DisplayName in game data, or one that is only the Id fallback, keeps the current name.
            if (!string.IsNullOrEmpty(gameData.DisplayName) && gameData.DisplayName != gameData.Id)
                DisplayName = gameData.DisplayName;
            Components.AddRange(gameData.Components);
            // Runs last so that groups and connectors added from game data both take part.
            ExpandSymmetryGroups();
        }

        /// <summary>
        /// Adds every other connector listed in a <c>SymmetryGroup</c> to each member's
        /// symmetry siblings. Only grows the set; a sibling already present is not added again.
        /// </summary>
        private void ExpandSymmetryGroups()
        {
            foreach (var group in SymmetryGroups)
            {
                foreach (var member in group.Connectors)
                {
                    // A group member that names no connector on this part is skipped, and gets no
                    // siblings.
                    var template = GetConnectorTemplateById(member.Id);
                    if (template == null)
                        continue;

                    // Example: group {A,B,C} gives A the siblings B and C, B the siblings A and C,
                    // and C the siblings A and B. Running it again adds nothing.
                    foreach (var other in group.Connectors)
                    {
                        if (other.Id.Equals(member.Id))
                            continue;

                        var known = false;
                        // Linear check against the current siblings, so repeated groups or
                        // repeated merges do not add duplicates.
                        foreach (var sibling in template.SymmetrySiblings)
                        {
                            if (sibling.Id.Equals(other.Id))
                            {
                                known = true;
                                break;
                            }
                        }

                        if (known)
                            continue;

                        template.SymmetrySiblings.Add(new Part.ConnectorReference { Id = other.Id });
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first connector whose Id equals `id`, or null when none does.
        /// </summary>
        private Part.Connector.TemplateBase GetConnectorTemplateById(string id)
        {
            foreach (var connector in Connectors)
            {
                if (connector.Id.Equals(id))
                    return connector;
            }

            return null;
        }

        /// <summary>
        /// The first existing sub-part with the same Id takes in the game data, and the incoming
        /// instance is dropped. Without a match, the incoming instance itself is appended.
        /// </summary>
        private void ApplyOrAddSubPartInstance(PartInstance subPartInstance)
        {
            foreach (var currentSubPartInstance in SubPartInstances)
            {
                if (subPartInstance.Id == currentSubPartInstance.Id)
                {
                    currentSubPartInstance.ApplyGameData(subPartInstance);
                    return;
                }
            }
            SubPartInstances.Add(subPartInstance);
        }

        /// <summary>
        /// Resolves every consumer's <c>&lt;FeedsFrom&gt;</c> entries into concrete references.
        /// The result is rebuilt from scratch on each call, so it is idempotent; every wiring entry
        /// is checked to be consumed by some consumer this part carries.
        /// </summary>
        public void ResolveConsumerFeedPoints()
        {
            ConsumerFeeds.Clear();
            // One flag per wiring entry, matched by index. `ResolveConsumerFeeds` sets a flag when
            // it uses that entry.
            var wiringUsed = ConsumerFeedWiring.Count > 0 ? new bool[ConsumerFeedWiring.Count] : Array.Empty<bool>();

            // This part's own cores are resolved with an empty sub-part Id. Parent wiring with a
            // sub-part Id can therefore never match them.
            foreach (var consumer in RocketCores)
                ResolveConsumerFeeds(consumer, this, "", wiringUsed);

            foreach (var subPartInstance in SubPartInstances)
            {
                PartTemplate subPartTemplate;
                try
                {
                    // A sub-part whose template cannot be obtained is skipped without logging, and
                    // its cores get no resolved entry.
                    subPartTemplate = subPartInstance.GetTemplate();
                }
                catch
                {
                    continue;
                }

                foreach (var consumer in subPartTemplate.RocketCores)
                    ResolveConsumerFeeds(consumer, subPartTemplate, subPartInstance.RuntimeId, wiringUsed);
            }

            for (var i = 0; i < ConsumerFeedWiring.Count; i++)
            {
                // Wiring that no consumer matched is reported here, including generic wiring
                // passed over because a sub-part-specific entry matched first.
                if (!wiringUsed[i])
                    DefaultCategory.Log.Error($"ConsumerFeedWiring for {ConsumerFeedWiring[i].Id} on {Id} wires no consumer this part carries");
            }
        }

        /// <summary>
        /// Adds one `ResolvedConsumerFeeds` for a consumer. Feeds without the `Parent` flag resolve
        /// against the consumer's own template. `Parent` feeds resolve against this part's wiring.
        /// </summary>
        private void ResolveConsumerFeeds(RocketCoreTemplate consumer,
            PartTemplate ownerTemplate, string subPartId, bool[] wiringUsed)
        {
            // Both lists are created only when a feed resolves, and they are shared with
            // `AddResolvedFeed` by ref.
            List<(string SubPartId, string Container)> containers = null;
            List<string> connectors = null;

            foreach (var feedsFrom in consumer.FeedsFrom)
            {
                if (!feedsFrom.Parent)
                {
                    // Resolved against the owning template with the sub-part's Id, so containers
                    // are looked up inside that sub-part.
                    AddResolvedFeed(feedsFrom, ownerTemplate, subPartId, consumer.Id,
                        ref containers, ref connectors);
                    continue;
                }

                // Parent="true": wiring for this consumer on this exact sub-part wins
                // over wiring that names no sub-part.
                var wired = false;
                for (var i = 0; i < ConsumerFeedWiring.Count; i++)
                {
                    var wiring = ConsumerFeedWiring[i];
                    // Example: consumer "core1" on sub-part "sp2", with W0 {core1, ""} and W1
                    // {core1, "sp2"}. Only W1 is used here, and W0 is later reported unused unless
                    // some other consumer takes it.
                    if (wiring.Id != consumer.Id || wiring.SubPartId.Length == 0 ||
                        wiring.SubPartId != subPartId)
                        continue;

                    wired = true;
                    // Every matching entry is applied, not only the first.
                    wiringUsed[i] = true;
                    foreach (var entry in wiring.FeedsFrom)
                        AddResolvedFeed(entry, this, "", consumer.Id,
                            ref containers, ref connectors);
                }

                if (!wired)
                {
                    // Generic fallback: runs only when no sub-part-specific entry matched.
                    for (var i = 0; i < ConsumerFeedWiring.Count; i++)
                    {
                        var wiring = ConsumerFeedWiring[i];
                        if (wiring.Id != consumer.Id || wiring.SubPartId.Length > 0)
                            continue;

                        wired = true;
                        wiringUsed[i] = true;
                        foreach (var entry in wiring.FeedsFrom)
                            AddResolvedFeed(entry, this, "", consumer.Id,
                                ref containers, ref connectors);
                    }
                }

                if (!wired)
                {
                    // Logged once per unwired `Parent` feed. Resolution then continues with the
                    // remaining feeds.
                    DefaultCategory.Log.Error($"Consumer {consumer.Id} feeds from its parent part, " +
                                    $"but {Id} has no ConsumerFeedWiring wiring for it");
                }
            }

            // Added even when nothing resolved, with empty arrays rather than nulls, so every
            // processed consumer has exactly one entry.
            ConsumerFeeds.Add(new ResolvedConsumerFeeds
            {
                ConsumerId = consumer.Id,
                SubPartId = subPartId,
                Containers = containers == null ? Array.Empty<(string, string)>() : containers.ToArray(),
                ConnectorIds = connectors == null ? Array.Empty<string>() : connectors.ToArray()
            });
        }

        /// <summary>
        /// Validates one feed reference and appends it to the container or the connector list. A
        /// reference that cannot be resolved is logged and left out.
        /// </summary>
        private void AddResolvedFeed(FeedsFromReference feedsFrom,
            PartTemplate ownerTemplate, string ownerSubPartId, string consumerId,
            ref List<(string SubPartId, string Container)> containers, ref List<string> connectors)
        {
            if (feedsFrom.IsContainer)
            {
                // By default the container lives on the owning template, under that template's
                // sub-part Id.
                var containerOwner = ownerTemplate;
                var containerSubPart = ownerSubPartId;
                if (feedsFrom.SubPart.Length > 0)
                {
                    PartTemplate subTemplate = null;
                    foreach (var instance in ownerTemplate.SubPartInstances)
                    {
                        // Sub-parts are matched by `RuntimeId`, and the search stops at the first
                        // match.
                        if (instance.RuntimeId != feedsFrom.SubPart)
                            continue;

                        try
                        {
                            subTemplate = instance.GetTemplate();
                        }
                        catch
                        {
                            // A template lookup that throws ends this feed; no container is
                            // recorded.
                            DefaultCategory.Log.Error($"Consumer {consumerId} on {Id} feeds from sub-part '{feedsFrom.SubPart}' with a missing template");
                            return;
                        }
                        break;
                    }

                    if (subTemplate == null)
                    {
                        DefaultCategory.Log.Error($"Consumer {consumerId} on {Id} feeds from unknown sub-part '{feedsFrom.SubPart}'");
                        return;
                    }

                    containerOwner = subTemplate;
                    // The recorded sub-part Id becomes the named `RuntimeId` instead of the
                    // owner's.
                    containerSubPart = feedsFrom.SubPart;
                }

                var found = false;
                // Only the component Id is compared; the component's type is not checked.
                foreach (var cmp in containerOwner.Components)
                {
                    if (cmp.Id != feedsFrom.Container)
                        continue;

                    found = true;
                    break;
                }

                if (!found)
                {
                    DefaultCategory.Log.Error($"Consumer {consumerId} on {Id} feeds from unknown container '{feedsFrom.Container}'");
                }
                else
                {
                    (containers ??= new List<(string, string)>())
                        .Add((containerSubPart, feedsFrom.Container));
                }
                return;
            }

            // Connector feeds are always checked against this part's connectors, whichever
            // template owns the consumer.
            foreach (var connector in Connectors)
            {
                if (connector.Id == feedsFrom.Connector)
                {
                    (connectors ??= new List<string>()).Add(feedsFrom.Connector);
                    return;
                }
            }

            DefaultCategory.Log.Error($"Consumer {consumerId} on {Id} feeds from unknown connector '{feedsFrom.Connector}'");
        }

        /// <summary>
        /// Compares every pair of components and logs one error per pair sharing both runtime type
        /// and Id. For example, three same-type modules named "x" give three errors. Different
        /// types may share an Id.
        /// </summary>
        private void WarnOnDuplicateModuleIds()
        {
            for (var i = 0; i < Components.Count; i++)
            {
                var first = Components[i];
                for (var j = i + 1; j < Components.Count; j++)
                {
                    var second = Components[j];
                    if (first.GetType() != second.GetType() || first.Id != second.Id)
                        continue;

                    // Uses the name of the enclosing type when the template data class is nested,
                    // otherwise the class's own name.
                    var kind = first.GetType().DeclaringType?.Name ?? first.GetType().Name;
                    DefaultCategory.Log.Error($"Part {Id} has two {kind} modules named '{first.Id}'; give them distinct Ids");
                }
            }
        }

        /// <summary>
        /// Returns the first template whose Id equals the connector's Id, or null when none does.
        /// </summary>
        public Part.Connector.TemplateBase GetConnectorTemplate(Part.Connector connector)
        {
            foreach (var connectorTemplate in Connectors)
            {
                if (connector.Id.Equals(connectorTemplate.Id))
                {
                    return connectorTemplate;
                }
            }
            return null;
        }

        /// <returns>corresponding connectors that this joins with </returns>
        public Span<Part.Connector> GetSiblingConnectors(Part.Connector connector, Part.Connector[] pooledArray)
        {
            // Reads the template from the connector's own part rather than from `this`.
            var part = connector.Parent;
            var template = part.Template;
            var connectorTemplate = template.GetConnectorTemplate(connector);
            if (connectorTemplate == null)
                return Span<Part.Connector>.Empty;

            // `pooledArray` must be at least as long as the template's sibling list, or indexing
            // throws. Siblings with no instance on the part are skipped.
            var count = 0;
            foreach (var siblingRef in connectorTemplate.SymmetrySiblings)
            {
                var siblingConnector = part.GetConnectorInstance(siblingRef);
                if (siblingConnector == null)
                    continue;

                pooledArray[count] = siblingConnector;
                count++;
            }
            // The returned span points into `pooledArray`, so it stays valid only until the caller
            // reuses that array.
            return count == 0 ? Span<Part.Connector>.Empty : pooledArray.AsSpan()[..count];
        }
    }
    
    /// <summary>
    /// Identical to `PartTemplate` except that the constructor sets `IsSubPart`.
    /// </summary>
    public class SubPartTemplate : PartTemplate
    {
        public SubPartTemplate()
        {
            IsSubPart = true;
        }
    }

    /// <summary>
    /// Game data for a part. The constructor sets `_isGameData`, so the base `OnDataLoad` does not
    /// register it.
    /// </summary>
    public class PartGameDataReference : PartTemplate
    {
        public PartGameDataReference()
        {
            _isGameData = true;
        }
        
        public override void OnDataLoad(Mod mod)
        {
            // Children are loaded first, so the entry is complete before it is registered or
            // merged.
            base.OnDataLoad(mod);
            if (!IsReferenceable)
                return;

            // When `Register` returns false, the entry already listed under this Id takes in this
            // object's data through `ApplyGameData`. If no entry is found, nothing happens.
            if (!ModLibrary.Register(this))
            {
                var partReference = ModLibrary.AllPartGameDataReferences.Find(KeyHash.Make(Id.AsSpan()));
                partReference?.ApplyGameData(this);
            }
        }
    }

    /// <summary>
    /// Game data for a sub-part: sets both the game-data flag and `IsSubPart`.
    /// </summary>
    public class SubPartGameDataReference : PartGameDataReference
    {
        public SubPartGameDataReference()
        {
            IsSubPart = true;
        }
    }

    /// <summary>
    /// Serialized connector record with two attributes: an index and a `ConnectedLocalInstanceId`.
    /// </summary>
    public class PartConnectorInstance
    {
        [XmlAttribute("Index")] 
        public int Index;

        [XmlAttribute("ConnectedLocalInstanceId")]
        public ulong ConnectedLocalInstanceId;

        public PartConnectorInstance() { }
    }

    public class PartSymmetryInstance
    {
        /// <summary>
        /// Has no initializer, unlike `PartLocalInstanceIds`, so it stays null until it is
        /// assigned.
        /// </summary>
        [XmlElement("Layer")]
        public List<SymmetryLayerInstance> Layers;

        public PartSymmetryInstance() { }
    }

    public class SymmetryLayerInstance
    {
        [XmlAttribute("BaseLocalInstanceId")]
        public uint BaseLocalInstanceId;

        [XmlAttribute("Order")]
        public int Order;

        /// <summary>
        /// Each `PartRef` element adds one uint to this list.
        /// </summary>
        [XmlElement("PartRef")]
        public List<uint> PartLocalInstanceIds = new List<uint>();

        public SymmetryLayerInstance() { }
    }
}
