/*
 * Memberless abstract template base shared by planetary and terrestrial body templates.
 */
namespace DORDEREN;

public abstract class StaticCelestialTemplate : CelestialTemplate;
