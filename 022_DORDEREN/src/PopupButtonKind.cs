/*
 * Popup button styles: neutral, primary and danger.
 */
namespace DORDEREN;

public enum PopupButtonKind
{
    Neutral,
    Primary,
    Danger
}
