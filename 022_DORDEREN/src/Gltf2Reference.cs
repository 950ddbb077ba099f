/*
 * XML-serialized descriptor of a glTF asset that either defines the asset, when it has a Source,
 * or only points to another entry by Id. OnDataLoad decides which kind an entry is and registers
 * defining entries in ModLibrary. Get then returns the registered entry for pointers, so fields
 * should be read through Get.
 */
using System.CodeDom;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Xml;
using System.Xml.Serialization;
using Core;
using DORDEREN.Rendering;


namespace DORDEREN
{
    public class Gltf2Reference : SerializedId, IKeyed
    {
        [XmlElement] public FileReference Source;
        [XmlElement] public Gltf2Reference Skeleton;
        [XmlElement] public IntegerReference AnimationStartIndex;
        [XmlElement] public IntegerReference AnimationEndIndex;
        [XmlElement] public IntegerReference AnimIndex;

        [XmlElement("Image")] public List<GltfSubReference> ImageReferences;
        [XmlElement("Material")] public List<GltfSubReference> MaterialReferences;
        [XmlElement] public Gltf2Usage? Usage;
        [XmlElement] public bool AllowEmbedded;

        [XmlIgnore]
        public int LookupIndex { get; set; }

        [XmlIgnore] bool _isReference = false;

        public override bool IsReference() => _isReference;

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            // Preload passes stop here, leaving _isReference false so that Get returns this entry
            // itself.
            if (mod.Preload) return;

            // An entry without a Source is treated as a pointer to the definition that shares its
            // Id.
            _isReference = Source == null;

            Source?.OnDataLoad(mod);
            Skeleton?.OnDataLoad(mod);

            if (_isReference)
            {
            }
            else if (IsReferenceable)
            {
                // If ModLibrary refuses the registration, this entry becomes a pointer, so Get
                // returns the registered one.
                if (!ModLibrary.Register(this)) _isReference = true;
            }
        }


        public Gltf2Reference Get()
        {
            if (IsReference())
            {
                return ModLibrary.Get<Gltf2Reference>(this.Id);
            }
            else return this;
        }
    }
}
