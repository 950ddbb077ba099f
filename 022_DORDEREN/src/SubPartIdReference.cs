/*
 * Names a module by template Id within a part, optionally narrowed to one sub-part by SubPartId;
 * an empty SubPartId means the full part itself. The Try methods return false when the sub-part or
 * module is missing, and the other two throw instead.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN
{
    public class SubPartIdReference : SerializedId
    {
        [XmlAttribute]
        public string SubPartId = string.Empty;

        private bool TryGetSubPart(Part fullPart, out Part part)
        {
            if (SubPartId.Length <= 0)
            {
                part = fullPart;
                return true;
            }

            // The first sub-part whose Id exactly equals SubPartId is used.
            ReadOnlySpan<Part> allPartsIncludingThisOne = fullPart.SubParts;
            for (int i = 0; i < allPartsIncludingThisOne.Length; i++)
            {
                Part subPart = allPartsIncludingThisOne[i];
                if (subPart.Id != SubPartId)
                    continue;

                part = subPart;
                return true;
            }

            part = null;
            return false;
        }

        public Part GetSubPart(Part fullPart)
        {
            if (!TryGetSubPart(fullPart, out Part @part))
                throw new Exception($"Part '{fullPart.Id}' has no sub-part with ID '{SubPartId}'");
            return @part;
        }

        public bool TryFindModuleById<T>(Part fullPart, out T module) where T : class
        {
            if (TryGetSubPart(fullPart, out var part))
            {
                T moduleCast = part.Modules.GetByTemplateId<T>(Id);
                if (moduleCast is not null)
                {
                    module = moduleCast;
                    return true;
                }
            }

            module = default;
            return false;
        }

        public T FindModuleById<T>(Part fullPart) where T : class
        {
            if (!TryFindModuleById(fullPart, out T module))
            {
                // GetSubPart is called again so that a missing sub-part throws its own message;
                // otherwise the module message names the resolved part.
                Part part = GetSubPart(fullPart);
                throw new Exception($"Part {part.DisplayName} ({part.InstanceId}) does not contain a {typeof(T).Name} module with Id {Id}");
            }

            return module;
        }
    }
}
