/*
 * Builds the app's root navigation menu and hands it to the navigation UI in one SetRootMenu call.
 * It has three items that navigate to the site list, the settings page and the login page, plus
 * large coloured buttons grouped by route key. Page addresses other than the site list come from
 * PageManager. Two private helpers assemble a nested site menu in which "Add Site" holds three
 * further choices.
 */
using Microsoft.AspNetCore.Components;
using NavigationUI;
using SafeGuard.Core.Utilities.Logging;
using System.Collections.Generic;

namespace SafeGuardWebApp
{
    public class RootMenu : IMenuBuilder
    {
        private readonly NavigationManager _nav_manager;
        private readonly PageManager _page_manager;

        public RootMenu(NavigationManager navManager, PageManager pageManager)
        {
            _nav_manager = navManager;
            _page_manager = pageManager;
        }

        public void BuildRoot(INavigationUI menu)
        {
            var root = new FixedNavigationUI.UpdateNavigationMenuEventArgs();
            FixedNavigationUI.FixedNavigationSelectionItem item = null;

            item = new FixedNavigationUI.FixedNavigationSelectionItem("Connections");
            // The callback ignores the item text it receives and always goes to the fixed address
            // "/sitelist".
            item.Callback = (text) => _nav_manager.NavigateTo("/sitelist");
            root.SelectionItems.Add(item);

            item = new FixedNavigationUI.FixedNavigationSelectionItem("App Settings");
            item.Callback = (text) => _nav_manager.NavigateTo(_page_manager.PageName(PageManager.AppPages.SystemSettings));
            root.SelectionItems.Add(item);

            item = new FixedNavigationUI.FixedNavigationSelectionItem("Login");
            item.Callback = (text) => _nav_manager.NavigateTo(_page_manager.PageName(PageManager.AppPages.Login));
            root.SelectionItems.Add(item);


            var button = new FixedNavigationUI.FixedNavigationSelectionButton("First");
            button.ButtonSize = "large";
            button.ButtonVariant = "success";
            // Buttons for the "/" key are stored by direct assignment, which replaces any list
            // already under that key. The next button is added to the same list, so "/" ends with
            // two.
            root.SelectionButtons["/"] = new List<FixedNavigationUI.FixedNavigationSelectionButton>();
            root.SelectionButtons["/"].Add(button);

            button = new FixedNavigationUI.FixedNavigationSelectionButton("Small");
            button.ButtonSize = "large";
            button.ButtonVariant = "warning";
            root.SelectionButtons["/"].Add(button);

            button = new FixedNavigationUI.FixedNavigationSelectionButton("Counter");
            button.ButtonSize = "large";
            button.ButtonVariant = "warning";
            // The remaining buttons go through AddSelectionButton under their own keys, "counter"
            // and "ImageTest".
            root.AddSelectionButton("counter", button);

            button = new FixedNavigationUI.FixedNavigationSelectionButton("Split");
            button.ButtonSize = "large";
            button.ButtonVariant = "success";
            // This button carries a dialog name with no argument rather than a navigation
            // callback.
            button.ShowDialogNamed = ("dlgsplits", null);
            root.AddSelectionButton("ImageTest", button);

            // The menu is handed over only once it is fully built.
            menu.SetRootMenu(root);
        }

        private List<FixedNavigationUI.FixedNavigationSelectionItem> GetSiteItems()
        {
            var item1 = new FixedNavigationUI.FixedNavigationSelectionItem("Add Site");
            // "Add Site" gets its three choices as sub-items. The footer and cancel button are
            // turned on for it and for "Delete Site" but left at their defaults for "Edit Site".
            item1.SubItems.AddRange(GetAddSiteItems());
            item1.ShowMenuFooter = true;
            item1.ShowCancelButton = true;

            var item2 = new FixedNavigationUI.FixedNavigationSelectionItem("Delete Site");
            item2.ShowMenuFooter = true;
            item2.ShowCancelButton = true;

            var item3 = new FixedNavigationUI.FixedNavigationSelectionItem("Edit Site");

            return new List<FixedNavigationUI.FixedNavigationSelectionItem> {
                    item1,
                    item2,
                    item3,
                };
        }

        private List<FixedNavigationUI.FixedNavigationSelectionItem> GetAddSiteItems()
        {
            // Of the three choices, only the first turns on the footer and cancel button.
            var item1 = new FixedNavigationUI.FixedNavigationSelectionItem("Add Big Site");
            item1.ShowMenuFooter = true;
            item1.ShowCancelButton = true;

            return new List<FixedNavigationUI.FixedNavigationSelectionItem> {
                    item1,
                    new FixedNavigationUI.FixedNavigationSelectionItem("Add Small Site"),
                    new FixedNavigationUI.FixedNavigationSelectionItem("Add Invisible Site"),
                };
        }
        #region Implement Interface


        public void Build(string name, INavigationUI menu)
        {

        }

        #endregion
    }
}
