/*
 * Groups a character's MMU animations: the default idle, the idle actions, six directional move
 * loops and the arm retract. MMUIdleDefaultAnim marks a full definition, and without it the group
 * is a pointer by Id. OnDataLoad loads the animations that are present and registers full groups
 * with ModLibrary, and Get resolves pointers from there.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterMMUAnimationsReference : SerializedId, IKeyed
{
    /// <summary>
    /// GLTF animation ID for mmu idle default animation
    /// </summary>
    [XmlElement]
    public Gltf2Reference MMUIdleDefaultAnim;

    /// <summary>
    /// GLTF animation IDs for mmu idle action animations
    /// </summary>
    [XmlElement("MMUIdleActionsAnim")]
    public List<Gltf2Reference> MMUIdleActionsAnim;

    /// <summary>
    ///  IDs for mmu movement loop animation
    /// </summary>
    public Gltf2Reference MMUMoveLeftLoopAnim;
    public Gltf2Reference MMUMoveRightLoopAnim;
    public Gltf2Reference MMUMoveForwardLoopAnim;
    public Gltf2Reference MMUMoveBackwardLoopAnim;
    public Gltf2Reference MMUMoveUpLoopAnim;
    public Gltf2Reference MMUMoveDownLoopAnim;

    // GLTF id for mmu arm retract animation
    public Gltf2Reference MMUArmRetractAnim;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlIgnore]
    private bool _isReference;
    public override bool IsReference() => _isReference;

    public override SerializedId Populate() => throw new NotImplementedException();

    public override TableString.Row ToRow() => throw new NotImplementedException();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // The flag is decided before the animations load, so a group holding only move loops still
        // counts as a pointer and is never registered.
        _isReference = MMUIdleDefaultAnim == null;

        MMUIdleDefaultAnim?.OnDataLoad(mod);

        // The list itself must be present when this runs; only null entries inside it are skipped.
        foreach (var anim in MMUIdleActionsAnim)
        {
            if (anim != null)
                anim.OnDataLoad(mod);
        }

        MMUMoveLeftLoopAnim?.OnDataLoad(mod);
        MMUMoveRightLoopAnim?.OnDataLoad(mod);
        MMUMoveForwardLoopAnim?.OnDataLoad(mod);
        MMUMoveBackwardLoopAnim?.OnDataLoad(mod);
        MMUMoveUpLoopAnim?.OnDataLoad(mod);
        MMUMoveDownLoopAnim?.OnDataLoad(mod);

        MMUArmRetractAnim?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterMMUAnimationsReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterMMUAnimationsReference>(Id);
        }
        return this;
    }
}
