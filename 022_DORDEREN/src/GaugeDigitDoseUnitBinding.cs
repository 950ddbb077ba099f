/*
 * Rolling digit gauge binding whose only difference is selecting unit mode 6.
 */
namespace DORDEREN;

public class GaugeDigitDoseUnitBinding : GaugeDigitRollingUnitBinding
{
    protected override uint UnitMode => 6u;
}
