/*
 * Renders a horizontally scrollable strip of time blocks, one per entry in Items, and tracks which
 * block is selected. Setting Items rebuilds the internal TimeItem list, keeps the previous
 * selection by position, and sizes the blocks from the browser viewport width. A selection comes
 * either from a user click through OnClick or from code through SelectIndex, and the chosen block
 * is coloured red. OnClick raises OnItemSelected and shows the hint popover on a user click, and a
 * one-shot timer hides that popover three seconds later. The two attribute-building methods supply
 * the markup's popover attributes and per-block inline styles.
 */
using Microsoft.AspNetCore.Components;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp.Shared;
public partial class TimeChart : ComponentBase
{
    [Parameter]
    public string Name { get; set; } = "timechartcontrol";

    [Parameter]
    public int Height { get; set; } = 40;

    [Parameter]
    public string Width { get; set; } = "95vw";

    [Parameter]
    public string FontSize { get; set; } = "1em";

    /// <summary>
    /// Any value other than "none" is passed to data-bs-placement by
    /// ConditionalContainerAttributes; "none" leaves out both popover attributes.
    /// </summary>
    [Parameter]
    public string HintPlacement { get; set; } = "top"; // none, top, bottom, left, right

    [Parameter]
    public string HintMessage { get; set; } = "Slide for more time";

    private List<TimeItem> _time_chart = new();
    private string _item_colour = "transparent";
    private string _bar_colour = "#333";
    private string _selected_colour = "red";

    [Parameter]
    public List<(bool hasvalue, string description)> Items
    {
        get { return _items; }
        // The setter starts UpdateItems without awaiting it, so the rebuilt list and widths appear
        // only after the viewport size call returns.
        set { _items = value; UpdateItems(value); }
    }

    [Parameter]
    public EventCallback<ItemSelectedEventArgs> OnItemSelected { get; set; }

    /// <summary>
    /// When true, clicking the block that is already selected raises OnItemSelected again instead
    /// of being ignored.
    /// </summary>
    [Parameter]
    public bool EventOnAlreadySelected { get; set; }

    private List<(bool hasvalue, string description)> _items = new();
    private int _item_width = 90;

    protected override void OnInitialized()
    {
        // The timer is created with no due time, so it stays idle until _HidePopovers arms it.
        _popover_timer = new Timer(_popover_cb);
    }

    private void _WriteToDebugLog(string message)
    {
        if (Logger is not null)
            Logger.Write(Loglevel.Debug, "TimeChart", message);
    }

    private async Task UpdateItems(List<(bool hasvalue, string description)> items)
    {
        _WriteToDebugLog("UpdateItems Called");
        //Remember the last slected item
        int previously_selected = -1;

        // Null or empty input becomes a single NoData entry, which has HasValue true but HasData
        // false, so it is drawn but can never be selected.
        if (items == null || items.Count == 0)
        {
            items = new List<(bool hasvalue, string description)>();
            items.Add(TimeItem.NoData);
        }
        else
        {
            // The prior selection is remembered only when real items arrive, so switching to the
            // NoData placeholder drops it.
            if (_time_chart != null)
                previously_selected = _time_chart.FindIndex(t => t.IsSelected);
        }

        _time_chart.Clear();
        for (int i = 0; i < items.Count; i++)
            _time_chart.Add(new TimeItem(items[i].hasvalue, false, items[i].description));

        // Selection is restored by position, not by description: if index 3 was selected and the
        // new list has 3 entries, nothing is selected.
        if (previously_selected > -1 && previously_selected < _time_chart.Count)
            _time_chart[previously_selected].Select();

        _vsize = await JSHelper.GetViewportSize();
        _item_width = 90;
        // Width is shared only among items with a value, e.g. a 1200px viewport with 6 such items
        // gives 200px each, while 20 items would give 60px, below the floor, so 90px is kept.
        int total_count = _time_chart.Where(t => t.HasValue).Count();
        if (_vsize != null && total_count > 0)
        {
            int calculated_width = _vsize.Width / total_count;
            if (calculated_width > 90)
                _item_width = calculated_width;
        }

        _time_chart.ForEach(t => t.Width = _item_width);

        StateHasChanged();

    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Drag scrolling and popovers are wired once, after the first render has put the element
        // named by Name into the page.
        if (firstRender)
        {
            await JSHelper.DragToScroll(Name);
            await JSHelper.EnablePopover();
        }
    }

    public async Task SelectIndex(int index, bool raise_onclick)
    {
        _WriteToDebugLog($"SelectedIndex[{index}], Raise OnClick[{raise_onclick}]");
        // An index past the end is clamped to the last block.
        if (_time_chart.Count <= index) index = _time_chart.Count - 1;
        if (!_time_chart[index].HasValue)
        {
            //need to search backwards and forwards
            int actual_index = _time_chart.FindLastIndex(index, t => t.HasValue);
            if (actual_index == -1)
                actual_index = _time_chart.FindIndex(index, t => t.HasValue);
            index = actual_index;
        }

        if (index > -1 && _time_chart[index].HasData)
        {
            _slide_into_view = true;
            if (raise_onclick)
            {
                // Routed through OnClick with user_clicked false, so no popover is shown, and
                // _slide_into_view makes OnClick scroll the block into view after raising the
                // event.
                OnClick(index, false);
            }
            else
            {
                // This branch selects and scrolls silently, without raising OnItemSelected.
                _time_chart.ForEach(t => t.UnSelect());
                _time_chart[index].Select();
                _slide_into_view = false;

                if (!await JSHelper.IsElementVisible($"tblock{index}"))
                    await JSHelper.ScrollTo($"tblock{index}");

                // The MouseOver and MouseOut pair clears the hover colour from every block and
                // re-renders; the selected block stays red because Hover and UnHover leave
                // selected items alone.
                MouseOver(index);
                MouseOut(index);
            }
        }

    }

