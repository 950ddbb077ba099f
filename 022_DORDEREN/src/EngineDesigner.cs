using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Tomlet.Attributes;

namespace DORDEREN
{
	/// <summary>
	/// Build Combustor + DeLavalNozzle part templates from a stable reaction, a combustion chamber pressure,
	/// and a design exhaust pressure (lower at high altitude).
	/// </summary>
	public static class EngineDesigner
	{
		/// <summary>Serializes one root element without an XML declaration or namespaces.</summary>
		private static string SerializeTemplateFragment(XmlSerializer serializer, object value)
		{
			var namespaces = new XmlSerializerNamespaces();
			// The empty prefix mapping stops XmlSerializer from adding the xsi and xsd namespace
			// attributes to the root.
			namespaces.Add("", "");

			var settings = new System.Xml.XmlWriterSettings
			{
				OmitXmlDeclaration = true,
				Indent = true,
			};

			using var stringWriter = new System.IO.StringWriter();
			// The XmlWriter is disposed before the StringWriter is read, so all buffered output is
			// flushed into it.
			using (var xmlWriter = System.Xml.XmlWriter.Create(stringWriter, settings))
			{
				serializer.Serialize(xmlWriter, value, namespaces);
			}

			return stringWriter.ToString();
		}

		#region Test member fields

		private static DORDEREN.Reaction _combustionProcess = null;
		private static float _mixtureRatio = 0f;

		private static float _exitDiameterCm = 226f;

		private static float _exhaustPressureMBar = 400f;
		private static float _chamberPressureBar = 47;
		private static float _areaRatio = 25;

		private static float _thermalEfficiencyPct = 95;
		private static float _flowEfficiencyPct = 95;
		private static float _expansionEfficiencyPct = 95;

		private static bool _isAtmospheric = false;

		// Serializers for the emitted template fragments.
		private static readonly XmlSerializer CombustorFragmentSerializer = new XmlSerializer(
			typeof(CombustorTemplate),
			new XmlRootAttribute("Combustor"));

		private static readonly XmlSerializer NozzleFragmentSerializer = new XmlSerializer(
			typeof(DeLavalNozzleTemplate),
			new XmlRootAttribute("DeLavalNozzle"));
		#endregion
	}

	/// <summary>
	/// One place a part is fed from. Exactly one of the three names is present:
	/// a tank substance ("Container" for the owning part's own, "SubPart.Container"
	/// for a child's), a connector of the owning part's own ("Connector"), or
	/// "Parent" to be fed by what the owning part is itself fed by.
	/// </summary>
	public class FeedsFromReference
	{
		[XmlAttribute]
		public string Container = "";

		[XmlAttribute]
		public string SubPart = "";

		[XmlAttribute]
		public string Connector = "";

		[XmlAttribute]
		public bool Parent;

		public bool IsContainer => Container.Length > 0;

		/// <summary>
		/// An empty string counts as absent. SubPart is not counted, because it only qualifies
		/// Container.
		/// </summary>
		public bool IsValid => (Container.Length > 0 ? 1 : 0)
			+ (Connector.Length > 0 ? 1 : 0)
			+ (Parent ? 1 : 0) == 1;

		public void OnDataLoad(Mod mod, string ownerId)
		{
			// Problems are logged, not thrown, so loading continues with the entry as authored.
			if (!IsValid)
			{
				DefaultCategory.Log.Error($"FeedsFrom on {ownerId} must name exactly one of " +
					$"Container, Connector, or Parent");
			}
			if (SubPart.Length > 0 && !IsContainer)
			{
				DefaultCategory.Log.Error($"FeedsFrom on {ownerId} names a SubPart but no Container");
			}
		}
	}

	/// <summary>
	/// What turns a bare piece of hardware into a consumer.
	///
	/// The connector supplies what it connects to; this supplies what it draws from.
	/// </summary>
	public class ConsumerFeedWiring : SubPartIdReference
	{
		[XmlElement("FeedsFrom")]
		public List<FeedsFromReference> FeedsFrom = new();

		public override void OnDataLoad(Mod mod)
		{
			base.OnDataLoad(mod);

			if (FeedsFrom.Count == 0)
			{
				DefaultCategory.Log.Error($"ConsumerFeedWiring for {Id} wires no feed points");
			}

			foreach (var entry in FeedsFrom)
			{
				entry.OnDataLoad(mod, Id);

				// FeedsFromReference accepts Parent, but this wiring rejects it. The error is
				// logged and the entry is kept.
				if (entry.Parent)
				{
					DefaultCategory.Log.Error($"ConsumerFeedWiring for {Id} cannot itself defer to Parent");
				}
			}
		}
	}

