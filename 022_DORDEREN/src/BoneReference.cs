/*
 * Serializes as a Bone element; GetIndex(Skeleton) passes the skeleton's bone names to the
 * inherited name-list lookup.
 */
using System.Xml.Serialization;
using RenderCore.Animation;

namespace DORDEREN;

[XmlRoot("Bone")]
public class BoneReference : SubAssetReference
{
    public BoneReference()
    {
    }

    public BoneReference(int f) => Index = f;

    public int GetIndex(Skeleton skeleton) => GetIndex(skeleton.BoneNames);
}
