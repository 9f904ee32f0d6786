/*
 * Shows an SGCalendar1 inside a dialog named CalendarDialog and uses it as a date picker whose
 * selectable days come from the server. Show loads the active-day flags for a date through
 * RemoteCalls.GetDays, opens the dialog through JavascriptHelper and moves the calendar to that
 * date. Each month or year change in the calendar loads flags for the new month. A day click
 * closes the dialog and forwards the date to OnDaySelected only when that day's flag is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NavigationUI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SafeGuardWebApp.Shared
{
    public class SGCalendarDialog : ComponentBase
    {
        [Inject]
        private PageManager SGPageManager { get; set; }

        [Inject]
        private RemoteCalls SGRemoteCalls { get; set; }

        [Inject]
        private JavascriptHelper JSHelper { get; set; }
        
        [Inject]
        private FixedNavigationUI NavUI { get; set; }

        [Parameter]
        public BaseRemoteCalls.ConnectionInformation Connection { get; set; }

        [Parameter]
        public EventCallback<SGCalendar1.DateChangedEventArgs> OnDaySelected { get; set; }

        private List<FixedNavigationUI.FixedNavigationSelectionButton> calendar_buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();

        /// <summary>
        /// Active flags indexed by day number, loaded from the server and passed on each render as
        /// the calendar's ActiveDays, which copies them.
        /// </summary>
        private List<bool> _active_days = new List<bool>();


        private DateTime _selected_day = DateTime.Now;

        /// <summary>
        /// Set by the reference capture during rendering, so it stays null until the dialog has
        /// rendered once.
        /// </summary>
        private SGCalendar1 _sgcalendar;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DialogComponent>(0);
            builder.AddComponentParameter(1, "ShowHeader", true);
            // The same name is passed to ShowDialog and CloseDialog.
            builder.AddComponentParameter(2, "Name", "CalendarDialog");
            builder.AddComponentParameter(3, "Title", "");
            builder.AddComponentParameter(4, "Buttons", calendar_buttons);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SGCalendar1>(6);
                content.AddComponentParameter(7, "DayCellPadding", 5);
                content.AddComponentParameter(8, "MonthYearFontSize", ".7em");
                content.AddComponentParameter(9, "MonthYearHeight", 25);
                content.AddComponentParameter(10, "MonthWidth", 80);
                content.AddComponentParameter(11, "HeaderFontWeight", "normal");
                content.AddComponentParameter(12, "DaysFontWeight", "normal");
                content.AddComponentParameter(13, "ColumnWidth", 30);
                content.AddComponentParameter(14, "BorderWidth", 2);
                content.AddComponentParameter(15, "FontSize", "0.7em");
                content.AddComponentParameter(16, "OnMonthChanged", EventCallback.Factory.Create<SGCalendar1.DateChangedEventArgs>(this, OnYearOrMonthChanged));
                content.AddComponentParameter(17, "OnYearChanged", EventCallback.Factory.Create<SGCalendar1.DateChangedEventArgs>(this, OnYearOrMonthChanged));
                content.AddComponentParameter(18, "OnDaySelected", EventCallback.Factory.Create<SGCalendar1.DateChangedEventArgs>(this, OnDayClicked));
                content.AddComponentParameter(19, "ActiveDays", _active_days);
                content.AddComponentReferenceCapture(20, value => _sgcalendar = (SGCalendar1)value);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Reloads the flags for the new month and re-renders so the calendar receives them; the
        /// calendar has already cleared its own flags before raising the event.
        /// </summary>
        private async void OnYearOrMonthChanged(SGCalendar1.DateChangedEventArgs e)
        {
            var response = await SGRemoteCalls.GetDays(Connection, e.Date);
            _active_days = new List<bool>(response);
            StateHasChanged();
        }

        private async void OnDayClicked(SGCalendar1.DateChangedEventArgs e)
        {
            _selected_day = e.Date;
        
            // Indexes by day number, as SGCalendar1.IsActive does; inactive days are ignored and
            // the dialog stays open.
            if (_active_days[e.Date.Day])
            {
                await JSHelper.CloseDialog("CalendarDialog");
                await OnDaySelected.InvokeAsync(e);
            }
        }

        private void _CalendarDialogCloseCB(string text)
        {
           
        }

        protected override void OnAfterRender(bool firstRender)
        {
        }

        /// <summary>
        /// Order matters: flags are loaded and rendered before the dialog opens, and then
        /// DateSelected moves the calendar to the date. DateSelected clears the calendar's flags
        /// and raises OnMonthChanged, which reloads them through OnYearOrMonthChanged, and the
        /// final render passes the list back in. Without a date, the last selected day is used,
        /// which starts as now.
        /// </summary>
        public async Task Show(DateTime? date_selected = null)
        {
            if( date_selected != null )
                _selected_day = (DateTime)date_selected;

            var response= await SGRemoteCalls.GetDays(Connection, _selected_day);
            _active_days = new List<bool>(response);
            StateHasChanged();

            await JSHelper.ShowDialog("CalendarDialog", null);
            _sgcalendar?.DateSelected(_selected_day);
            StateHasChanged();
        }
    }
}
