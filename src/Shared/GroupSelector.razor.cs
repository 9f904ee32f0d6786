/*
 * Runs a Blazor dialog where the user picks one site group, and can add, rename or delete groups
 * along the way. Show opens the dialog through JavaScript, loads the stored group list and marks
 * the row whose ID matches the given group. Add, rename and delete each write the whole list back
 * under the same configuration key. _new_name holds the text for both adding and renaming, and
 * _edit_item marks the row being renamed. On first render the component builds its selection
 * buttons, and "Use Selected Group" hands the chosen group to OnGroupSelected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using NavigationUI;
using SafeGuardWebApp.Shared;
using static NavigationUI.FixedNavigationUI;

namespace SafeGuardWebApp.Shared
{
    public partial class GroupSelector : ComponentBase
    {
        private const string DIALOG_NAME = "groupselector";
        /// <summary>
        /// Wraps a stored group with UI-only state; ConvertTo carries just ID and Name, so Selected
        /// and DeleteConfirm are never saved.
        /// </summary>
        private class GroupDisplayItem
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public bool Selected { get; set; }
            public bool DeleteConfirm { get; set; } = false;
            public GroupDisplayItem() { }

            /// <summary>
            /// Copies only ID and Name, so a wrapped group starts unselected and unarmed for
            /// deletion.
            /// </summary>
            public GroupDisplayItem( GroupItem item )
            {
                ID = item.ID;
                Name = item.Name;
            }

            public GroupItem ConvertTo()
            {
                return new GroupItem() { ID = ID, Name = Name };
            }
        }

        public class GroupItem
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public GroupItem() { }
        }

        [Parameter] public EventCallback<GroupItem> OnGroupSelected { get; set; }

        [Inject] private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject] private PageManager SGPageManager { get; set; }
        [Inject] private JavascriptHelper JSHelper { get; set; }

        [Inject] private FixedNavigationUI NavUI { get; set; }
        
        /// <summary>
        /// The configuration key used with the SiteGroups category for both reading and writing the
        /// group list.
        /// </summary>
        private string KEY_CONFIG_GROUP = "site_groups";
        private List<FixedNavigationSelectionButton> buttons = new List<FixedNavigationSelectionButton>();
        private List<GroupDisplayItem> _group_items = new List<GroupDisplayItem>();
        private string _new_name = string.Empty;
        /// <summary>
        /// The dialog opens before the data loads, then the list is cleared and rebuilt. A stored
        /// group with ID "a" starts selected only when selected_group.ID is also "a", and a null
        /// selected_group selects nothing.
        /// </summary>
        public async Task Show( GroupItem? selected_group = null)
        {
            await JSHelper.ShowDialog(DIALOG_NAME);
            _group_items.Clear();

            List<GroupItem> items = await SGConfig.GetSiteData<List<GroupItem>>(KEY_CONFIG_GROUP, SitedDataEnumeration.SiteGroups, new List<GroupItem>());
            for (int i = 0; i < items.Count; i++)
            {
                GroupDisplayItem dg = new GroupDisplayItem(items[i]);
                _group_items.Add(dg);
                if(selected_group != null && selected_group.ID == dg.ID)
                {
                    dg.Selected = true;
                }
            }
            StateHasChanged();
        }

       
        /// <summary>
        /// Applies _new_name to the row chosen by _OnEditClicked, then ends edit mode and saves. An
        /// empty name does nothing and leaves edit mode open.
        /// </summary>
        private async void _OnRenameClicked()
        {
            if (!string.IsNullOrEmpty(_new_name))
            {
                _edit_item.Name = _new_name;
                _new_name = string.Empty;
                _edit_item = null;
                await _SaveGroupItems();
            }
        }

        private List<GroupItem> _GetGroupItemsFromDisplay()
        {
            List<GroupItem> items = new List<GroupItem>();

            return items;
        }

        private void _OnRenameCancel()
        {
            _new_name = string.Empty;
            _edit_item = null;
            StateHasChanged();
        }

        /// <summary>
        /// Null means no row is being renamed; other actions reset it to null.
        /// </summary>
        private GroupDisplayItem? _edit_item = null;
        private void _OnEditClicked(GroupDisplayItem item)
        {
            _edit_item = item;
            _new_name = _edit_item.Name;
            StateHasChanged();
        }

        /// <summary>
        /// Clears any armed delete first. A new group gets a fresh GUID as its ID, is appended at
        /// the end and is rendered before the save finishes.
        /// </summary>
        private async void _OnAddItemClicked()
        {
            _group_items.ForEach(g => g.DeleteConfirm = false);
            if (!string.IsNullOrEmpty(_new_name))
            {
                GroupDisplayItem add = new GroupDisplayItem();
                add.ID = Guid.NewGuid().ToString();
                add.Name = _new_name;
                _group_items.Add(add);
                _new_name = string.Empty;
                StateHasChanged();
                await _SaveGroupItems();
            }

        }

        /// <summary>
        /// Replaces the stored list with the display list in its current order, dropping the
        /// UI-only flags.
        /// </summary>
        private async Task _SaveGroupItems()
        {
            await SGConfig.SetSiteData<List<GroupItem>>(KEY_CONFIG_GROUP, SitedDataEnumeration.SiteGroups, _group_items.Select(g => g.ConvertTo()).ToList());
        }

        /// <summary>
        /// Deletion takes two clicks on the same row. Clicking A arms A, clicking B moves the arm
        /// to B, and clicking B again removes B and saves. Arming also cancels any pending rename.
        /// </summary>
        private async void _DeleteClicked( GroupDisplayItem item)
        {
            if(!item.DeleteConfirm)
            {
                _new_name = string.Empty;
                _edit_item = null;
                _group_items.ForEach(g => g.DeleteConfirm = false);
                item.DeleteConfirm = true;
            }
            else
            {
                _group_items.Remove( item );
                await _SaveGroupItems();
            }
            StateHasChanged();
        }

        private void _DeleteCancelClicked(GroupDisplayItem item)
        {
            item.DeleteConfirm = false;
        }

        /// <summary>
        /// Keeps exactly one row selected and cancels a pending rename or armed delete.
        /// </summary>
        private void _OnItemSelected(GroupDisplayItem item)
        {
            _new_name = string.Empty;
            _edit_item = null;
            _group_items.ForEach(g => g.DeleteConfirm = false);

            _group_items.ForEach(g => g.Selected = false);
            item.Selected = true;
            StateHasChanged();
        }
        /// <summary>
        /// Buttons are added only on the first render, so later renders don't duplicate them.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if(firstRender)
            {
                buttons.Add(new FixedNavigationSelectionButton("Use Selected Group",  null, async (text) =>
                {
                    // Takes the first selected row. If none is selected, the dialog is shown again
                    // with nothing preselected.
                    GroupDisplayItem? item = _group_items.FirstOrDefault(g => g.Selected);
                    if(item != null)
                    { 
                        await OnGroupSelected.InvokeAsync(item.ConvertTo());
                    }
                    else
                    {
                        await Show();
                    }
                }, null, true));

                buttons.Add(new FixedNavigationSelectionButton("Cancel", null, async (text) =>
                {
                }, null, true));
            }
        }
    }
}
