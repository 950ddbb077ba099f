/*
 * Widget drawn inside a popup of type T at a given width; contravariant in T.
 */
namespace DORDEREN;

public interface IPopupWidget<in T> where T : Popup
{
    void DrawUi(T parent, float width);
}
