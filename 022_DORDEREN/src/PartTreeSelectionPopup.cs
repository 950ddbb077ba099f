using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// Popup used to select a part tree when the player has more than one part tree configured.
    /// Clicking a row highlights every part of that tree (using the existing
    /// <c>Part.Highlighted</c> mechanism). Confirming with "SELECT" fires <c>OnSuccess</c> with
    /// the selected tree and clears the highlights; "CANCEL" also clears highlights.
    ///
    /// The list is captured at construction time and is not refreshed afterwards.
    /// </summary>
    public class PartTreeSelectionPopup : SuccessActionPopup<PartTree>
    {
        private const float WIDTH_UV = 0.32f;
        private const float BASE_HEIGHT_UV = 0.213333f;
        private const float PER_OPTION_HEIGHT_UV = 0.017778f;

        private const int ID_BUFFER_CHARS = 128;

        private readonly float2 _sizeUv;
        private readonly string _description;
        private readonly List<(string DisplayName, PartTree Tree)> _options;
        private int _selectedIndex;

        private PartTreeSelectionPopup(
            List<(string DisplayName, PartTree Tree)> options,
            Action<PartTree> onSuccess,
            string description
            ) : base(onSuccess)
        {
            _description = description;
            _options = options;

            // The height grows for every option after the first. For 3 options it is 0.213333 + 2
            // * 0.017778 = 0.248889.
            int optionCountAdditionalAfterFirst = Math.Max(0, options.Count - 1);
            _sizeUv = new float2(WIDTH_UV, BASE_HEIGHT_UV + (optionCountAdditionalAfterFirst * PER_OPTION_HEIGHT_UV));
            _selectedIndex = 0;

            // Matches _selectedIndex 0, so the default choice is highlighted as soon as the popup
            // opens.
            if (options.Count > 0)
                SetHighlight(options[0].Tree, true);
        }

        /// <summary>
        /// Builds a popup from a list of part trees.
        /// Caller is expected to supply display names that let the user tell the trees apart.
        /// </summary>
        public static PartTreeSelectionPopup Create(
            List<(string DisplayName, PartTree Tree)> options,
            Action<PartTree> onSuccess,
            string description = "Select a part tree to save."
            )
        {
            return new PartTreeSelectionPopup(options, onSuccess, description);
        }

        private static void SetHighlight(PartTree tree, bool value)
        {
            foreach (Part part in tree.Parts)
                part.Highlighted = value;
        }

        private void ClearHighlights()
        {
            // Clears every listed tree rather than only the selected one, so no highlight is left
            // behind.
            foreach ((string _, PartTree tree) in _options)
                SetHighlight(tree, false);
        }

        /// <summary>
        /// One selectable row per tree, its ID taken from the index so trees of the same name
        /// stay apart.
        /// </summary>
        private static bool DrawOptionRow(string label, int index, bool selected)
        {
            ImGui.PushID(index);
            bool clicked = ImGui.Selectable(label, selected);
            ImGui.PopID();
            return clicked;
        }

        protected override void OnDrawUi()
        {
            if (!BeginConsoleModal(WindowId, "SELECT PART TREE", _sizeUv, true))
                return;

            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();

            Popup.CenteredWrappedText(_description);
            ConsoleWidgets.Rule();

            for (int i = 0; i < _options.Count; i++)
            {
                // Clicking the row that is already selected turns its highlight off and back on,
                // so nothing changes.
                bool clicked = DrawOptionRow(_options[i].DisplayName, i, _selectedIndex == i);
                if (clicked)
                {
                    // The old tree is cleared before the new one is set. If the trees share parts,
                    // those shared parts therefore end up highlighted.
                    SetHighlight(_options[_selectedIndex].Tree, false);
                    _selectedIndex = i;
                    SetHighlight(_options[_selectedIndex].Tree, true);
                }
            }

            EndConsoleBody();
            DrawConsoleButtonRow(this, ButtonMatrix);
            EndConsoleModal();
        }

        private static readonly PopupButton<Popup> PopupButtonSelect =
            CreateButton<Popup>("SELECT", static popup =>
            {
                // The button is typed to Popup. A popup of another type is not closed by SELECT,
                // although CANCEL always closes it.
                if (popup is PartTreeSelectionPopup concrete)
                {
                    // Highlights are cleared before the callback runs, so the callback sees no
                    // leftover highlights.
                    concrete.ClearHighlights();
                    // Needs at least one option, because with an empty list index 0 is out of
                    // range.
                    concrete.OnSuccess(concrete._options[concrete._selectedIndex].Tree);
                    popup.Active = false;
                }
            }, PopupButtonKind.Neutral);

        private static readonly PopupButton<Popup> PopupButtonCancelWithClear =
            CreateButton<Popup>("CANCEL", static popup =>
            {
                if (popup is PartTreeSelectionPopup concrete)
                    concrete.ClearHighlights();
                popup.Active = false;
            }, PopupButtonKind.Neutral);

        private static readonly PopupButton<Popup>[] ButtonMatrix = { PopupButtonSelect, PopupButtonCancelWithClear };
    }
}
