/*
 * Keeps the page in step with navigation. Each parameter set re-subscribes to the
 * NavigationManager's location changes and refreshes the page, every later change refreshes it
 * again, and disposal detaches the handler. ReceiveConnection sends the user to the Live page
 * address built by PageManager.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using NavigationUI;
using System;
using System.Threading.Tasks;
using static SafeGuardWebApp.BaseRemoteCalls;
using ILogger = SafeGuard.Core.Utilities.Logging.ILogger;

namespace SafeGuardWebApp.Pages
{
    public partial class Refreshing : INavigationUIContainer, IDisposable
    {
        [Inject]
        private SafeGuardConfiguration Config { get; set; }
        [Inject]
        private ConnectionManager Remote { get; set; }
        [Inject]
        private NavigationManager Navigator { get; set; }
        [Inject]
        private ILogger Logger { get; set; }
        [Inject]
        private PageManager SGPageManager { get; set; }


        private string _connection_id = string.Empty;

        protected override async Task OnParametersSetAsync()
        {
            // Removing before adding keeps a single subscription even though OnParametersSetAsync
            // can run many times, and removing a handler that isn't attached does nothing.
            Navigator.LocationChanged -= _LocationChanged;
            Navigator.LocationChanged += _LocationChanged;
            UpdatePage();

            await Task.CompletedTask;
        }

        private void _LocationChanged(object sender, LocationChangedEventArgs e)
        {
            UpdatePage();
        }

        public void Dispose()
        {
            // Without this the NavigationManager would keep calling into a disposed component.
            Navigator.LocationChanged -= _LocationChanged;
        }

        private void ReceiveConnection(ConnectionInformation connection)
        {
            Navigator.NavigateTo(SGPageManager.PageName(PageManager.AppPages.Live));
        }
    }
}
