/*
 * Comboable item that also carries a ushort value.
 */
namespace DORDEREN;

public interface IUShort : IComboable
{
    ushort GetValue();
}
