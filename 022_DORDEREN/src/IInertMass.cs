/*
 * Computes offset mass properties, suffixed Asmb, from scale factors passed by readonly reference.
 */
namespace DORDEREN;

public interface IInertMass
{
    OffsetMassProperties ComputeInertMassPropertiesAsmb(in ScaleFactors scale);
}
