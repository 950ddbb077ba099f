using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using RenderCore.Input;

namespace DORDEREN;

/**
 * <summary>
 * Popup windows are created with <see cref="BeginConsoleModalSized">BeginConsoleModalSized(ReadOnlySpan&lt;char&gt;, 
 * ReadOnlySpan&lt;char&gt;, float2)</see> or <see cref="BeginConsoleModal">BeginConsoleModal(ReadOnlySpan&lt;char&gt;, 
 * ReadOnlySpan&lt;char&gt;, float2, bool)</see>. They support buttons with <see cref="ConsoleStyle">ConsoleStyle</see> and the
 * checkboxes <see cref="PopupCheckbox&lt;T&gt;">PopupCheckbox&lt;T&gt;</see>.
 * </summary>
 */
public abstract class Popup
{
	/// <summary>
	/// The default popup size in screen position coordinaties (<see cref="float2">float2</see>).
	/// </summary>
	public static readonly float2 DEFAULT_SIZE_UV = new(0.32f, 0.213333f);

	/// <summary>
	/// Closing a popup only clears this flag. DrawAll removes it from the list on its next call,
	/// and OnKeyAll skips it until then.
	/// </summary>
	public bool Active = true;

	protected readonly string PopupId;
	protected readonly string WindowId;

	/// <summary>
	/// A default "okay" button that closes the popup.
	/// </summary>
	public static readonly PopupButton<Popup> PopupButtonOkay =
		CreateButton<Popup>("OKAY", popup => { popup.Active = false; }, PopupButtonKind.Neutral);

	/// <summary>
	/// A default "cancel" button that closes the popup.
	/// </summary>
	public static readonly PopupButton<Popup> PopupButtonCancel =
		CreateButton<Popup>("CANCEL", popup => { popup.Active = false; }, PopupButtonKind.Neutral);

	/// <summary>
	/// Every constructed popup registers itself here, so creating one is what opens it. AnyOpen
	/// stays true for a closed popup until DrawAll removes it.
	/// </summary>
	private static readonly List<Popup> Popups = [];

	/// <summary>
	/// This counter is never decremented, so popup ids stay distinct even after earlier popups
	/// close.
	/// </summary>
	private static int _popupCount = 0;
	const ImGuiWindowFlags MODAL_FLAGS = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove |
										 ImGuiWindowFlags.NoScrollbar;
	const float SCREEN_MARGIN = 40f;

	private float2 _measuredBodyContent;
	private bool _hasMeasuredBodyContent;

	protected abstract void OnDrawUi();

	/**
	 * <summary>
	 * Returns whether there are any open popups.
	 * </summary>
	 */
	public static bool AnyOpen => Popups.Count > 0;

	/**
	 * <summary>
	 * Handles drawing popup ImGui windows. Is not needed for `MessageBox`.
	 * </summary>
	 */
	public static void DrawAll()
	{
		// Inactive popups are removed before enumerating. OnDrawUi must not construct a new popup,
		// because adding to this list during the foreach makes List<T> throw.
		Popups.RemoveAll(popup => !popup.Active);

		foreach (var popup in Popups)
		{
			popup.OnDrawUi();
			
			// Drawing stops after this popup if ImGui reports no top-most modal, or one whose Ctx
			// is set. Any exception from this query is swallowed and the loop moves to the next
			// popup.
			try
			{
				var modal = ImGui.Internal.GetTopMostPopupModal();
				if (modal.IsNull()) break;
				if (modal.Ctx.IsNotNull()) break;
			}
			catch { }
		}
	}

	protected Popup()
	{
		// The counter is read before it is incremented, so the first popup gets "~Popup0".
		// WindowId prefixes the runtime type name, for example "Foo~Popup3".
		PopupId = $"~Popup{_popupCount}";
		_popupCount++;
		WindowId = GetType().Name + PopupId;
		// Registration happens before the subclass constructor body runs. If that body throws, the
		// partly built popup stays in the list and DrawAll will still call OnDrawUi on it.
		Popups.Add(this);
	}

