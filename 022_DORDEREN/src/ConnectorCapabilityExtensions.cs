/*
 * Converts authored connector flags and plumbing classes into runtime ConnectorCapability masks,
 * and merges two optional masks. BulkFluid, SolidMotorCase and DecouplerJoint must be opted in,
 * while Electricity and ServiceFluid are present unless the matching No flag is set.
 */
namespace DORDEREN;

/// <summary>
/// Extension methods for working with the connector families.
/// </summary>
public static class ConnectorCapabilityExtensions
{
	/// <summary>
	/// True only when every bit of other is set in self, so passing None always returns true.
	/// </summary>
	public static bool IsSet(this ConnectorCapability self, ConnectorCapability other) => (self & other) == other;

	public static bool IsSet(this ConnectorCapabilityFlags self, ConnectorCapabilityFlags other) =>
		(self & other) == other;

	/// <summary>
	/// For example, authored BulkFluid | NoElectricity gives BulkFluid | ServiceFluid.
	/// </summary>
	public static ConnectorCapability ToCapability(this ConnectorCapabilityFlags authored)
	{
		ConnectorCapability capability = ConnectorCapability.None;
		if (authored.IsSet(ConnectorCapabilityFlags.BulkFluid))
			capability |= ConnectorCapability.BulkFluid;

		if (authored.IsSet(ConnectorCapabilityFlags.SolidMotorCase))
			capability |= ConnectorCapability.SolidMotorCase;

		if (authored.IsSet(ConnectorCapabilityFlags.DecouplerJoint))
			capability |= ConnectorCapability.DecouplerJoint;

		if (!authored.IsSet(ConnectorCapabilityFlags.NoElectricity))
			capability |= ConnectorCapability.Electricity;

		if (!authored.IsSet(ConnectorCapabilityFlags.NoServiceFluid))
			capability |= ConnectorCapability.ServiceFluid;

		return capability;
	}

	/// <summary>
	/// Every class other than Service maps to BulkFluid.
	/// </summary>
	public static ConnectorCapability ToCapability(this PlumbingClass plumbing) =>
		plumbing == PlumbingClass.Service ? ConnectorCapability.ServiceFluid : ConnectorCapability.BulkFluid;

	/// <summary>
	/// If both values are present, the result is their bitwise AND; if only one is present, it is
	/// returned as is; if both are null, the result is Electricity | ServiceFluid. For example,
	/// BulkFluid | Electricity merged with Electricity gives Electricity.
	/// </summary>
	public static ConnectorCapability Intersect(ConnectorCapability? one, ConnectorCapability? two) => one switch
	{
		{ } value1 when two is { } value2 => value1 & value2,
		{ } value1 => value1,
		null when two != null => two.Value, _ => ConnectorCapability.Electricity | ConnectorCapability.ServiceFluid
	};
}
