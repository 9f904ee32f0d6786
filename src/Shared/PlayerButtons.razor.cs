/*
 * Renders a playback control bar: a speed slider and a group of five buttons, built by hand in
 * BuildRenderTree. Each button's CSS class is kept in _buttonclass, keyed by button index.
 * OnInitialized fills every key before the first render, ButtonClick highlights the clicked
 * button, and a parent can call DeSelectAll and Select to show a play state it got elsewhere.
 * Clicks reach the parent through OnButtonPressed as a PlayDirection cast from the index. Slider
 * positions are read back through JSHelper and mapped to a speed by _ConvertFromSliderRate, and
 * OnSpeedChanged fires only on mouse up or touch end.
 */
using static SafeGuardWebApp.BaseRemoteCalls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SafeGuardWebApp.Shared
{
    public class PlayerButtons : ComponentBase
    {
        // the order of these buttons is the normal play direction order. It's used in the Select()
        // to set the buttons to the last know play state from the camera. _buttonclass[0] = Play, [1] = Reverse, etc.
        private int INDEX_BACK = 1;
        private int INDEX_STOP = 2;
        private int INDEX_STEPFORWARD = 3;
        private int INDEX_STEPBACK = 4;
        private int INDEX_PLAY = 0;
        private string CLASS_UNSELECTED = "btn btn-outline-secondary";
        private string CLASS_SELECTED = "btn btn-success";
        private string CLASS_SELECTED_STOP = "btn btn-danger";
        private string ID_SPEEDSLIDER = "speedsliderid";
        /// <summary>
        /// Index of the button most recently clicked, null until the first click; ButtonClick uses
        /// it to unselect that button on the next click, while Select and DeSelectAll leave it
        /// untouched.
        /// </summary>
        private int? _last_selected;
        /// <summary>
        /// Maps each button index to its CSS class; AddPlayButton indexes it directly, so every
        /// INDEX_ key must be present before rendering.
        /// </summary>
        private Dictionary<int, string> _buttonclass = new Dictionary<int, string>();
        [Parameter]
        public EventCallback<PlayButtonPressedEventArgs?> OnButtonPressed { get; set; }
        [Parameter]
        public EventCallback<SpeedChangedEventArgs?> OnSpeedChanged { get; set; }
        [Parameter]
        public string TextColour { get; set; } = "black";

        [Inject]
        private JavascriptHelper JSHelper { get; set; }

        /// <summary>
        /// Emitted as raw markup at the start of every render; it styles the slider track and its
        /// thumb, with separate thumb rules for WebKit and Firefox.
        /// </summary>
        private const string SLIDER_STYLE =
            "<style>\r\n" +
            "    .speedslider {\r\n" +
            "        -webkit-appearance: none;\r\n" +
            "        width: 100%;\r\n" +
            "        height: 15px;\r\n" +
            "        border-radius: 5px;\r\n" +
            "        background: #d3d3d3;\r\n" +
            "        outline: none;\r\n" +
            "        opacity: 0.7;\r\n" +
            "        -webkit-transition: .2s;\r\n" +
            "        transition: opacity .2s;\r\n" +
            "    }\r\n\r\n" +
            "        .speedslider::-webkit-slider-thumb {\r\n" +
            "            -webkit-appearance: none;\r\n" +
            "            appearance: none;\r\n" +
            "            width: 25px;\r\n" +
            "            height: 25px;\r\n" +
            "            border-radius: 50%;\r\n" +
            "            background: #04AA6D;\r\n" +
            "            cursor: pointer;\r\n" +
            "        }\r\n\r\n" +
            "        .speedslider::-moz-range-thumb {\r\n" +
            "            width: 25px;\r\n" +
            "            height: 25px;\r\n" +
            "            border-radius: 50%;\r\n" +
            "            background: #04AA6D;\r\n" +
            "            cursor: pointer;\r\n" +
            "        }\r\n" +
            "</style>\r\n\r\n";

        /// <summary>
        /// Sequence numbers are fixed literals per source position, as Blazor's diffing expects;
        /// the button row hands blocks of six to AddPlayButton (37-42, 44-49, 51-56, 58-63, 65-70),
        /// and the whitespace markup takes the numbers between them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, SLIDER_STYLE);
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "text-align:center;width:100%;");
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "align", "center");

            // speed slider row
            builder.OpenElement(5, "tr");
            builder.OpenElement(6, "td");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "speedslidercontainer");
            builder.AddAttribute(9, "style", "padding-top:5px;padding-bottom:5px");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "range");
            builder.AddAttribute(12, "min", "-9");
            // Positions run from -9 to 9 and start at 1; positions above 0 are used as speeds
            // directly, while 0 and below map to fractional rates in _ConvertFromSliderRate.
            builder.AddAttribute(13, "max", "9");
            builder.AddAttribute(14, "value", "1");
            builder.AddAttribute(15, "id", ID_SPEEDSLIDER);
            builder.AddAttribute(16, "class", "speedslider");
            builder.AddAttribute(17, "style", "width:250px");
            // Releasing the slider by touch or mouse re-reads its value and notifies the parent,
            // while dragging only refreshes the label through oninput.
            builder.AddAttribute(18, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, OnMouseUp));
            builder.AddAttribute(19, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseUp));
            builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnValueChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n        ");
            builder.OpenElement(22, "td");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "style", "margin-left:10px;text-align:left");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "style", "color:" + TextColour);
            builder.AddContent(27, "Speed ");
            // The label shows _slider_value passed through _ConvertToSliderRate; for example, 3
            // shows as 3 and 0.6 as 0.6.
            builder.AddContent(28, _ConvertToSliderRate(_slider_value));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n\r\n    ");

            // play buttons row
            builder.OpenElement(30, "tr");
            builder.OpenElement(31, "td");
            builder.AddAttribute(32, "colspan", "2");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "btn-group");
            builder.AddAttribute(35, "role", "group");
            builder.AddAttribute(36, "aria-label", "Default button group");
            // The on-screen order (step back, back, stop, play, step forward) differs from the
            // index order; the index passed in decides both the class and the direction raised on
            // click.
            AddPlayButton(builder, 37, INDEX_STEPBACK, "Step");
            builder.AddMarkupContent(43, "\r\n                    ");
            AddPlayButton(builder, 44, INDEX_BACK, "Back");
            builder.AddMarkupContent(50, "\r\n                    ");
            AddPlayButton(builder, 51, INDEX_STOP, "Stop");
            builder.AddMarkupContent(57, "\r\n                    ");
            AddPlayButton(builder, 58, INDEX_PLAY, "Play");
            builder.AddMarkupContent(64, "\r\n                    ");
            AddPlayButton(builder, 65, INDEX_STEPFORWARD, "Step");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void AddPlayButton(RenderTreeBuilder builder, int sequence, int index, string label)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "style", "color:" + TextColour);
            builder.AddAttribute(sequence + 2, "class", _buttonclass[index]);
            builder.AddAttribute(sequence + 3, "type", "button");
            builder.AddAttribute(sequence + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ButtonClick(index)));
            builder.AddContent(sequence + 5, label);
            builder.CloseElement();
        }
        
        /// <summary>
        /// Runs before the first BuildRenderTree, so every key AddPlayButton reads exists, and all
        /// buttons start unselected.
        /// </summary>
        protected override void OnInitialized()
        {
            _buttonclass[INDEX_STEPBACK] = CLASS_UNSELECTED;
            _buttonclass[INDEX_BACK] = CLASS_UNSELECTED;
            _buttonclass[INDEX_STOP] = CLASS_UNSELECTED;
            _buttonclass[INDEX_STEPFORWARD] = CLASS_UNSELECTED;
            _buttonclass[INDEX_PLAY] = CLASS_UNSELECTED;
        }

        /// <summary>
        /// Current speed, starting at 1 to match the slider's initial position.
        /// </summary>
        double _slider_value = 1;
        /// <summary>
        /// Fractional rates for slider positions 0 down to -9, where position -n reads entry n: 0
        /// gives 0.9 and -9 gives 0.1, and the last two entries are equal.
        /// </summary>
        List<double> _slider_rates = new List<double> {0.9,0.8,0.7,0.6,0.5,0.4,0.3,0.2,0.1, 0.1};

        private async void OnValueChanged()
        {
            // Reads the slider's current position by element id through JSHelper and converts it
            // to a speed.
            _slider_value = _ConvertFromSliderRate(await JSHelper.GetSliderValue(ID_SPEEDSLIDER));
            this.StateHasChanged();
        }

        private async void OnMouseUp()
        {
           
            _slider_value = _ConvertFromSliderRate(await JSHelper.GetSliderValue(ID_SPEEDSLIDER));
            this.StateHasChanged();
            // The parent receives the converted value; for example, position 4 sends 4 and
            // position -4 sends 0.5.
            OnSpeedChanged.InvokeAsync(new SpeedChangedEventArgs(_slider_value));
        }

        // convert from the index to the slider rate
        private double _ConvertFromSliderRate(double rate)
        {
            // Only positions from -9 to 0 are mapped, with -rate as the list index: -2 gives index
            // 2, which is 0.7. Values of 1 and up are returned unchanged.
            if(rate < 1 && rate > -10)
            {
                rate = _slider_rates[Convert.ToInt32(rate * -1)];
            }
            return rate;
        }
        // convert from the slider rate to the index
        private double _ConvertToSliderRate(double rate)
        {
            // Each entry is truncated to UInt16 before comparing, and every entry here truncates
            // to 0, so only a rate of 0 matches, giving index 0; any other rate, such as 0.7 or 5,
            // is returned as it is.
            var found = (_slider_rates.FindIndex(r => ((UInt16)r) == rate));
            if (found > -1)
            {
                rate = found;
            }
            return rate;
        }

        /// <summary>
        /// Iterates over a copy of the keys while assigning into the dictionary; it neither calls
        /// StateHasChanged nor clears _last_selected, so re-rendering is left to the caller.
        /// </summary>
        public void DeSelectAll()
        {
            foreach (var index in _buttonclass.Keys.ToList())
                _buttonclass[index] = CLASS_UNSELECTED;
        }

        public void Select(PlayDirection direction)
        {
            // Uses the enum value directly as the _buttonclass key, relying on PlayDirection's
            // numbers matching the INDEX_ constants, the same mapping ButtonClick uses in reverse;
            // other buttons keep their current class.
            this._buttonclass[(int)direction] = CLASS_SELECTED;
            // Stop gets the danger class instead of the success class, as in ButtonClick.
            if(direction == PlayDirection.Stop)
            {
                this._buttonclass[(int)direction] = CLASS_SELECTED_STOP;
            }
        }


        /// <summary>
        /// Carries the direction of a clicked button, created in ButtonClick by casting the button
        /// index to PlayDirection.
        /// </summary>
        public class PlayButtonPressedEventArgs :EventArgs
        {
            public PlayDirection Direction { get; set; }
            public PlayButtonPressedEventArgs(PlayDirection direction)
            {
                Direction = direction;
            }
        }

        /// <summary>
        /// Carries the converted speed sent when the slider is released.
        /// </summary>
        public class SpeedChangedEventArgs: EventArgs
        {
            public double Speed { get; set; }
            public SpeedChangedEventArgs(double speed) 
            { 
                Speed = speed;
            }
        }

        /// <summary>
        /// Unselects the previous button, gives the clicked one btn-success (btn-danger for Stop),
        /// requests a render and then notifies the parent.
        /// </summary>
        private void ButtonClick(int index)
        {
            if (_last_selected != null)
            {
                _buttonclass[(int)_last_selected] = CLASS_UNSELECTED;
            }
            _last_selected = index;
            var theclass = CLASS_SELECTED;
            if(index == INDEX_STOP)
            {
                theclass = CLASS_SELECTED_STOP;
            }
            _buttonclass[index] = theclass;
            this.StateHasChanged();
            OnButtonPressed.InvokeAsync(new PlayButtonPressedEventArgs((PlayDirection)index));
            // Both step buttons are reset to unselected right after the event is raised, so a step
            // press leaves neither marked as the current state; _last_selected still names the
            // step button, so the next click just unselects it again.
            if(index == INDEX_STEPFORWARD || index == INDEX_STEPBACK)
            {
                _buttonclass[INDEX_STEPBACK] = CLASS_UNSELECTED;
                _buttonclass[INDEX_STEPFORWARD] = CLASS_UNSELECTED;
            }
        }

        /// <summary>
        /// Returns a new empty dictionary for any button name.
        /// </summary>
        public Dictionary<string, object> ConditionalAttributes(string button)
        {
            return new Dictionary<string, object>();
        }
    }
}
