/*
 * Groups a character's ground movement animations (idle, walk, run, ladder, jump, tumble, landing,
 * moon gait, swim and seated) as glTF references. AnimIdle marks a full definition, and without it
 * the group is a pointer by Id. OnDataLoad loads each animation that is present and registers full
 * groups with ModLibrary, where Get finds them for pointers.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterGroundAnimationsReference : SerializedId, IKeyed
{
    [XmlElement]
    public Gltf2Reference AnimIdle;

    public Gltf2Reference AnimWalk;
    public Gltf2Reference AnimRun;
    public Gltf2Reference AnimLadder;
    public Gltf2Reference AnimJump;

    public Gltf2Reference AnimTumble;
    public Gltf2Reference AnimJumpLand;

    public Gltf2Reference AnimMoonWalk;
    public Gltf2Reference AnimMoonRun;

    public Gltf2Reference AnimSwim;
    public Gltf2Reference AnimSwimIdle;

    public Gltf2Reference AnimSeatedIdle;

    [XmlElement("AnimSeatedIdleAction")]
    public List<Gltf2Reference> AnimSeatedIdleActions;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlIgnore]
    protected bool _isReference;
    public override bool IsReference() => _isReference;

    public override SerializedId Populate() => throw new NotImplementedException();

    public override TableString.Row ToRow() => throw new NotImplementedException();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // The flag depends on AnimIdle alone. A group that has other animations but no idle is
        // still treated as a pointer and is never registered, although its animations are still
        // loaded below.
        _isReference = AnimIdle == null;

        AnimIdle?.OnDataLoad(mod);

        AnimWalk?.OnDataLoad(mod);
        AnimRun?.OnDataLoad(mod);
        AnimLadder?.OnDataLoad(mod);
        AnimJump?.OnDataLoad(mod);
        AnimTumble?.OnDataLoad(mod);
        AnimJumpLand?.OnDataLoad(mod);

        AnimMoonWalk?.OnDataLoad(mod);
        AnimMoonRun?.OnDataLoad(mod);

        AnimSwim?.OnDataLoad(mod);
        AnimSwimIdle?.OnDataLoad(mod);

        AnimSeatedIdle?.OnDataLoad(mod);

        // Unlike the single animations, the seated idle action list may be absent, and null
        // entries inside it are skipped as well.
        if (AnimSeatedIdleActions != null)
        {
            foreach (var seatedIdleActions in AnimSeatedIdleActions)
            {
                if (seatedIdleActions != null)
                    seatedIdleActions.OnDataLoad(mod);
            }
        }

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterGroundAnimationsReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterGroundAnimationsReference>(Id);
        }
        return this;
    }
}