	public static bool OnKeyAll(GlfwKeyEvent keyEvent)
	{
		foreach (var popup in Popups)
		{
			// Popups are offered keys in creation order. The first active listener that returns
			// true consumes the key, and later popups never see it.
			if (popup is not IKeyListener keyListener) continue;
			if (!popup.Active) continue;
			if (keyListener.OnKey(keyEvent))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Create a new button for a popup with a type of the parent popup.
	/// </summary>
	/// <param name="text">the text of the button</param>
	/// <param name="method">what happens when the button is clicked</param>
	/// <typeparam name="TPopup">the type of the popup that it's for</typeparam>
	public static PopupButton<TPopup> CreateButton<TPopup>(string text, Action<TPopup> method,
		PopupButtonKind kind = PopupButtonKind.Neutral) where TPopup : Popup
		=> new(text, method, kind);

	/// <summary>
	/// Creates a new ImGui modal console-style popup window. Should be matched with the ending title, `ImGui.End()` where `hasFooter` is `false`
	/// or `EndConsoleModal()`.
	/// </summary>
	/// <param name="id">the id of the modal</param>
	/// <param name="title">the title of the modal</param>
	/// <param name="sizeUv">the percentage size of the screen space it takes upu</param>
	protected bool BeginConsoleModal(ReadOnlySpan<char> id, ReadOnlySpan<char> title, float2 sizeUv, bool hasFooter = true)
		=> BeginConsoleModalSized(id, title, ScreenReference.UvToPixels(sizeUv) * GameSettings.GetInterfaceScale(), hasFooter);

	protected bool BeginConsoleModalSized(ReadOnlySpan<char> id, ReadOnlySpan<char> title, float2 sizePixels, bool hasFooter = true)
	{
		// Clamping runs after fitting, so growth from the measured body can never push the modal
		// past the window.
		var sized = FitBodyHeight(sizePixels, hasFooter);
		sized = ClampToScreen(sized);
		return ConsoleStyle.BeginModal(id, title, sized, hasFooter, MODAL_FLAGS);
	}

	/**
	 * <summary>
	 * Expands the authored popup height only when subclasses have recorded their
	 * rendered cursor after the previous body draw. The first frame keeps the authored UI size.
	 * </summary>
	 */
	private float2 FitBodyHeight(float2 authoredSizePixels, bool hasFooter)
	{
		// Nothing has been measured yet, so the first frame uses the authored size.
		if (!_hasMeasuredBodyContent)
			return authoredSizePixels;

		// Padding is counted twice, once above and once below the body. Example: titlebar 30,
		// footer 40, padding 10 and body 200 give 290, which replaces an authored 250.
		float nonBodyHeight = ConsoleStyle.TitlebarHeight + (hasFooter ? ConsoleStyle.FooterHeight : 0.0f)
			+ ConsoleStyle.ContentPaddingPx * 2.0f;
		float desiredHeight = nonBodyHeight + _measuredBodyContent.Y;

		// Height only grows and is never made smaller than the authored size. Width is always the
		// authored width.
		return new float2(authoredSizePixels.X, MathF.Max(authoredSizePixels.Y, desiredHeight));
	}

	/**
	 * <summary>
	 * Clamps the final modal extent to the viewport without modifying the authored UV size.
	 * </summary>
	 */
	private static float2 ClampToScreen(float2 sizePixels)
	{
		var screenSize = Program.GetWindow().Size.Unpack();
		// The 40-pixel margin is taken off the total extent, so a 1920x1080 window allows at most
		// 1880x1040. Max keeps a tiny window at 0 instead of a negative size.
		float availableWidth = MathF.Max(0.0f, screenSize.X - SCREEN_MARGIN);
		float availableHeight = MathF.Max(0.0f, screenSize.Y - SCREEN_MARGIN);

		return new(
			MathF.Min(sizePixels.X, availableWidth),
			MathF.Min(sizePixels.Y, availableHeight)
		);
	}

	/// <summary>
	/// Records body content height and pops matching widget theme at end of a body area.
	/// </summary>
	protected void EndConsoleBody()
	{
		ConsoleStyle.PopWidgetStyle();
		// The cursor is read before EndBody closes the body area, so it measures body content
		// only. The value is used on the next BeginConsoleModal call, which is why the height fits
		// one frame late.
		_measuredBodyContent = new(0.0f, ImGui.GetCursorPosY());
		_hasMeasuredBodyContent = true;
		ConsoleStyle.EndBody();
	}

	/// <summary>
	/// Ends a console modal.
	/// </summary>
	protected static void EndConsoleModal() => ConsoleStyle.EndModal();

	protected static void CenteredText(ReadOnlySpan<char> text)
	{
		var available = ImGui.GetContentRegionAvail();
		float textWidth = ImGui.CalcTextSize(text).X;

		// Text as wide as the region or wider gets no padding and starts at the current cursor.
		if (textWidth < available.X)
		{
			float pad = (available.X - textWidth) * 0.5f;
			ImGui.SetCursorPosX(ImGui.GetCursorPosX() + pad);
		}

		ImGui.Text(text);
	}

	/// <summary>
	/// Greedy word wrap that breaks only on spaces. Leading spaces on each line are dropped, and
	/// each line is centred on its own.
	/// </summary>
	protected static void CenteredWrappedText(ReadOnlySpan<char> text)
	{
		float availableWidth = ImGui.GetContentRegionAvail().X;
		int lineStart = 0;
		while (lineStart < text.Length)
		{
			while (lineStart < text.Length && text[lineStart] == ' ') lineStart++;
			if (lineStart >= text.Length) break;

			int lineEnd = lineStart;
			int wordEnd = lineStart;
			while (wordEnd < text.Length)
			{
				int scan = wordEnd;
				while (scan < text.Length && text[scan] != ' ') scan++;

				// The first word on a line is always accepted, even if it is too wide. This
				// guarantees every pass advances and an over-long word takes a line by itself.
				if (lineEnd > lineStart
					&& ImGui.CalcTextSize(text[lineStart..scan]).X > availableWidth)
				{
					break;
				}

				lineEnd = scan;
				// Steps past the space that ended the word. At the end of the text it stays at
				// Length.
				wordEnd = (scan < text.Length) ? scan + 1 : scan;
			}

			CenteredText(text[lineStart..lineEnd]);
			// lineEnd sits on a space or at the end. The space-skipping loop above consumes it.
			lineStart = lineEnd;
		}
	}

	protected static void CenterNextItem(float itemWidth)
	{
		var available = ImGui.GetContentRegionAvail();

		if (itemWidth < available.X)
		{
			float pad = (available.X - itemWidth) / 2;
			ImGui.SetCursorPosX(ImGui.GetCursorPosX() + pad);
		}

		ImGui.SetNextItemWidth(itemWidth);
	}

	protected static void DrawCheckboxStateTag(bool value)
	{
		ImGui.SameLine();
		ConsoleStyle.PushValueFont();
		ImGui.TextColored(ConsoleStyle.TextMuted, value ? "ON" : "OFF");
		ConsoleStyle.PopFont();
	}

	protected static void DrawConsoleButtonRow<TPopup>(TPopup parent, PopupButton<TPopup>[] buttons)
		where TPopup : Popup
	{
		ConsoleStyle.BeginFooter();
		if (buttons.Length > 0)
		{
			float itemSpacingX = ImGui.GetStyle().ItemSpacing.X;
			// Row width is the button widths plus one spacing between each pair. Example: buttons
			// of 100 and 120 with spacing 8 give 228.
			float rowWidth = itemSpacingX * (buttons.Length - 1);
			foreach (var button in buttons)
				rowWidth += button.ConsoleWidth;
			ConsoleStyle.FooterRightAlign(rowWidth);

			for (int i = 0; i < buttons.Length; i++)
			{
				buttons[i].DrawConsoleUi(parent);
				// SameLine is used only between buttons, which keeps the drawn row the same width
				// as the one measured for right alignment.
				if (i < buttons.Length - 1) ImGui.SameLine();
			}
		}
		ConsoleStyle.EndFooter();
	}
}

/// <summary>
/// Represents a bottom row popup button. Is used by <see cref="Popup.CreateButton{TPopup}">Popup.CreateButton&lt;TPopup&gt;</see>.
/// </summary>
/// <typeparam name="T">the type of the popup</typeparam>
public class PopupButton<T> where T : Popup
{
	private readonly string _label;
	private readonly Action<T> _action;
	private readonly PopupButtonKind _kind;

	/// <summary>
	/// Creates a new button to be used in a popup.
	/// </summary>
	/// <param name="text">the text of the button</param>
	/// <param name="action">the action it invokes</param>
	/// <param name="kind">the visual intent used by the desktop console theme</param>
	public PopupButton(string text, Action<T> action, PopupButtonKind kind = PopupButtonKind.Neutral)
	{
		// Upper-cased once here, so ConsoleWidth measures the same text that is drawn.
		_label = text.ToUpperInvariant();
		_action = action;
		_kind = kind;
	}

	public float ConsoleWidth => ConsoleWidgets.ButtonWidth(_label);

	public void DrawConsoleUi(T parent)
	{
		bool clicked = _kind switch {
			PopupButtonKind.Primary => ConsoleWidgets.PrimaryButton(_label),
			PopupButtonKind.Danger => ConsoleWidgets.DangerButton(_label),
			_ => ConsoleWidgets.Button(_label),
		};
		// The action runs during the draw of the frame the click happened in. Setting Active to
		// false there takes effect at the next DrawAll.
		if (clicked) _action(parent);
	}
}

/// <summary>
/// Stores a mutable bool value used by <see cref="PopupCheckbox&lt;T&gt;">PopupCheckbox&lt;T&gt;</see>.
/// </summary>
public class BoolRef
{
	/// <summary>
	/// A public field so ImGui can take it by ref, and so the owner and the checkbox share one
	/// mutable state.
	/// </summary>
	public bool Value;

	public BoolRef(bool value) => Value = value;

	public static implicit operator bool(BoolRef value) => value.Value;
}

/// <summary>
/// Represents a checkbox for `ImGui` window, using the text, state reference, and callback in the constructor.
/// </summary>
public class PopupCheckbox<T> : IPopupWidget<T> where T : Popup
{
	private readonly string _text;
	private readonly BoolRef _value;
	private readonly Action<T> _callback;

	/// <summary>
	/// Creates a new instance of the class.
	/// </summary>
	/// <param name="text">the text</param>
	/// <param name="value">the state reference</param>
	/// <param name="callback">the callback when the value changes</param>
	public PopupCheckbox(string text, BoolRef value, Action<T> callback = null!)
	{
		_text = text;
		_value = value;
		_callback = callback;
	}

	/// <summary>
	/// Creates a new instance of the class.
	/// </summary>
	/// <param name="text">the text</param>
	/// <param name="callback">the callback when the value changes</param>
	public PopupCheckbox(string text, Action<T> callback = null!) : this(text, new(true), callback) { }

	/// <summary>
	/// Returns the boolean value that the checkbox has been toggled to.
	/// </summary>
	public bool Get() => _value.Value;

	/// <summary>
	/// Returns the boolean value that the checkbox has been toggled to.
	/// </summary>
	public static implicit operator bool(PopupCheckbox<T> checkbox) => checkbox.Get();

	public void DrawUi(T parent, float width = 0f)
	{
		// ImGui writes straight into the shared BoolRef. The callback runs only on frames where
		// the value changed, and may be null.
		if (ImGui.Checkbox(_text, ref _value.Value)) _callback?.Invoke(parent);
	}
}
