/*
 * Asks the player whether one newly found mod should be enabled. Enable sets Mod.Enabled to true,
 * No sets it to false, and either button closes the modal. The prompt text is built once from the
 * mod id in the constructor and is redrawn centred each frame.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class ConfirmModPopup : Popup
{
	private static readonly float2 SIZE_UV = new(0.32f, 0.213333f);
	public readonly ModEntry Mod;
	private readonly string _message;

	private static readonly PopupButton<ConfirmModPopup> PopupButtonYes = CreateButton<ConfirmModPopup>("Enable", popup =>
	{
		popup.Active = false;
		popup.Mod.Enabled = true;
	}, PopupButtonKind.Primary);

	private static readonly PopupButton<ConfirmModPopup> PopupButtonNo = CreateButton<ConfirmModPopup>("No", popup =>
	{
		popup.Active = false;
		popup.Mod.Enabled = false;
	}, PopupButtonKind.Neutral);

	private static readonly PopupButton<ConfirmModPopup>[] ButtonMatrix = new[] { PopupButtonYes, PopupButtonNo };

	private ConfirmModPopup(ModEntry modEntry)
	{
		Mod = modEntry;
		_message = $"A new mod with id '{Mod.Id}' has been found, do you want it enabled?";
	}

	public static ConfirmModPopup Create(ModEntry modEntry) => new ConfirmModPopup(modEntry);

	protected override void OnDrawUi()
	{
		if (!BeginConsoleModal(WindowId, "MOD FOUND".AsSpan(), SIZE_UV))
			return;

		ConsoleStyle.BeginBody();
		ConsoleStyle.PushWidgetStyle();
		CenteredWrappedText(_message.AsSpan());
		EndConsoleBody();

		DrawConsoleButtonRow(this, ButtonMatrix);
		EndConsoleModal();
	}
}
