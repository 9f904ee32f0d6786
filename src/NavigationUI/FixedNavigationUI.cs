// FixedNavigationUI: state of the fixed title bar, hamburger menu, bottom bar and root dialog.
// One instance (DI singleton) is shared by the pages and NavigationUIComponent, which renders it
// and re-renders whenever Changed is raised.
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NavigationUI
{
    /// <summary>
    /// Keeps the navigation state as plain properties and raises Changed after each mutation.
    /// Bottom bars are resolved per page name, case-insensitively: a bar stored by UpdateBottomBar,
    /// ClearBottomBar or GetBottomBarButtons takes precedence over the root default from
    /// SetRootMenu.
    /// </summary>
    public class FixedNavigationUI : INavigationUI
    {
        #region Nested types

        /// <summary>
        /// A menu entry; SubItems holds nested entries and is empty by default.
        /// </summary>
        public class FixedNavigationSelectionItem
        {
            public string DisplayText { get; set; } = string.Empty;
            public Action<string>? Callback { get; set; }
            public bool ShowMenuFooter { get; set; }
            public bool ShowCancelButton { get; set; }
            public bool PositionMenuAtBottom { get; set; }
            public List<FixedNavigationSelectionItem> SubItems { get; set; } = new List<FixedNavigationSelectionItem>();

            public FixedNavigationSelectionItem()
            {
            }

            public FixedNavigationSelectionItem(string displayText)
            {
                DisplayText = displayText;
            }
        }

        public class FixedNavigationSelectionButton
        {
            /// <summary>
            /// Backing field, so the DisplayText setter can compare the old and new text.
            /// </summary>
            private string _display_text;

            /// <summary>Set by FixedNavigationUI for bar buttons, so a DisplayText change re-renders the bar.</summary>
            internal Action? Changed;

            public string ID { get; set; }
            public Action<string>? Callback { get; set; }
            public string ButtonVariant { get; set; }
            public string ButtonSize { get; set; } = string.Empty;
            public bool ClosesDialog { get; set; }
            /// <summary>Name (element id) of a dialog or menu the button opens.</summary>
            public (string? Name, Func<string, Task>? OnClose) ShowDialogNamed { get; set; }

            public string DisplayText
            {
                get => _display_text;
                set
                {
                    // Only a different value raises Changed, so assigning the same text causes no
                    // re-render; Changed is null for buttons never passed through _HookButtons.
                    if (_display_text != value)
                    {
                        _display_text = value;
                        Changed?.Invoke();
                    }
                }
            }

            /// <summary>
            /// ClosesDialog is true only when both HideDialogo and FormValidation are true, which
            /// they are by default; CreateButton overrides it afterwards.
            /// </summary>
            public FixedNavigationSelectionButton(string Name, string? id = null, Action<string>? click = null, string? variant = null, bool HideDialogo = true, bool FormValidation = true)
            {
                _display_text = Name;
                ID = id ?? string.Empty;
                Callback = click;
                ButtonVariant = variant ?? string.Empty;
                ClosesDialog = HideDialogo && FormValidation;
            }

            /// <summary>
            /// Falls back to default_variant when ButtonVariant is empty, e.g. variant "", default
            /// "primary", size "large" gives "btn btn-primary btn-lg"; any other size adds no size
            /// class.
            /// </summary>
            internal string CssClass(string default_variant)
            {
                string variant = string.IsNullOrEmpty(ButtonVariant) ? default_variant : ButtonVariant;
                return "btn btn-" + variant + (ButtonSize == "large" ? " btn-lg" : string.Empty);
            }
        }

        public class UpdateNavigationMenuEventArgs
        {
            public List<FixedNavigationSelectionItem> SelectionItems { get; set; } = new List<FixedNavigationSelectionItem>();
            /// <summary>
            /// The case-insensitive comparer makes "Settings" and "settings" share one list.
            /// </summary>
            public Dictionary<string, List<FixedNavigationSelectionButton>> SelectionButtons { get; set; } = new Dictionary<string, List<FixedNavigationSelectionButton>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Creates the page's list on first use, then appends; adding the same button twice
            /// keeps both entries.
            /// </summary>
            public void AddSelectionButton(string pageName, FixedNavigationSelectionButton button)
            {
                if (!SelectionButtons.TryGetValue(pageName, out var list))
                {
                    list = new List<FixedNavigationSelectionButton>();
                    SelectionButtons[pageName] = list;
                }
                list.Add(button);
            }
        }

        public class UpdateNavigationBottomBarEventArgs
        {
            public List<FixedNavigationSelectionButton> SelectionButtons { get; set; } = new List<FixedNavigationSelectionButton>();
        }

        /// <summary>
        /// Flag values combine, e.g. OkCancel is 3 and YesNoCancel is 14, so test single buttons
        /// with a bitwise AND or HasFlag.
        /// </summary>
        [Flags]
        public enum DialogButtons
        {
            OK = 1,
            Cancel = 2,
            Yes = 4,
            No = 8,
            OkOnly = OK,
            OkCancel = OK | Cancel,
            YesNo = Yes | No,
            YesNoCancel = Yes | No | Cancel
        }

        #endregion

        private const int TITLE_BAR_HEIGHT = 60;

        /// <summary>
        /// SetRootMenu replaces this with the caller's own list object rather than a copy.
        /// </summary>
        private List<FixedNavigationSelectionItem> _menu_items = new List<FixedNavigationSelectionItem>();
        // Bottom bars by page name: defaults from SetRootMenu, and those set by the pages (which win).
        private Dictionary<string, UpdateNavigationBottomBarEventArgs> _root_bars = new Dictionary<string, UpdateNavigationBottomBarEventArgs>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SetRootMenu never clears this, so page overrides survive a root menu rebuild.
        /// </summary>
        private Dictionary<string, UpdateNavigationBottomBarEventArgs> _page_bars = new Dictionary<string, UpdateNavigationBottomBarEventArgs>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Empty until NotifyPageRendering runs; a null page name is also stored as empty.
        /// </summary>
        private string _current_page = string.Empty;
        private bool _current_page_fades = false;
        /// <summary>
        /// Replaced by each ShowDialog call; RootDialogButtonClicked forwards clicks to it.
        /// </summary>
        private Action<string>? _dialog_clicked_cb;

        /// <summary>Raised on every state change; may come from any thread.</summary>
        public event Action? Changed;

        public bool FadeOnInactivity { get; set; }

        #region State read by NavigationUIComponent

        public string? TitleText { get; private set; }
        public IReadOnlyList<FixedNavigationSelectionItem> MenuItems => _menu_items;
        public string RootDialogTitle { get; private set; } = string.Empty;
        public string RootDialogText { get; private set; } = string.Empty;
        public DialogContent? RootDialogContent { get; private set; }
        public DialogButtons RootDialogButtons { get; private set; }
        public bool RootDialogShowClose { get; private set; }
        public bool RootDialogAtBottom { get; private set; }

        #endregion

        #region Pages and title

        /// <summary>
        /// The stored page name selects which bar GetBottomBarButtons returns.
        /// </summary>
        public void NotifyPageRendering(string pageName, bool fadeOnInactivity = false)
        {
            _current_page = pageName ?? string.Empty;
            _current_page_fades = fadeOnInactivity;
            _RaiseChanged();
        }

        public void SetTitleText(string text)
        {
            TitleText = text;
            _RaiseChanged();
        }

        public int GetTitleBarHeight()
        {
            return TITLE_BAR_HEIGHT;
        }

        public bool ShouldCurrentPageFadeOnInactivity()
        {
            // Both switches must be on, e.g. FadeOnInactivity true with a page rendered with
            // fadeOnInactivity false gives false.
            return FadeOnInactivity && _current_page_fades;
        }

        /// <summary>
        /// Each page's button list is wrapped in a new bar object that shares the caller's list,
        /// and its buttons are hooked so that text changes re-render the bar.
        /// </summary>
        public void SetRootMenu(UpdateNavigationMenuEventArgs root)
        {
            _menu_items = root.SelectionItems;
            _root_bars.Clear();
            foreach (var page in root.SelectionButtons)
            {
                var bar = new UpdateNavigationBottomBarEventArgs { SelectionButtons = page.Value };
                _HookButtons(bar);
                _root_bars[page.Key] = bar;
            }
            _RaiseChanged();
        }

        #endregion

        #region Bottom bar

        /// <summary>
        /// Null size or variant becomes empty; ClosesDialog comes from closes_dialog instead of the
        /// constructor's default of true, and ID stays empty.
        /// </summary>
        public FixedNavigationSelectionButton CreateButton(string name, Action<string> callback, string button_size = "", string button_variant = "", bool closes_dialog = false)
        {
            return new FixedNavigationSelectionButton(name, click: callback)
            {
                ButtonSize = button_size ?? string.Empty,
                ButtonVariant = button_variant ?? string.Empty,
                ClosesDialog = closes_dialog
            };
        }

        public void UpdateBottomBar(string pageName, params FixedNavigationSelectionButton[] buttons)
        {
            UpdateBottomBar(pageName, new UpdateNavigationBottomBarEventArgs { SelectionButtons = buttons.ToList() });
        }

        public void UpdateBottomBar(string pageName, UpdateNavigationBottomBarEventArgs args)
        {
            // Hooking happens before storing, so text changes on these buttons raise Changed; a
            // null page name is stored under the empty key.
            _HookButtons(args);
            _page_bars[pageName ?? string.Empty] = args;
            _RaiseChanged();
        }

        public void ClearBottomBar()
        {
            // An empty bar is stored instead of removing the entry, because removing it would let
            // the page's root default show again.
            _page_bars[_current_page] = new UpdateNavigationBottomBarEventArgs();
            _RaiseChanged();
        }

        /// <summary>The current page's bottom bar (live, never null).</summary>
        public UpdateNavigationBottomBarEventArgs GetBottomBarButtons()
        {
            // The page bar is checked first, e.g. a page with both a root and a page bar gets the
            // page bar.
            if (_page_bars.TryGetValue(_current_page, out var bar) || _root_bars.TryGetValue(_current_page, out bar))
            {
                return bar;
            }
            // The empty bar is stored, so later calls return the same instance; it then also
            // shadows a root bar that a later SetRootMenu adds for this page.
            bar = new UpdateNavigationBottomBarEventArgs();
            _page_bars[_current_page] = bar;
            return bar;
        }

        #endregion

        #region Root dialog

        /// <summary>Fills the root dialog; opening it is up to JS (JavascriptHelper.ShowRootDialog).</summary>
        public void ShowDialog(string title, string? text_content, DialogContent? content, DialogButtons buttons, Action<string>? button_clicked_cb, bool show_close, bool position_at_bottom)
        {
            title = title ?? string.Empty;
            // Only one leading "~" is stripped, e.g. "~Delete" gives "Delete" and "~~X" gives
            // "~X".
            RootDialogTitle = title.StartsWith("~") ? title.Substring(1) : title;
            RootDialogText = text_content ?? string.Empty;
            RootDialogContent = content;
            RootDialogButtons = buttons;
            RootDialogShowClose = show_close;
            RootDialogAtBottom = position_at_bottom;
            _dialog_clicked_cb = button_clicked_cb;
            _RaiseChanged();
        }

        public void RootDialogButtonClicked(string button_text)
        {
            // Does nothing when the last ShowDialog passed no callback.
            _dialog_clicked_cb?.Invoke(button_text);
        }

        /// <summary>Called by DialogContent when its content is re-rendered by its page.</summary>
        internal void DialogContentUpdated(DialogContent content)
        {
            // Only the content currently shown triggers a re-render; updates from content of
            // earlier dialogs are ignored.
            if (ReferenceEquals(content, RootDialogContent))
            {
                _RaiseChanged();
            }
        }

        #endregion

        private void _HookButtons(UpdateNavigationBottomBarEventArgs bar)
        {
            foreach (var button in bar.SelectionButtons)
            {
                // Assignment rather than +=, so hooking a button again never makes Changed fire
                // twice.
                button.Changed = _RaiseChanged;
            }
        }

        private void _RaiseChanged()
        {
            // Handlers run synchronously on whichever thread made the change.
            Changed?.Invoke();
        }
    }
}