	/// <summary>
	/// A template-side propellant consumer.
	/// </summary>
	public abstract class RocketCoreTemplate : SerializedId
	{
		[XmlElement("FeedsFrom")]
		public List<FeedsFromReference> FeedsFrom = new();

		public override void OnDataLoad(Mod mod)
		{
			base.OnDataLoad(mod);

			if (FeedsFrom.Count == 0)
			{
				// Logged only. The core still loads with an empty feed list.
				DefaultCategory.Log.Error($"Rocket core {Id} declares no FeedsFrom feed points; it will reach no propellant");
			}

			foreach (var entry in FeedsFrom)
				entry.OnDataLoad(mod, Id);
		}

		public abstract RocketCore Create(Part part);
	}

	public class ReactionReference : SerializedReference
	{
		/// <summary>
		/// Mixture ratio for a mixture reaction.
		///
		/// Required for mixtures and ignored for fixed reactions.
		/// </summary>
		[XmlElement]
		public double? MixtureRatio;

		public ReactionReference()
		{
		}

		public ReactionReference(string id)
			: base(id)
		{
		}
	}

	public class CombustorTemplate : RocketCoreTemplate
	{
		public const float MINIMUM_PULSE_TIME = 0.001f;
		public const float MINIMUM_THROTTLE = 0.01f;

		[XmlElement]
		public ReactionReference Reaction = new();

		[XmlElement]
		public PressureReference MaxPressure = new PressureReference(5000000.0);

		[XmlElement]
		public DoubleReference ThermalEfficiency = new(1);

		/// <summary>
		/// The default of 1 allows no throttling unless a lower value is authored. OnDataLoad
		/// clamps it to 0.01 to 1.
		/// </summary>
		[XmlElement]
		public DoubleReference MinimumThrottle = new(1);

		[XmlElement]
		public TimeSpanReference MinimumPulseTime = new(CombustorTemplate.MINIMUM_PULSE_TIME);

		[XmlElement("Plumbing")]
		public PlumbingClass Plumbing;

		/// <summary>
		/// Reaction this combustor will actually burn.
		///
		/// A fixed reaction passes through. A mixture is resolved at the reference's MixtureRatio
		/// through AtMixtureRatio; any other reaction cannot drive a combustor.
		/// </summary>
		public FixedReaction ResolveReaction(Reaction reaction)
		{
			// Resolution never returns null. A mixture with no MixtureRatio, or any other reaction
			// kind, throws.
			return reaction switch
			{
				FixedReaction fixedReaction => fixedReaction,

				MixtureReaction mixtureReaction => Reaction.MixtureRatio is double ratio
					? mixtureReaction.AtMixtureRatio((float)ratio)
					: throw new Exception(
						$"Combustor {Id} must specify a MixtureRatio for mixture reaction {reaction.Id}"),

				_ => throw new Exception($"Reaction {reaction.Id} cannot drive combustor {Id}; a thermal core is required"),
			};
		}

		public CombustorConfig CreateConfig(FixedReaction reaction)
		{
			return new CombustorConfig
			{
				Lut = reaction.Lut,
				CombustionPressureMax = (float)MaxPressure,
				ThermalEfficiency = (float)ThermalEfficiency,
			};
		}

		public override RocketCore Create(Part part)
		{
			var reaction = ResolveReaction(SubstanceLibrary.GetReactionOrThrow(Reaction.Hash, Reaction.Id));

			var combustor = new Combustor(Id)
			{
				Parent = part,
				MinimumPulseTime = (float)MinimumPulseTime.GetSeconds(),
				MinimumThrottle = (float)MinimumThrottle,
				Reaction = reaction,
				Config = CreateConfig(reaction),
				PlumbingCapability = Plumbing.ToCapability()
			};

			return combustor;
		}

		public override void OnDataLoad(Mod mod)
		{
			base.OnDataLoad(mod);

			Reaction.OnDataLoad(mod);
			MaxPressure.OnDataLoad(mod);
			ThermalEfficiency.OnDataLoad(mod);
			MinimumThrottle.OnDataLoad(mod);
			MinimumPulseTime.OnDataLoad(mod);

			// The references are loaded first so their values are resolved before clamping. Each
			// is then replaced by a plain reference holding the clamped value, so 0.001 becomes
			// 0.01 and 1.5 becomes 1.
			MinimumThrottle = new DoubleReference(Math.Clamp((double)MinimumThrottle
				, MINIMUM_THROTTLE
				, 1.0));

			// 1 millisecond
			MinimumPulseTime = new TimeSpanReference(Math.Max((double)MinimumPulseTime, MINIMUM_PULSE_TIME));
		}

