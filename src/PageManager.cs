/*
 * Maps each AppPages value to a relative route and navigates there through NavigationManager.
 * Index maps to "/", Live reuses the multicameraview route, and every other page uses its enum
 * name in lower case. NavigateTo appends its arguments as path segments, e.g. SiteList with "5"
 * and "edit" goes to "sitelist/5/edit".
 */
using Microsoft.AspNetCore.Components;

namespace SafeGuardWebApp
{
    /// <summary>
    /// Names the app's pages and navigates to them with their route parameters.
    /// </summary>
    public class PageManager
    {
        public enum AppPages
        {
            Index,
            SiteList,
            AddEditSite,
            MultiCameraView,
            Search,
            SearchStream,
            Settings,
            SystemSettings,
            Login,
            Live
        }

        private readonly NavigationManager _nav_manager;

        public PageManager(NavigationManager navManager)
        {
            _nav_manager = navManager;
        }

        public string PageName(AppPages page)
        {
            switch (page)
            {
                case AppPages.Index:
                    return "/";
                case AppPages.Live:
                    return "multicameraview";
                default:
                    return page.ToString().ToLower();
            }
        }

        public void NavigateTo(AppPages page, params string[] args)
        {
            var uri = PageName(page);
            // With null or no arguments, the bare route is used.
            if (args != null && args.Length > 0)
            {
                uri += "/" + string.Join("/", args);
            }
            _nav_manager.NavigateTo(uri);
        }
    }
}
