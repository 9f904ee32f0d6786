/*
 * Contract for a general dialog, whose buttons default to OK, and an action-pending dialog with
 * optional cancel and closed callbacks; each kind has its own close method.
 */
using NavigationUI;
using static NavigationUI.FixedNavigationUI;

namespace SafeGuardWebApp
{
    public interface IDialogHelper
    {
        Task Show(string title, string? text_content = null, DialogContent? content = null, DialogButtons buttons = DialogButtons.OK, Action<string> button_clicked_cb = null, bool show_close = false, bool position_at_bottom = false );
        Task Close();
        Task ShowActionPending(string title, DialogContent? content = null, Action? cancel_click_cb = null, Action? dialog_closed_cb = null );
        Task CloseActionPending();

    }
}
