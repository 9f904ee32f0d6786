/*
 * Provides a dialog for choosing between a scrolling view and a grid view, with column and row
 * counts and a toggle for hiding the paging buttons. Show copies any existing settings into the
 * fields and opens the dialog through the JS helper. The Save button built in OnInitialized packs
 * the current fields into a ViewChangeArgs and hands it to SaveViewChange. Counts are held as
 * strings for the form inputs and are parsed only on save.
 */
namespace SafeGuardWebApp.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using NavigationUI;
    using System.Collections.Generic;
    using System.Text.Json;
    using SafeGuard.Core.Utilities.Logging;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices.JavaScript;

    public partial class ViewModeOptions : ComponentBase
    {

        /// <summary>
        /// Filled once in OnInitialized; both buttons hide the dialog when clicked.
        /// </summary>
        private List<FixedNavigationUI.FixedNavigationSelectionButton> buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();

        [Parameter]
        public Func<ViewChangeArgs, Task> SaveViewChange { get; set; }

        [Inject]
        private JavascriptHelper JSHelper { get; set; }


        private string _title = "Change View";
        private bool _view_mode_scrolling = true;
        /// <summary>
        /// Scrolling and grid keep separate column values, so switching modes keeps each mode's
        /// last value.
        /// </summary>
        private string _scrolling_columns = "2";
        private string _grid_columns = "4";
        private string _grid_rows = "4";
        private bool _hide_paging_buttons = false;

        public class ViewChangeArgs
        {
            public bool ViewModeGrid { get; set; }
            public bool ViewModeScroll { get; set; }
            public int Columns { get; set; }
            public int Rows { get; set; }
            public bool HidePagingButtons {  get; set; }    
        }

        /// <summary>
        /// A type of 0 selects scrolling, and any other value selects grid.
        /// </summary>
        private void CheckBoxChanged(int type)
        {
            _view_mode_scrolling = type == 0 ? true : false;
        }

        private void CheckBoxChanged_Paging(ChangeEventArgs e)
        {
            // Value must be a boxed bool; a null or any other type makes the cast throw.
            _hide_paging_buttons = (bool)e.Value;
        }

        public Dictionary<string, object> ConditionalAttributes()
        {
            return new Dictionary<string, object>() {
                { "style", "width:150px" }
            };
        }

        public async Task Show( ViewChangeArgs args = null, Func<string, Task> onclosecb = null)
        {
            if (args != null)
            {
                _view_mode_scrolling = args.ViewModeScroll;
                _hide_paging_buttons = args.HidePagingButtons;

                // Only the active mode's fields are overwritten, so scroll args with Columns 3 set
                // _scrolling_columns to "3" and leave the grid values unchanged.
                if (_view_mode_scrolling)
                {
                    _scrolling_columns = args.Columns.ToString();
                }
                else
                {
                    _grid_columns = args.Columns.ToString();
                    _grid_rows = args.Rows.ToString();
                }
            }


            await JSHelper.ShowDialog("viewmodeoptions", onclosecb);
            // Re-renders so the copied values show in the dialog.
            StateHasChanged();
        }
        protected override void OnInitialized()
        {
            buttons.Add(new FixedNavigationUI.FixedNavigationSelectionButton(Name: "Save", click: async (text) =>
            {
                ViewChangeArgs changeArgs = new ViewChangeArgs();

                changeArgs.ViewModeGrid = !_view_mode_scrolling;
                changeArgs.ViewModeScroll = _view_mode_scrolling;

                string cols = _view_mode_scrolling ? _scrolling_columns : _grid_columns;

                // Convert.ToInt32 throws on non-numeric text; Rows is always parsed from the grid
                // field, even in scrolling mode.
                changeArgs.Columns = Convert.ToInt32(cols);
                changeArgs.Rows = Convert.ToInt32(_grid_rows);
                changeArgs.HidePagingButtons = _hide_paging_buttons;


                // With no SaveViewChange handler set, a completed task is awaited, so Save only
                // closes the dialog.
                await (SaveViewChange?.Invoke(changeArgs) ?? Task.CompletedTask);

            }, HideDialogo: true));

            buttons.Add(new FixedNavigationUI.FixedNavigationSelectionButton(Name: "Cancel", click: (text) =>
            {

            }, HideDialogo: true));
        }
        protected override void OnAfterRender(bool firstRender)
        {
        }
    }
}
