using NavigationUI;
using static NavigationUI.FixedNavigationUI;

namespace SafeGuardWebApp
{
    public interface IDialogHelper
    {
        Task Show(string title, string? text_content, DialogContent? content, DialogButtons buttons, Action<string> button_clicked_cb, bool show_close, bool position_at_bottom );
        Task Close();
        Task ShowActionPending(string title, DialogContent? content, Action? cancel_click_cb = null, Action? dialog_closed_cb = null );
        Task CloseActionPending();

    }
}
