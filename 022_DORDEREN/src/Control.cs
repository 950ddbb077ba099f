/*
 * Marks parts that can command a vehicle and stores the vehicle name they carry. CreateComponents
 * adds one Control to a part whose template has Control data. The name is saved only when it is
 * not empty and is restored from save data. StampAll writes names across a part tree, and
 * FindWinning returns the first Control met while iterating from the root.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class ControlTemplate : IDataReference
{
    public virtual void OnDataLoad(Mod mod)
    {
    }

    public bool IsValid() => true;
}

public class Control : Module<Control>, IDisposable
{
	[XmlType(TypeName = "ControlData")]
	public new class SaveData : ModuleBase.SaveDataBase
	{
        [XmlAttribute("VehicleName")]
        public string VehicleName = "";

        public override void OnDataLoad(Mod mod)
        {
        }
    }

	public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
	{
		if (template.Control != null)
		{
			var m = new Control { Parent = part };
			part.Modules.Add(m);
		}
	}

    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // An empty name produces no save entry.
        return VehicleName.Length <= 0 ? null : new SaveData { VehicleName = VehicleName };
    }

	public override void ApplySaveData(ModuleBase.SaveDataBase saveDataBase, ModuleStateList states)
	{
		VehicleName = ((SaveData)saveDataBase).VehicleName;
    }

	public string VehicleName = "";

	public static void StampAll(PartTree parts, string vehicleName, bool onlyIfEmpty = false)
	{
		foreach (var p in parts.Parts)
		{
			var controls = p.Modules.Get<Control>();
			for (var i = 0; i < controls.Length; i++)
			{
				var c = controls[i];
				// With onlyIfEmpty set, controls that already have a name keep it.
				if (!onlyIfEmpty || c.VehicleName.Length == 0)
					c.VehicleName = vehicleName;
			}
		}
	}

	public static Control FindWinning(Part treeRoot)
	{
		var iter = new PartTreeIterator(treeRoot);
		for (var node = iter.GetNextNode(); node != null; node = iter.GetNextNode())
		{
			var controls = node.Modules.Get<Control>();
			// Returns only the first Control of the first part that has any, or null if no part
			// has one.
			if (controls.Length > 0) return controls[0];
		}
		return null;
	}
}
