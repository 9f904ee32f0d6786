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
    public partial class Refreshing : INavigationUIContainer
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
            Navigator.LocationChanged += (sender, e) => UpdatePage();
            UpdatePage();

            await Task.CompletedTask;
        }

        private void ReceiveConnection(ConnectionInformation connection)
        {
            Navigator.NavigateTo(SGPageManager.PageName(PageManager.AppPages.Live));
        }
    }
}
