/*
 * Packs a vehicle's situation into one byte: bit value 1 means on rails, and the two bits above it
 * hold a SurfaceContact, with terrain as 2 and ocean as 4. The enum names every combination, from
 * 0 (Maneuvering: no contact, off rails) to 7 (both contacts, on rails). SituationEx reads and
 * rebuilds the two components through shifts and masks, and SurfaceContact.ToSituationFlag moves a
 * contact value into position.
 */
using System.Runtime.CompilerServices;
namespace DORDEREN;

public enum Situation : byte
{
    Maneuvering = 0,
    OnRails = 1,
    TouchingTerrain = 2,
    Landed = 3,
    FreeInOcean = 4,
    FreeInOceanOnRails = 5,
    BothContact = 6,
    BothContactOnRails = 7
}
public static class SituationEx
{
    /// <summary>
    /// These are the two settings of the on-rails bit; FromComponents writes the same 0 or 1.
    /// </summary>
    public const byte OffRailsFlag = 0;
    public const byte OnRailsFlag = 1;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsSet(this Situation self, Situation other) => EnumEx.IsSet((int)(byte)self, (int)(byte)other);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAnyContact(this Situation sit) => sit.GetSurfaceContact() != SurfaceContact.None;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasTerrainContact(this Situation sit) => sit.IsSet(SurfaceContact.Terrain.ToSituationFlag());

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasOceanContact(this Situation sit) => sit.IsSet(SurfaceContact.Ocean.ToSituationFlag());

    /// <summary>
    /// Requires ocean contact alone and ignores the rails bit: FreeInOceanOnRails (5) shifts to 2
    /// and passes, while BothContact (6) shifts to 3 and fails.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFreeInOcean(this Situation sit) => sit.GetSurfaceContact() == SurfaceContact.Ocean;

    /// <summary>
    /// Passes 3, which combines the terrain bit (2) and the on-rails bit (1); Landed is 3 and
    /// BothContactOnRails is 7.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsAsleepOnTerrain(this Situation sit) => EnumEx.IsSet((int)(byte)sit, 3);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsAsleepOnSurface(this Situation sit) => sit.HasAnyContact() && sit.IsOnRails();

    /// <summary>
    /// Dropping the on-rails bit leaves the contact value, for example Landed 3 &gt;&gt; 1 = 1
    /// (Terrain) and BothContactOnRails 7 &gt;&gt; 1 = 3 (TerrainAndOcean).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SurfaceContact GetSurfaceContact(this Situation sit) => (SurfaceContact)(byte)((byte)sit >> 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsOnRails(this Situation sit) => EnumEx.IsSet((int)(byte)sit, 1);

    /// <summary>
    /// Replaces both contact bits at once while keeping the rails bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation WithSurfaceContact(this Situation sit, SurfaceContact surfaceContact) => FromComponents(surfaceContact, sit.IsOnRails());

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation WithTerrainContact(this Situation sit, bool hasTerrainContact)
    {
        // Sets or clears only the terrain bit and keeps the ocean and rails bits; Landed (3) with
        // false becomes 3 & ~2 = 1, which is OnRails.
        if (hasTerrainContact)
        {
            return sit | SurfaceContact.Terrain.ToSituationFlag();
        }
        return sit & ~(SurfaceContact.Terrain.ToSituationFlag());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation WithOceanContact(this Situation sit, bool hasOceanContact)
    {
        if (hasOceanContact)
        {
            return sit | SurfaceContact.Ocean.ToSituationFlag();
        }
        return sit & ~(SurfaceContact.Ocean.ToSituationFlag());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation WithOnRails(this Situation sit, bool isOnRails) => FromComponents(sit.GetSurfaceContact(), isOnRails);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation FromComponents(SurfaceContact surfaceContact, bool isOnRails)
    {
        // For example, Ocean with rails on gives (2 << 1) | 1 = 5, which is FreeInOceanOnRails.
        byte b = (isOnRails ? (byte)1 : (byte)0);
        return (Situation)((byte)surfaceContact.ToSituationFlag() | b);
    }
}
