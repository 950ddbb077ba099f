/*
 * Describes a whole character by combining references for its core, attachments, fur, expressions,
 * animations, masks and textures, plus a helmet mask and a blink animation. OnDataLoad loads each
 * part that is present. It then uses the core's resolved body source to decide whether this
 * character is a full definition to register with ModLibrary or a pointer by Id. Get resolves
 * pointers from the registry. The string constructor builds a pointer directly, with no data load.
 */
using DORDEREN;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterReference : SerializedId, IKeyed
{
    public StringReference Personality;

    public CharacterCoreReference CharacterCore;

    public CharacterAttachmentReference CharacterHelmet;

    public CharacterAttachmentReference CharacterVisor;

    public CharacterAttachmentReference CharacterMMU;

    [XmlElement("CosmeticAttachments")]
    public List<CharacterAttachmentReference> CosmeticAttachments;

    public CharacterFurReference CharacterFur;

    public CharacterExpressionsReference CharacterExpressions;

    public CharacterMMUAnimationsReference CharacterMMUAnimations;

    public CharacterGroundAnimationsReference CharacterGroundAnimations;

    public CharacterAnimationMasksReference CharacterAnimationMasks;

    public CharacterTexturesReference CharacterTextures;

    public Gltf2Reference AnimHelmetMask;

    /// <summary>
    /// Blink animation to use as a base for generating other expression blinks from
    /// </summary>
    public Gltf2Reference BlinkAnim;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlIgnore]
    private bool _isReference;
    public override bool IsReference() => _isReference;

    public override SerializedId Populate() => throw new NotImplementedException();

    public override TableString.Row ToRow() => throw new NotImplementedException();

    public CharacterReference()
    { }

    /// <summary>
    /// Creates a reference-only instance for an Id. The hash and referenceable flag are set here
    /// rather than during a data load.
    /// </summary>
    public CharacterReference(string characterId)
    {
        Id = characterId;
        // A null or empty Id leaves the pointer unreferenceable, so Get returns the instance
        // itself instead of looking it up.
        IsReferenceable = !string.IsNullOrEmpty(Id);
        SetHash();
        _isReference = true;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        CharacterCore?.OnDataLoad(mod);

        CharacterHelmet?.OnDataLoad(mod);

        CharacterVisor?.OnDataLoad(mod);

        CharacterMMU?.OnDataLoad(mod);

        // CosmeticAttachments must be non-null here; only null entries inside it are skipped.
        foreach(var attachment in CosmeticAttachments)
        {
            if (attachment != null)
                attachment.OnDataLoad(mod);
        }

        CharacterFur?.OnDataLoad(mod);

        CharacterExpressions?.OnDataLoad(mod);

        CharacterMMUAnimations?.OnDataLoad(mod);

        CharacterGroundAnimations?.OnDataLoad(mod);

        CharacterAnimationMasks?.OnDataLoad(mod);

        CharacterTextures?.OnDataLoad(mod);

        // This must run after CharacterCore.OnDataLoad, so that the core's own pointer flag is set
        // before Get resolves it. With no core the expression is null and the character becomes a
        // pointer. If the core points at an Id registered earlier with a BodySource, the character
        // is a full definition.
        _isReference = CharacterCore?.Get().BodySource == null;

        AnimHelmetMask?.OnDataLoad(mod);

        BlinkAnim?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterReference>(Id);
        }
        return this;
    }
}
