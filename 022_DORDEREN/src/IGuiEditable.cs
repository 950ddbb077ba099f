/*
 * Object that draws its own editing GUI through OnEditGui.
 */
namespace DORDEREN;

public interface IGuiEditable
{
    void OnEditGui();
}
