/*
 * Shows dialogs in two steps: the navigation UI fills in the dialog content, then a JavaScript
 * call opens the root dialog element. A pending-action dialog shows a Cancel button, and
 * `CloseActionPending` later closes it after a short delay and runs the callback stored by the
 * last `ShowActionPending`.
 */
using NavigationUI;

namespace SafeGuardWebApp
{
    public class DialogHelper : IDialogHelper
    {
        private JavascriptHelper _JSH;
        private FixedNavigationUI _navui;

        private Action _dialog_closed_cb;

        public DialogHelper(JavascriptHelper javascriptHelper, FixedNavigationUI navui)
        {
            _JSH = javascriptHelper;
            _navui = navui;
        }

        public async Task Show(string title, string text_content = null, DialogContent content = null, FixedNavigationUI.DialogButtons buttons = FixedNavigationUI.DialogButtons.OK, Action<string> button_clicked_cb = null, bool show_close = false, bool position_at_bottom = false)
        {
            _navui.ShowDialog(title, text_content, content, buttons, button_clicked_cb, show_close, position_at_bottom);

            // Content is set before the dialog opens, so the dialog appears already filled in.
            await _JSH.ShowRootDialog();
        }
        public async Task Close()
        {
            await _JSH.CloseRootDialog();
        }

        public async Task ShowActionPending(string title, DialogContent content = null, Action cancel_click_cb = null, Action dialog_closed_cb = null)
        {
            // Only one closed callback is kept, so a second pending dialog replaces the callback
            // of the first.
            _dialog_closed_cb = dialog_closed_cb;
            var ctsource = new CancellationTokenSource();

            await Show(title, string.Empty, content, FixedNavigationUI.DialogButtons.Cancel,
                (button_text) =>
                {
                    // This token source is local to the method, so cancelling it reaches no code
                    // outside this lambda.
                    ctsource.Cancel();
                    cancel_click_cb?.Invoke();
                }, show_close: false, position_at_bottom:false);
        }

        public async Task CloseActionPending()
        {
            // The dialog stays visible for 500 ms before it closes, and the callback runs only
            // after the close has finished.
            await Task.Delay(500);
            await Close();
            _dialog_closed_cb?.Invoke();
        }
        
    }
}
