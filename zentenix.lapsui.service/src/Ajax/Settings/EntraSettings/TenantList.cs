/*
 * Renders the administrator-only list of configured Entra tenants. Each tenant gets a card with
 * edit, groups and delete buttons, and a button for adding a tenant follows the cards. Every
 * per-tenant button is a submit button whose value is the tenant's TID; the classes
 * ss-entra-config-edit, ss-entra-groups and ss-entra-delete tell the three apart. The new-tenant
 * button is rendered whether or not any tenants exist.
 */
using System.Linq;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Settings.EntraSettings
{
    [DResourceAttr("entra-config-tenant-list.html", 1, 1)]
    class TenantList : AjaxResource
    {
        /// <summary>
        /// Base authorization runs first, then every bit of the Administrator setting must be set.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            if ((UserObject.Settings & User.UserSetting.Administrator) != User.UserSetting.Administrator)
            {
                return false;
            }
            return true;
        }

        public override void BuildHTML()
        {
            // tenants must not be null, because Any() is called on it directly and throws on null.
            var tenants = EntraTenant.GetAllTenants();
            // With no tenants, no cards are drawn and only the new-tenant button follows.
            if(tenants.Any())
            {
                foreach (var tenant in tenants)
                {
                    using (Card card = new Card(Builder.HTMLContent, new ComponentAttributes(null, null, "mb-4")))
                    {
                        card.Title = tenant.DisplayName;
                        // The card title is set before Initialise is called.
                        card.Initialise();
                        using (new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Between, Flex.FlexItemAlignment.Center))
                        {
                            using (Button editButton = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, "ss-entra-config-edit")))
                            {
                                // The TID in each button's value is what identifies which tenant
                                // the click refers to.
                                editButton.Value = tenant.TID.ToString();
                                editButton.Icon = LineAwesomeIcon.UserEditSolid;
                                editButton.Type = Button.ButtonType.submit;
                                editButton.Style = Button.ButtonStyle.primary;
                                editButton.Text = Builder.GetLanguageString("entraConfig_TenantConfig_Title");
                            }
                            using (Button groupButton = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, "ss-entra-groups")))
                            {
                                groupButton.Value = tenant.TID.ToString();
                                groupButton.Icon = LineAwesomeIcon.UsersSolid;
                                groupButton.Type = Button.ButtonType.submit;
                                groupButton.Style = Button.ButtonStyle.secondary;
                                groupButton.Text = Builder.GetLanguageString("entraConfig_GroupConfig_Title");
                            }
                            using (Button deleteButton = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, "ss-entra-delete")))
                            {
                                deleteButton.Value = tenant.TID.ToString();
                                deleteButton.Icon = LineAwesomeIcon.TrashAltRegular;
                                deleteButton.Type = Button.ButtonType.submit;
                                deleteButton.Style = Button.ButtonStyle.danger;
                                deleteButton.Text = Builder.GetLanguageString("entraConfig_DeleteTenant_Title");
                            }
                        }
                    }
                }
            }
            using (new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Start, Flex.FlexItemAlignment.Center, new ComponentAttributes(null,null,"mt-4 pl-4")))
            {
                using (Button newButton = new Button(Builder.HTMLContent, new ComponentAttributes(null, null,"ss-entra-config-new")))
                {
                    // -1 sits where the tenant buttons carry a TID. TenantGroupList and
                    // TenantGroupSelection also treat values of 0 or below as no tenant.
                    newButton.Value = "-1";
                    newButton.Icon = LineAwesomeIcon.UserEditSolid;
                    newButton.Type = Button.ButtonType.submit;
                    newButton.Style = Button.ButtonStyle.primary;
                    newButton.Text = Builder.GetLanguageString("entraConfig_TenantConfig_New_Title");
                }
            }
        }
    }
}
