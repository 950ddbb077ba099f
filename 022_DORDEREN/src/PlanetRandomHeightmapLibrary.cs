/*
 * Looks up planet random heightmap collections by key, hashing a string into a KeyHash first, in
 * one shared collection; it returns null when nothing is found.
 */
using System;

namespace DORDEREN;

public static class PlanetRandomHeightmapLibrary
{
    public static RandomHeightmapCollection? Find(string hash) => Find(KeyHash.Make(hash.AsSpan()));
    public static RandomHeightmapCollection? Find(KeyHash hash) => Lookup.Find(hash);
    
    public static readonly SerializedCollection<RandomHeightmapCollection> Lookup = new("planet heightmaps");
}
