/*
 * Renders a DialogContent block holding only a full-size loading animation on a black background,
 * for use while a dialog's real content is pending.
 */
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using NavigationUI;

namespace SafeGuardWebApp.Shared
{
    public class DialogContentPending : ComponentBase
    {

        [Parameter]
        public DialogContent Content { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<DialogContent>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(2, "<div style=\"background-color:black\"><img src=\"/images/loading_dialog.gif\" style=\"height: 100%;width: 100%;object-fit: cover;\"></div>");
            }));
            // Exposes the rendered DialogContent through the Content property once it exists, so
            // callers can reach that instance.
            __builder.AddComponentReferenceCapture(3, (__value) => { Content = (DialogContent)__value; });
            __builder.CloseComponent();
        }
    }
}
