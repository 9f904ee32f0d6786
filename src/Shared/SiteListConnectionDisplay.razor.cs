/*
 * Renders one site row as a Bootstrap input group: a Connect button, a read-only box showing the
 * connection's site name, an optional status badge and an Edit button. Both buttons pass
 * Connection.ID to the parent through OnConnectClicked or OnEditClicked. When Show is set, the
 * badge reflects Vitals. A row whose serial number is MULTI shows its request error message. A
 * reachable site with a valid login shows its version and recorded days. Anything else shows a red
 * connection or login message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using SafeGuardWebApp.Models;

namespace SafeGuardWebApp.Shared
{
    public partial class SiteListConnectionDisplay : ComponentBase
    {
        [Parameter]
        public bool Show { get; set; }

        [Parameter]
        public VitalsResponse Vitals { get; set; }

        /// <summary>
        /// Read on every render for its site name and ID, so it must be set before the component
        /// renders.
        /// </summary>
        [Parameter]
        public BaseRemoteCalls.ConnectionInformation Connection { get; set; }

        [Parameter]
        public EventCallback<string> OnEditClicked { get; set; }

        [Parameter]
        public EventCallback<string> OnConnectClicked { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-secondary");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "id", "button-addon1");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConnectClicked(Connection.ID)));
            builder.AddContent(7, "Connect");
            builder.CloseElement();

            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "readonly");
            builder.AddAttribute(11, "disabled");
            builder.AddAttribute(12, "type", "text");
            builder.AddAttribute(13, "class", "form-control");
            // Points at the Edit button's id, button-addon2.
            builder.AddAttribute(14, "aria-describedby", "button-addon2");
            builder.AddAttribute(15, "placeholder", Connection.SiteName);
            builder.AddAttribute(16, "aria-label", Connection.SiteName);
            builder.CloseElement();

            // Vitals is read only inside this branch, so it may be null while Show is false.
            if (Show)
            {
                // A MULTI serial number gets a single badge showing RequestErrorMessage, green if
                // Connectable and red if not.
                if (Vitals.SerialNumber != "MULTI")
                {
                    if (Vitals.Connectable && !Vitals.InvalidLogin)
                    {
                        // Green when the gateway connection is available or the version allows
                        // direct web access, otherwise red; see _IsDirectWebAccessVersion for how
                        // the version is compared.
                        string badge_colour = Vitals.Connectable
                            ? (Vitals.GatewayConnectionAvailable || _IsDirectWebAccessVersion(Vitals.Version) ? "bg-success" : "bg-danger")
                            : "bg-danger";

                        builder.OpenElement(17, "span");
                        builder.AddAttribute(18, "class", "position-absolute top-10 start-50 translate-middle badge rounded-pill " + badge_colour + " border border-light rounded-circle");
                        builder.AddContent(19, $"Version {Vitals.Version}, Days : {Vitals.RecordedDays}");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(20, "span");
                        builder.AddAttribute(21, "class", "position-absolute top-10 start-50 translate-middle badge rounded-pill bg-danger border border-light rounded-circle");
                        // Reached when the site is unreachable or the login is invalid; a
                        // reachable site can only get here with InvalidLogin set, so it reads
                        // Invalid Login.
                        builder.AddContent(22, Vitals.Connectable ? "Invalid Login" : "No Connection");
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "position-absolute top-10 start-50 translate-middle badge rounded-pill " + (Vitals.Connectable ? "bg-success" : "bg-danger") + " border border-light rounded-circle");
                    builder.AddContent(25, Vitals.RequestErrorMessage);
                    builder.CloseElement();
                }
            }

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn btn-warning");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "id", "button-addon2");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditClicked(Connection.ID)));
            builder.AddContent(31, "Edit");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Forwards the connection ID to the parent; EditClicked and ConnectClicked differ only in
        /// which callback they raise.
        /// </summary>
        private async void EditClicked(string connection_id)
        {
            await OnEditClicked.InvokeAsync(connection_id);
        }

        private async void ConnectClicked(string siteid)
        {
            await OnConnectClicked.InvokeAsync(siteid);
        }

        public class IsDirectWebAccessEventArgs
        {
            public string Version { get; set; }
            public bool IsDirectWebAccess { get; set; } 
        }

        /// <summary>
        /// Reads the version as a decimal number with invariant culture, so the dot is always the
        /// separator, and compares it with 10.237. Example: "10.24" gives 10.24, which passes,
        /// while "10.2" fails. Null or text that is not a single number, such as a version with two
        /// dots, gives false.
        /// </summary>
        private bool _IsDirectWebAccessVersion( string version )
        {
            double minimum = 10.237;
            return double.TryParse(version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double version_number) && version_number >= minimum;
        }
    }
}