    private Timer _popover_timer;
    private bool _slide_into_view;
    /// <summary>
    /// Runs on a timer thread when the three seconds expire, and clears the flag so the next click
    /// can arm the timer again.
    /// </summary>
    private async void _popover_cb(object? state)
    {
        _WriteToDebugLog("hiding popovers....");
        await JSHelper.HidePopover(Name);
        _popover_running = false;
    }

    private bool _popover_running = false;
    private void _HidePopovers()
    {
        // The flag means a burst of clicks arms the timer only once, so the popover hides three
        // seconds after the first click of the burst.
        if (!_popover_running)
        {
            _popover_running = true;
            // A due time of 3000 ms with period -1 makes the timer fire once and not repeat.
            _popover_timer.Change(3000, -1);
        }
    }

    /// <summary>
    /// if user click this event is raised and the value returned
    /// the SelectIndex is then called 
    /// </summary>
    /// <param name="index">index of the item selected</param>
    private async void OnClick(int index, bool user_clicked = true)
    {
        _WriteToDebugLog($"OnClick[{index}], Userclicked[{user_clicked}]");
        if (user_clicked)
            await JSHelper.ShowPopover(Name);

        //Will wait 3 seconds and then hide the popovers
        _HidePopovers();

        // Clicking the NoData placeholder does nothing beyond the popover handling above.
        if (_time_chart[index].HasData)
        {
            // An already selected block is skipped unless EventOnAlreadySelected is set.
            if (!_time_chart[index].IsSelected || (_time_chart[index].IsSelected && EventOnAlreadySelected))
            {
                _time_chart.ForEach(t => t.UnSelect());
                _time_chart[index].Select();

                StateHasChanged();
                await OnItemSelected.InvokeAsync(new ItemSelectedEventArgs(index, user_clicked));

                // The flag is set only by SelectIndex, so user clicks never trigger the scroll
                // here.
                if (_slide_into_view)
                {
                    _slide_into_view = false;
                    if (!await JSHelper.IsElementVisible($"tblock{index}"))
                        await JSHelper.ScrollTo($"tblock{index}");
                }
                MouseOver(index);
                MouseOut(index);
            }
        }
    }

    private void MouseOver(int index)
    {
        _WriteToDebugLog($"MouseOver[{index}]");
        _time_chart.ForEach(t => t.UnHover());
        _time_chart[index].Hover();
        StateHasChanged();
    }

    private void MouseOut(int index)
    {
        _WriteToDebugLog($"MouseOut[{index}]");
        _time_chart[index].UnHover();
        StateHasChanged();
    }

    private class TimeItem
    {
        public bool HasValue { get; set; }
        public bool IsSelected { get; set; }
        private bool IsHover { get; set; }
        public string BackgroundColour { get; set; }
        public string Description { get; set; } = string.Empty;
        public int Width { get; set; } = 90;

        /// <summary>
        /// Compares only the description text, so any item whose description equals the
        /// placeholder's "NoData" counts as empty.
        /// </summary>
        public bool HasData { get { return Description != NoData.Item2; }}
        private string _background_colour = "grey";

        public TimeItem(bool hasvalue, bool isselected, string description = "")
        {
            BackgroundColour = _background_colour;
            HasValue = hasvalue;
            IsSelected = isselected;
            Description = description;
        }

        public void Select()
        {
            IsSelected = true;
            BackgroundColour = "red";
        }

        public void UnSelect()
        {
            IsSelected = false;
            BackgroundColour = _background_colour;
        }

        public void Hover()
        {
            IsHover = true;
            if (!IsSelected)
                BackgroundColour = $"#777";
        }

        public void UnHover()
        {
            IsHover = false;
            if (!IsSelected)
                BackgroundColour = _background_colour;
        }

        /// <summary>
        /// Placeholder used when Items is empty; HasValue true keeps it in the width calculation.
        /// </summary>
        static public (bool, string) NoData { get; } = (true, "NoData");
    }

    public class ItemSelectedEventArgs : EventArgs
    {
        public int Index { get; set; }
        public bool UserClicked { get; set; } = true;

        public ItemSelectedEventArgs(int index, bool user_clicked = true)
        {
            Index = index;
            UserClicked = user_clicked;
        }
    }

    [Inject]
    PageManager SGPageManager { get; set; } = null!;

    [Inject]
    ILogger Logger { get; set; } = null!;

    [Inject]
    JavascriptHelper JSHelper { get; set; } = null!;

    private JavascriptHelper.ViewportSize? _vsize;

    /// <summary>
    /// Returns popover data attributes for the container, or an empty dictionary when HintPlacement
    /// is "none".
    /// </summary>
    public Dictionary<string, object> ConditionalContainerAttributes()
    {
        Dictionary<string, object> result = new();
        if (HintPlacement != "none")
        {
            result.Add("data-bs-placement", HintPlacement);
            result.Add("data-bs-content", HintMessage);
        }
        return result;
    }

    /// <summary>
    /// Builds the inline style for one block; line-height equal to Height centres the text
    /// vertically, and the width and colour come from that block's TimeItem.
    /// </summary>
    public Dictionary<string, object> ConditionalTimeItemAttributes(int index)
    {
        return new Dictionary<string, object>()
        {
            {"style",$"margin-left:2px;margin-right:2px;margin-top:2px;margin-bottom:2px;display:inline-block;color:white;text-align: center;text-decoration:none;cursor:grab;width:{_time_chart[index].Width}px;height:{Height}px;line-height:{Height}px;font-size:{FontSize};background-color:{_time_chart[index].BackgroundColour}"}
        };
    }
}
