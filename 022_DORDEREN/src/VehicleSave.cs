/*
 * Abstract named vehicle save: subclasses supply loading and table drawing, and Populate rebuilds
 * VehicleSaveData from Id plus PartTree when one is set, otherwise from Id alone.
 */
namespace DORDEREN;

public abstract class VehicleSave : GameSave
{
    public abstract PartTree Load(Viewport viewport);

    public abstract PartTree DrawInTable(Viewport viewport);

    public PartTree PartTree { get; set; }

    public VehicleSaveData VehicleSaveData = new();

    public VehicleSave(string name) : base(name)
    {
    }

    public override void Populate()
    {
        if (PartTree != null)
            VehicleSaveData = DORDEREN.VehicleSaveData.Create(Id, PartTree);
        else
            VehicleSaveData = DORDEREN.VehicleSaveData.Create(Id);
    }
}
