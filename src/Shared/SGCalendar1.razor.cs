/*
 * Renders a month calendar as an HTML table built directly with a RenderTreeBuilder. The table has
 * a header row with previous and next arrow cells around month and year drop-downs, a row of day
 * names, and a six-by-seven grid of day cells. The nested CalendarInfo holds the shown month, the
 * selected day and per-day active flags, while two strings hold the drop-down values. Arrow
 * clicks, drop-down changes and the public DateSelected move the shown month, clear the selection
 * and the flags, then raise OnMonthChanged or OnYearChanged so the parent can pass a fresh
 * ActiveDays list back in. Day clicks record the selection and raise OnDaySelected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NavigationUI;
using SafeGuard.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp.Shared
{
    public class SGCalendar1 :ComponentBase
    {
        [Inject]
        private PageManager SGPageManager { get; set; }

        [Inject]
        private ILogger Logger {get;set;}

        /// <summary>
        /// Bound to the month drop-down and holds a month name in the current culture, which
        /// MonthSelected turns back into a number; OnAfterRender replaces this initial value after
        /// the first render.
        /// </summary>
        private string _selected_month = "January";
        /// <summary>
        /// Bound to the year drop-down as text; YearSelected parses it back with int.Parse.
        /// </summary>
        private string _selected_year = DateTime.Now.Year.ToString();
        /// <summary>
        /// State shared by every handler and by the grid: the shown month, the selected day and the
        /// active-day flags.
        /// </summary>
        private CalendarInfo _current_date = new CalendarInfo();

        [Parameter]
        public string FontSize { get; set; } = "0.8em";

        [Parameter]
        public int ColumnWidth { get; set; } = 35;

        [Parameter]
        public int BorderWidth { get; set; } = 2;

        [Parameter]
        public string HeaderFontWeight { get; set; } = "bold";

        [Parameter]
        public string DaysFontWeight { get; set; } = "bold";

        [Parameter]
        public string MonthYearFontSize { get; set; } = "1em";

        [Parameter]
        public int MonthYearHeight { get; set; } = 35;

        [Parameter]
        public int DayCellPadding { get; set; } = 7;

        [Parameter]
        public int MonthWidth { get; set; } = 105;

        [Parameter]
        public int YearWidth { get; set; } = 60;

        /// <summary>
        /// The getter hands out the calendar's live list, while the setter stores a copy, so later
        /// edits to the parent's list are not seen until the parameter is set again. Each month or
        /// year change empties the stored list until the parent supplies a new one.
        /// </summary>
        [Parameter]
        public List<bool> ActiveDays 
        {
            get  { return _current_date.GetActiveDays(); }
            set  { _current_date.SetActiveDays(value); }
        }

        [Parameter]
        public EventCallback<DateChangedEventArgs> OnYearChanged { get; set; }

        [Parameter]
        public EventCallback<DateChangedEventArgs> OnMonthChanged { get; set; }

        [Parameter]
        public EventCallback<DateChangedEventArgs> OnDaySelected { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "table");
            builder.AddAttribute(2, "bgcolor", "lightgrey");
            builder.AddAttribute(3, "align", "center");
            builder.AddAttribute(4, "cellspacing", "10");
            builder.AddAttribute(5, "cellpadding", DayCellPadding);
            builder.AddAttribute(6, "style", "border-spacing:10px;border: 2px solid grey;border-collapse: collapse;background: white;color: black;");
            builder.AddMarkupContent(7, "<caption align=\"top\"></caption>");

            builder.OpenElement(8, "thead");
            builder.OpenElement(9, "tr");

            builder.OpenElement(10, "th");
            // Left header cell: MonthChanged(0) steps back one month.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MonthChanged(0)));
            builder.AddAttribute(12, "style", "background-color:darkgray;text-align:center;font-size:1.5em;cursor:pointer;");
            builder.AddMarkupContent(13, "&#8678");
            builder.CloseElement();

            builder.OpenElement(15, "th");
            builder.AddAttribute(16, "style", "background-color:darkgray;text-align:center");
            builder.AddAttribute(17, "colspan", "5");

            // Month drop-down. InputSelect needs ValueExpression, and ValueChanged routes the
            // chosen name to MonthSelected rather than writing the field directly.
            builder.OpenComponent<InputSelect<string>>(18);
            builder.AddAttribute(19, "class", "form-control2");
            builder.AddAttribute(20, "Value", _selected_month);
            builder.AddMultipleAttributes(21, ConditionalMonthAttributes());
            builder.AddAttribute(22, "ValueExpression", (Expression<Func<string>>)(() => _selected_month));
            builder.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => MonthSelected(value)));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(options =>
            {
                // Option values are the same culture-specific names that GetMonthNumber parses
                // back.
                foreach (string month in GetMonthNames())
                {
                    options.OpenElement(25, "option");
                    options.AddAttribute(26, "value", month);
                    options.AddContent(27, month);
                    options.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<InputSelect<string>>(29);
            builder.AddAttribute(30, "class", "form-control2");
            builder.AddAttribute(31, "Value", _selected_year);
            builder.AddMultipleAttributes(32, ConditionalYearAttributes());
            builder.AddAttribute(33, "ValueExpression", (Expression<Func<string>>)(() => _selected_year));
            builder.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => YearSelected(value)));
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(options =>
            {
                // Offers twenty years around the current year; see GetYears.
                foreach (string year in GetYears())
                {
                    options.OpenElement(36, "option");
                    options.AddAttribute(37, "value", year);
                    options.AddContent(38, year);
                    options.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(40, "th");
            // Right header cell: any direction other than 0 steps forward one month.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MonthChanged(1)));
            builder.AddAttribute(42, "style", "background-color:darkgray;text-align:center;font-size:1.5em;cursor:pointer;");
            builder.AddMarkupContent(43, "&#8680");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(45, "tr");
            // Starts on Sunday to match DayOfWeek numbering, where Sunday is 0, which the grid
            // uses to place day 1.
            foreach (string day_name in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
            {
                builder.OpenElement(46, "th");
                builder.AddMultipleAttributes(47, ConditionalHeaderAttributes());
                builder.AddContent(48, day_name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(74, "tbody");
            // Six rows of seven give 42 cells, enough for the widest case of a 31-day month
            // starting on Saturday: 6 leading blanks plus 31 days is 37 cells.
            for (int row = 1; row <= 6; row++)
            {
                // _day is the running day counter carried across rows; resetting it here makes
                // each render start again at day 1.
                if (row == 1)
                    _day = 1;

                builder.OpenElement(75, "tr");
                for (int column = 1; column <= 7; column++)
                {
                    // Leading blanks: in row 1, columns up to the first weekday's number stay
                    // empty. Example: a month starting on Wednesday has GetStartDayOfWeek 3, so
                    // columns 1 to 3 are blank and day 1 lands in column 4.
                    bool before_first_day = row == 1 && column < _current_date.GetStartDayOfWeek + 1;

                    if (!before_first_day)
                    {
                        if (_day <= _current_date.GetDaysInMonth)
                        {
                            // Local copy so each cell's click handler keeps its own day; capturing
                            // _day itself would give every handler the counter's final value.
                            int day = _day;
                            builder.OpenElement(76, "td");
                            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DayClicked(day)));
                            // The selected colour overrides the active colour; see
                            // ConditionalDayAttributes.
                            builder.AddMultipleAttributes(78, ConditionalDayAttributes(_current_date.IsActive(day), day == _current_date.SelectedDay));
                            builder.AddContent(79, day);
                            builder.CloseElement();
                        }
                        else
                        {
                            // Cells after the last day are blank; _day keeps counting past the
                            // month end until the next render resets it.
                            builder.AddMarkupContent(80, "<td>&nbsp;</td>");
                        }
                        _day++;
                    }
                    else
                    {
                        builder.AddMarkupContent(81, "<td>&nbsp;</td>");
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Marks the clicked day, moves CurrentDate to that day of the shown month and re-renders
        /// before notifying the parent; the callback is started but not awaited.
        /// </summary>
        private void DayClicked(int day)
        {
            _WriteToDebugLog("day clicked " + day);

            _current_date.SelectedDay = day;
            _current_date.CurrentDate = new DateTime(_current_date.CurrentDate.Year, _current_date.CurrentDate.Month, day);
            StateHasChanged();
            OnDaySelected.InvokeAsync(new DateChangedEventArgs(_current_date.CurrentDate));
        }

        /// <summary>
        /// Writes a Debug-level entry tagged with the component name; the null-conditional call
        /// skips logging when Logger is null.
        /// </summary>
        private void _WriteToDebugLog( string message )
        {
            Logger?.Write(Loglevel.Debug, "SGCalendar1", message);
        }

        /// <summary>
        /// Moves one month back for direction 0 and forward otherwise. AddMonths keeps the day
        /// where it can and clamps it to the month end otherwise, so day 31 moved into a 30-day
        /// month becomes day 30. The drop-down strings then follow the new date, the selection and
        /// flags are cleared, and OnMonthChanged reports the date so the parent can reload active
        /// days.
        /// </summary>
        private void MonthChanged(int direction)
        {
            _current_date.CurrentDate = _current_date.CurrentDate.AddMonths(direction == 0 ? -1 : 1 );
            _selected_month = _current_date.CurrentDate.ToString("MMMM");
            _selected_year = _current_date.CurrentDate.Year.ToString();
            _current_date.SelectedDay = -1;
            _current_date.ClearActiveDays();
            StateHasChanged();
            OnMonthChanged.InvokeAsync(new DateChangedEventArgs(_current_date.CurrentDate));
        }

        /// <summary>
        /// Lets a parent jump to a given date. It updates both drop-down strings, selects the
        /// date's day, clears the active flags and raises OnMonthChanged. It does not call
        /// StateHasChanged itself; SGCalendarDialog.Show renders afterwards.
        /// </summary>
        public void DateSelected(DateTime date)
        {
            _selected_year = date.Year.ToString();
            // Months are numbered from 1, so date.Month-1 picks the matching entry from the
            // 12-name list.
            _selected_month = GetMonthNames()[date.Month-1];
            _current_date.CurrentDate = date;
            _current_date.SelectedDay = date.Day;
            _current_date.ClearActiveDays();
            OnMonthChanged.InvokeAsync(new DateChangedEventArgs(_current_date.CurrentDate));
        }

        /// <summary>
        /// Jumps to day 1 of the chosen month in the current year. No StateHasChanged is needed
        /// because the ValueChanged callback targets this component, and Blazor re-renders the
        /// receiver after such a handler.
        /// </summary>
        private void MonthSelected( string month )
        {
          _selected_month = month;
          _current_date.CurrentDate = new DateTime(_current_date.CurrentDate.Year, GetMonthNumber(_selected_month), 1);
          _current_date.SelectedDay = -1;
          _current_date.ClearActiveDays();
          OnMonthChanged.InvokeAsync(new DateChangedEventArgs(_current_date.CurrentDate));
        }

        /// <summary>
        /// Works like MonthSelected, but keeps the month, takes the year parsed from the option
        /// text, and reports through OnYearChanged instead of OnMonthChanged.
        /// </summary>
        private void YearSelected( string year )
        {
            _selected_year = year;

            _current_date.CurrentDate = new DateTime(int.Parse(_selected_year), _current_date.CurrentDate.Month, 1);
            _current_date.SelectedDay = -1;
            _current_date.ClearActiveDays();
            OnYearChanged.InvokeAsync(new DateChangedEventArgs(_current_date.CurrentDate));
        }

        /// <summary>
        /// Mutable view state for the calendar; the year, month, day count and start weekday are
        /// all computed from CurrentDate on each read.
        /// </summary>
        public class CalendarInfo
        {
            public DateTime CurrentDate { get; set; } = DateTime.Now;
            public string GetYear { get { return CurrentDate.Year.ToString(); }  }
            public string GetMonth { get { return CurrentDate.ToString("MMMM"); } }
            public int GetDaysInMonth { get { return DateTime.DaysInMonth(CurrentDate.Year, CurrentDate.Month); } }

            /// <summary>
            /// The weekday of the 1st of the shown month, from 0 for Sunday to 6 for Saturday.
            /// </summary>
            public int GetStartDayOfWeek { get { return (int)new DateTime(CurrentDate.Year, CurrentDate.Month, 1).DayOfWeek; } }

            public string BorderColour { get; set; } = "grey";

            /// <summary>
            /// -1 means no selection; it matches no rendered day, since rendered days start at 1.
            /// </summary>
            public int SelectedDay { get; set; } = -1;

            private List<bool> _active_days = new List<bool>();


            /// <summary>
            /// Stores a copy of the given list; a null list makes the List constructor throw
            /// ArgumentNullException.
            /// </summary>
            public void SetActiveDays(List<bool> active) 
            {
                _active_days = new List<bool>(active);
            }
          
            /// <summary>
            /// Looks a flag up by the day number itself, so index 0 is never read for a rendered
            /// day, and the list needs at least day+1 entries for that day to count. Any day past
            /// the end of the list is inactive, as is every day when the list is empty. Example:
            /// with 31 entries, day 30 reads entry 30 and day 31 gives false.
            /// </summary>
            public bool IsActive(int day)
            {
                bool ActiveState = false;
              
                if (_active_days.Count > day)
                    ActiveState = _active_days[day];

                return ActiveState;
            }

            public void ClearActiveDays()
            {
                _active_days.Clear(); 
            }

            /// <summary>
            /// Returns the stored list itself, not a copy.
            /// </summary>
            public List<bool> GetActiveDays()
            {
                return _active_days;
            }
        }

        public class DateChangedEventArgs : EventArgs
        {
            public DateTime Date { get; set; }

            public DateChangedEventArgs(DateTime date)
            {
                Date = date;
            }
        }

        /// <summary>
        /// Builds the inline style for a day cell. A cell that is both active and selected is
        /// green, an active-only cell is red, and a cell that is neither is transparent; font size,
        /// border width and weight come from the parameters.
        /// </summary>
        public Dictionary<string, object> ConditionalDayAttributes(bool isactive, bool isselected)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>();

            string active_colour = "red";
            string selected_colour = "green";

            string bgcolour = isactive ? active_colour : "transparent";
            bgcolour = isselected ? selected_colour : bgcolour;

            attributes.Add("style", $"font-size:{FontSize};background:{bgcolour};text-align:center;border:{BorderWidth}px solid {_current_date.BorderColour};cursor:pointer;font-weight:{DaysFontWeight};");
            return attributes;
        }

        /// <summary>
        /// Style for the day-name cells; ColumnWidth is applied here as the header cell width.
        /// </summary>
        public Dictionary<string, object> ConditionalHeaderAttributes()
        {
            return new Dictionary<string, object>() { { "style", $"font-size:{FontSize};color:white;background: darkgrey;width:{ColumnWidth}px;border: {BorderWidth}px solid {_current_date.BorderColour};font-weight:{HeaderFontWeight};" } };
        }

        /// <summary>
        /// The month and year drop-down styles differ only in width, MonthWidth versus YearWidth.
        /// </summary>
        public Dictionary<string, object> ConditionalMonthAttributes()
        {
            return new Dictionary<string, object>() { { "style", $"width:{MonthWidth}px;border-radius:4px;border:1px solid #AAAAAA;height:{MonthYearHeight}px;font-size:{MonthYearFontSize}" } };
        }

        public Dictionary<string, object> ConditionalYearAttributes()
        {
            return new Dictionary<string, object>() { { "style", $"width:{YearWidth}px;border-radius:4px;border:1px solid #AAAAAA;height:{MonthYearHeight}px;font-size:{MonthYearFontSize}" } };
        }

        /// <summary>
        /// Builds the twelve month names in the current culture; the fixed year 2000 only makes a
        /// valid DateTime, and only the month part is formatted.
        /// </summary>
        private List<string> GetMonthNames()
        {
            List<string> names = new List<string>();
            for (int index = 1; index < 13; index++)
            {
                names.Add(new DateTime(2000, index, 1).ToString("MMMM"));
            }

            return names;
        }

        /// <summary>
        /// With current year Y, the list runs from Y-10 to Y+9, twenty entries, because the upper
        /// bound is exclusive.
        /// </summary>
        private List<string> GetYears()
        {
            List<string> names = new List<string>();
            for (int year = DateTime.Now.Year-10; year < DateTime.Now.Year + 10; year++)
            {
                names.Add(year.ToString());
            }

            return names;
        }

        /// <summary>
        /// Parses a full month name back to 1-12 with the same culture that produced the names; a
        /// name it cannot parse throws FormatException.
        /// </summary>
        private int GetMonthNumber(string monthname)
        {
            return DateTime.ParseExact(monthname, "MMMM", System.Globalization.CultureInfo.CurrentCulture).Month;
        }

        /// <summary>
        /// Running day counter, used only while the grid is built.
        /// </summary>
        int _day = 0;
        /// <summary>
        /// On the first render only, syncs the drop-down strings with CurrentDate, replacing the
        /// January default, and re-renders once so the drop-downs show the current month and year.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _selected_year = _current_date.CurrentDate.Year.ToString();
                _selected_month = _current_date.CurrentDate.ToString("MMMM");
             
                StateHasChanged();
            }
        }

        protected override void OnInitialized()
        {
        
        }
    }
}
