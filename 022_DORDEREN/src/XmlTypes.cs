/*
 * XML data types that identify an item either by number or by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Core;
using DORDEREN;
using Microsoft.Extensions.Logging;
using DORDEREN.Rendering;

namespace DORDEREN
{
    /// <summary>
    /// Bone reference given by Name, which AsIntList resolves against a skeleton, or by raw Value
    /// when Name is empty.
    /// </summary>
    public class StringIntReference
    {
        [XmlAttribute("Value")] public int Value;
        [XmlAttribute("Name")] public string? Name;
    }

    [XmlRoot(("SubAsset"))]
    public class SubAssetReference
    {
        [XmlAttribute] public int Index = -1;
        [XmlAttribute] public string Name = string.Empty;

        public SubAssetReference()
        {
        }

        public SubAssetReference(int f) => Index = f;

        /// <summary>
        /// Valid when it has a non-negative Index or a non-empty Name.
        /// </summary>
        public bool IsValid() => Index >= 0 || !string.IsNullOrEmpty(Name);

        /// <summary>
        /// Name wins: the first case-insensitive match in names gives its position, so Name "Hip"
        /// in ["root", "hip"] gives 1. With no match or null names it falls back to Index, and
        /// throws when Index is still -1.
        /// </summary>
        public int GetIndex(IReadOnlyList<string>? names)
        {
            if (!string.IsNullOrEmpty(Name))
            {
                if (names != null)
                {
                    for (var i = 0; i < names.Count; i++)
                    {
                        if (string.Equals(names[i], Name, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            return i;
                        }
                    }
                }
            }

            if (Index < 0)
                throw new Exception($"{nameof(SubAssetReference)} {Name} has no index found");
            return Index;
        }
    }
}
