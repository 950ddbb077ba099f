/*
 * Deserialized per-phase property blocks of a substance. SubstanceTemplate.Create builds a Solid,
 * Liquid or Gas phase only from a block that is present, casting each reference to float and
 * turning the ThermalCondition list into an array. Each block's OnDataLoad forwards the mod to
 * every reference and every thermal sample, and it has to run before Create reads them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// The per-phase blocks a <Substance> sidecar can carry.
// A phase only exists where its block is declared, so absence is information as much as presence.

public class SolidTemplate
{
    [XmlElement]
    public TemperatureReference StorageTemperature = new();

    [XmlElement]
    public DensityReference StorageDensity = new();

    [XmlElement]
    public TemperatureReference MeltingTemperature = new();

    [XmlElement]
    public EnergyReference EnthalpyOfFusionPerKg = new();

    [XmlElement("ThermalCondition")]
    public List<ThermalConditionTemplate> ThermalConditions = new();

    public void OnDataLoad(Mod mod)
    {
        StorageTemperature.OnDataLoad(mod);
        StorageDensity.OnDataLoad(mod);
        MeltingTemperature.OnDataLoad(mod);
        EnthalpyOfFusionPerKg.OnDataLoad(mod);

        // Samples keep their declaration order, because CreateAll copies them one to one without
        // sorting.
        foreach (ThermalConditionTemplate thermalCondition in ThermalConditions)
        {
            thermalCondition.OnDataLoad(mod);
        }
    }
}

/// <summary>
/// Liquid adds a boiling point, a vaporization enthalpy and a minimum storage pressure. ReactantMix
/// divides mass fractions by its StorageDensity to get a mixture's mass per volume.
/// </summary>
public class LiquidTemplate
{
    [XmlElement]
    public TemperatureReference StorageTemperature = new();

    [XmlElement]
    public DensityReference StorageDensity = new();

    [XmlElement]
    public TemperatureReference BoilingTemperature = new();

    [XmlElement]
    public EnergyReference EnthalpyOfVaporizationPerKg = new();

    [XmlElement]
    public PressureReference MinStoragePressure = new();

    [XmlElement("ThermalCondition")]
    public List<ThermalConditionTemplate> ThermalConditions = new();

    public void OnDataLoad(Mod mod)
    {
        StorageTemperature.OnDataLoad(mod);
        StorageDensity.OnDataLoad(mod);
        BoilingTemperature.OnDataLoad(mod);
        EnthalpyOfVaporizationPerKg.OnDataLoad(mod);
        MinStoragePressure.OnDataLoad(mod);

        foreach (ThermalConditionTemplate thermalCondition in ThermalConditions)
        {
            thermalCondition.OnDataLoad(mod);
        }
    }
}

/// <summary>
/// Gas has no storage density and no phase-change block; molar mass is its only composition
/// property.
/// </summary>
public class GasTemplate
{
    [XmlElement]
    public MolarMassReference MolarMass = new();

    [XmlElement]
    public TemperatureReference StorageTemperature = new();

    [XmlElement("ThermalCondition")]
    public List<ThermalConditionTemplate> ThermalConditions = new();

    public void OnDataLoad(Mod mod)
    {
        MolarMass.OnDataLoad(mod);
        StorageTemperature.OnDataLoad(mod);

        foreach (ThermalConditionTemplate thermalCondition in ThermalConditions)
        {
            thermalCondition.OnDataLoad(mod);
        }
    }
}
