
/*
 * Wraps a Celestial as a combo entry, keyed by its Id and labelled by its body template Id.
 */
namespace DORDEREN;

public struct CelestialObject(Celestial celestial) : IComboable
{
    public Celestial Celestial { get; private set; } = celestial;
    public string GetKey() => Celestial.Id;
    public string GetName() => Celestial is not null ? Celestial.BodyTemplate.Id : "N/A";
    public bool IsEnabled => true;
}
