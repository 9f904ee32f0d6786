/*
 * Builds the app's root render tree by hand. A Router scans this assembly for routable components
 * and renders a matched route inside MainLayout, then moves focus to its first h1. Any unmatched
 * address renders NotFoundRedirect instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.JSInterop;
using NavigationUI;
using SafeGuard.Core.Utilities;
using SafeGuardWebApp;
using SafeGuardWebApp.Shared;
using System.Net.Http;
using System.Net.Http.Json;

namespace SafeGuardWebApp;

public partial class App : ComponentBase
{
    [Inject]
    private PageManager SGPageManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 10 are fixed literals so Blazor's diffing can match each frame
        // between renders, and they must stay unique and constant if frames are added.
        builder.OpenComponent<Router>(0);
        builder.AddAttribute(1, nameof(Router.AppAssembly), typeof(App).Assembly);
        builder.AddAttribute(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddAttribute(4, nameof(RouteView.RouteData), routeData);
            found.AddAttribute(5, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            found.CloseComponent();
            found.OpenComponent<FocusOnNavigate>(6);
            found.AddAttribute(7, nameof(FocusOnNavigate.RouteData), routeData);
            // After each navigation FocusOnNavigate moves focus to the first element that matches
            // this CSS selector.
            found.AddAttribute(8, nameof(FocusOnNavigate.Selector), "h1");
            found.CloseComponent();
        }));
        builder.AddAttribute(9, nameof(Router.NotFound), (RenderFragment)(notFound =>
        {
            notFound.OpenComponent<NotFoundRedirect>(10);
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