		public override SerializedId Populate() => this;

		public override TableString.Row ToRow()
		{
			return TableString.Row.Create
			([
				"Combustor",
				Id
			]);
		}
	}

	/// <summary>
	/// A solid grain that burns on its own.
	/// </summary>
	public class SolidMotorTemplate : RocketCoreTemplate
	{
		[XmlElement]
		public ReactionReference Reaction = new();

		[XmlElement]
		public DoubleReference ThermalEfficiency = new(1);

		[XmlElement]
		public PressureReference DefaultPressure = new(7_000_000.0);

		/// <summary>Grain geometry. When omitted the library's default geometry is used.</summary>
		[XmlElement]
		public SerializedReference Grain = new();

		public override RocketCore Create(Part part)
		{
			var resolved = SubstanceLibrary.GetReactionOrThrow(Reaction.Hash, Reaction.Id);

			// Checks run in this order, and the first one to fail throws with the reaction's Id.
			if (resolved is not FixedReaction reaction || resolved.Category != ReactionCategory.Solid)
				throw new Exception($"Solid motor {Id} requires a solid reaction; got {resolved.Id}");

			if (reaction.BurnRate is not BurnRateLaw burnRate)
				throw new Exception($"Solid reaction {resolved.Id} driving motor {Id} has no burn rate law");

			if (reaction.ReactantPhases is not { Length: 1 } reactants || reactants[0] is not Solid propellant)
				throw new Exception($"Solid reaction {resolved.Id} driving motor {Id} must have exactly one solid reactant");

			// A grain authored at or past a stability edge cannot be lit at all, so reject it here.
			if ((float)DefaultPressure <= reaction.MinimumBurnPressure || (float)DefaultPressure > reaction.MaxStablePressure)
			{
				throw new Exception($"Solid motor {Id} default pressure {(double)DefaultPressure} Pa is outside {resolved.Id}'s stable range " +
					$"({reaction.MinimumBurnPressure} to {reaction.MaxStablePressure} Pa)");
			}

			// A named grain is looked up; without one the library's default geometry is used.
			var geometry = Grain.IsValid()
				? GrainGeometryLibrary.GetOrThrow(Grain.Hash, Grain.Id)
				: GrainGeometryLibrary.Default;

			var motor = new SolidMotor(Id)
			{
				Parent = part,

				// A solid motor is neither throttled nor pulsed, so it takes the
				// combustor's minimum pulse time and full thrust.
				MinimumPulseTime = CombustorTemplate.MINIMUM_PULSE_TIME,
				MinimumThrottle = 1,

				Reaction = reaction,

				AuthoredReaction = reaction,
				Lut = reaction.Lut,

				ThermalEfficiency = (float)ThermalEfficiency,
				AuthoredChamberPressure = (float)DefaultPressure,
				BurnRate = burnRate,
				Propellant = propellant,

				DefaultGeometry = geometry,
			};

			return motor;
		}

		public override void OnDataLoad(Mod mod)
		{
			base.OnDataLoad(mod);

			Reaction.OnDataLoad(mod);
			ThermalEfficiency.OnDataLoad(mod);
			DefaultPressure.OnDataLoad(mod);
			Grain.OnDataLoad(mod);
		}

		public override SerializedId Populate() => this;

		public override TableString.Row ToRow()
		{
			return TableString.Row.Create
			([
				"SolidMotor",
				Id
			]);
		}
	}

	/// <summary>
	/// Reference to a nozzle sub-part, with a scale on its area ratio.
	/// </summary>
	public class RocketNozzleReference : SubPartIdReference
	{
		/// <summary>
		/// Scale on the nozzle's design area ratio. Authored at 1.0.
		/// </summary>
		[XmlAttribute]
		public double AreaRatioMultiplier = 1d;

		public override void OnDataLoad(Mod mod)
		{
			base.OnDataLoad(mod);

			// Zero or a negative value is logged and reset to 1. A positive value scales the
			// design area ratio, so 1.2 on 25 gives 30.
			if (AreaRatioMultiplier <= 0d)
			{
				DefaultCategory.Log.Error($"Nozzle reference {Id} has a non-positive area ratio multiplier " +
					$"{AreaRatioMultiplier}; a nozzle cannot expand by nothing");
				AreaRatioMultiplier = 1d;
			}
		}
	}
}
