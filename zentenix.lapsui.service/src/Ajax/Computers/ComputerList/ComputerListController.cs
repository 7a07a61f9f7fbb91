/*
 * Handles the Ajax request that fills the computer list area, either with a container's computers
 * or with search results. ProcessPreAuthInputs chooses the container and records any search. The
 * container comes from a posted "c", else from the user's last container when that setting is on,
 * else from the root the user may see. Authorized then sets the user's permissions on that
 * container and drops the container when none of the read-type rights is held. BuildHTML picks a
 * list component from the search text, the Entra flag and the container type. Each later step
 * reads private fields that the earlier one set.
 */
namespace zentenix.lapsui.service.Ajax.Computers.ComputerList;

using zentenix.http.Components;
using zentenix.http.Request;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.SpecComponents;

/// <summary>
/// controller page to conditionally load container or search list when UI customer clicks on a tile or enters a search string.
/// </summary>
[zentenix.resourcemanager.DResourceAttr("container-computers.html", 1, 1)]
internal class ComputerListController : AjaxResource
{
    /// <summary>
    /// The container whose computers are shown. It is null when no ID loads, when a search is
    /// posted without "c", or when Authorized removes it for lack of rights.
    /// </summary>
    private ADContainer? Container { get; set; }
    /// <summary>
    /// Set only in Authorized: every flag for admins, otherwise the user's stored rights on the
    /// container. It is handed to whichever list component BuildHTML creates.
    /// </summary>
    private ContainerPermission UserPermission;
    private bool showPermissionDenied = false;

    private string? Search;
    /// <summary>
    /// Set when the user has turned off the default container. It sends the request into the search
    /// branch even without "s" or "search", and is passed on to SearchComputerList.
    /// </summary>
    private bool ForceSearch = false;
    private bool SearchDescription;
    private bool showNotificationsButton = false;

    // needed to avoid AD search when not needed.
    private bool SearchEntra = false;

    public override void ProcessPreAuthInputs()
    {
        // Get container ID - search order:
        // 1. Posted properties
        // 2. Last viewed container
        // 3. Root container

        long containerID = 0;
        // True only for an explicitly posted container, so reopening the stored last container
        // never writes it back again.
        bool updateLastContainer = false;

        if (Builder.RequestData.ContainsKey("c") == true)
        {
            // A posted value of 0 leaves no container here, so the root fallback below applies
            // unless a search is made.
            containerID = Builder.RequestData.GetInt64("c", 0, PostDataType.Post);
            updateLastContainer = true;
        }
        else if ((UserObject.Settings & User.UserSetting.OpenLastContainer) == User.UserSetting.OpenLastContainer && UserObject.LastContainerID > 0)
        {
            containerID = UserObject.LastContainerID;
        }



        // This setting overrides both sources above. The ID is zeroed so nothing loads, and
        // ForceSearch routes the request into the search branch.
        if ((UserObject.Settings & User.UserSetting.DisableDefaultContainerMostRecent) == User.UserSetting.DisableDefaultContainerMostRecent)
        {
            containerID = 0;
            ForceSearch = true;
        }

        if (containerID > 0)
        {
            Container = new ADContainer();
            if (Container.LoadByID(containerID, false, false) == true)
            {
                // The container is remembered only after it loaded and while the user keeps the
                // open-last-container setting, so an ID that fails to load is never stored.
                if (updateLastContainer == true && (UserObject.Settings & User.UserSetting.OpenLastContainer) == User.UserSetting.OpenLastContainer)
                {
                    UserObject.UpdateLastContainer(containerID);
                }
            }
            else
            {
                Container = null;
            }
        }

        // Any one of three triggers starts a search: the script key "s", the form key "search", or
        // ForceSearch.
        if (Builder.RequestData.ContainsKey("s") == true || Builder.RequestData.ContainsKey("search") == true || ForceSearch == true)
        {
            // Get the javascript "s" or html "search"
            if (Builder.RequestData.ContainsKey("s") == true)
            {

                // The filter keeps only letters, digits, spaces, dashes, dots, underscores and at
                // signs. When both keys are posted, "s" wins.
                Search = Builder.RequestData.GetString(
                    "s",
                    null,
                    PostDataType.Post,
                    FilterType.CaseSensitiveReplace,
                    FilterFlags.AlphaNumSpaceDashDotUnderscoreAndAt);
            }
            else
            {
                Search = Builder.RequestData.GetString(
                    "search",
                    null,
                    PostDataType.Post,
                    FilterType.CaseSensitiveReplace,
                    FilterFlags.AlphaNumSpaceDashDotUnderscoreAndAt);
            }

            // The description choice is kept in the session property "search-inc-desc", which the
            // search modal reads to pre-tick its checkbox.
            if (Builder.RequestData.GetBoolean("sdesc", false, PostDataType.Post) == true)
            {
                SearchDescription = true;
                this.Builder.Session.SetSessionProperty("search-inc-desc", true);
            }
            else
            {
                this.Builder.Session.ClearSessionProperty("search-inc-desc");
            }

            // Reset container if search is performed without a container.
            if (Builder.RequestData.ContainsKey("c") == false)
            {
                Container = null;
            }

            SearchEntra = Builder.RequestData.GetBoolean("searchEntra", false, PostDataType.Post);
            // Inside an Entra user or group container the search always goes to Entra, whatever
            // "searchEntra" says. BuildHTML then uses the text as a filter on the group list
            // instead of running a directory search.
            if (Container != null && (Container.ContainerType == ADContainer.ContainerTypeValue.EntraUser || Container.ContainerType == ADContainer.ContainerTypeValue.EntraGroup))
            {
                SearchEntra = true;
            }
        }
        else if (Container == null)
        {
            // With no search and no container, the root container is loaded: the admin root for
            // admins, otherwise the user's root. If that load fails, the container stays null.
            Container = new ADContainer();
            if ((UserObject.Settings & User.UserSetting.IsAdmin) == User.UserSetting.IsAdmin)
            {
                if (Container.LoadRootForAdmin() == false)
                {
                    Container = null;
                }
            }
            else if (Container.LoadRootForUser(Builder.Session.UserID) == false)
            {
                Container = null;
            }
        }
    }

    public override bool Authorized()
    {
        if (base.Authorized() == false)
        {
            return false;
        }

        // Admins receive every permission flag without a per-container lookup, and this happens
        // even when Container is null.
        if ((UserObject.Settings & User.UserSetting.IsAdmin) == User.UserSetting.IsAdmin)
        {
            UserPermission = ContainerPermission.Configure | ContainerPermission.ComputerManage
                | ContainerPermission.Create | ContainerPermission.Delete | ContainerPermission.History
                | ContainerPermission.HistoryNotify | ContainerPermission.PasswordRead | ContainerPermission.Read;
            return true;
        }

        if (Container != null)
        {
            this.UserPermission = UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, Container.GUID);
            // At least one of Configure, PasswordRead, History or Read is needed. Without any of
            // them the denial is written to the security history with the container's
            // distinguished name, and the container is dropped. The method still returns true, so
            // a list is built without it.
            if ((this.UserPermission & (ContainerPermission.Configure | ContainerPermission.PasswordRead | ContainerPermission.History | ContainerPermission.Read)) == 0)
            {
                showPermissionDenied = true;
                HistoryLog.Security(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Security_ContainerDenied",
                    false), UserObject.Domain!, UserObject.Username!, Container.DistinguishedName);
                Container = null;
            }
        }

        return true;
    }

    public override void BuildHTML()
    {
        using Div d = new Div(Builder.HTMLContent);
        // Search text takes priority unless SearchEntra is set. Example: s="pc01" inside an Entra
        // group makes SearchEntra true, so this branch is skipped and the group list is filtered
        // by "pc01".
        if (string.IsNullOrWhiteSpace(Search) == false && SearchEntra == false)
        {
            SearchComputerList cl = new SearchComputerList(Container, Search, ForceSearch, SearchDescription);
            cl.SetUserPermissions(this.UserPermission);
            cl.DisableCSRFRequirement();
            cl.InitializeBuilder(this.Builder.Session, this.Builder.RequestData);
            this.Builder.HTMLContent.Append(cl.Build());
        }
        else if (Container != null)
        {
            // Only AD and EntraGroup containers build a list here; for any other container type
            // the div stays empty.
            if (Container.ContainerType == ADContainer.ContainerTypeValue.AD)
            {
                ContainerComputerList cl = new ContainerComputerList(Container);
                cl.SetUserPermissions(this.UserPermission);
                cl.DisableCSRFRequirement();
                cl.InitializeBuilder(this.Builder.Session, this.Builder.RequestData);
                this.Builder.HTMLContent.Append(cl.Build());
            }
            else if (Container.ContainerType == ADContainer.ContainerTypeValue.EntraGroup)
            {
                string? filter = null;
                if (SearchEntra == true && string.IsNullOrWhiteSpace(Search) == false)
                {
                    filter = Search;
                }

                EntraGroupComputerListNotCached cl = new EntraGroupComputerListNotCached(Container, filter);
                cl.SetUserPermissions(this.UserPermission);
                cl.DisableCSRFRequirement();
                cl.InitializeBuilder(this.Builder.Session, this.Builder.RequestData);
                this.Builder.HTMLContent.Append(cl.Build());
            }
        }
        else
        {
            // Reached when no container survived loading and authorization, so the list component
            // receives null.
            ContainerComputerList cl = new ContainerComputerList(Container);
            cl.SetUserPermissions(this.UserPermission);
            cl.DisableCSRFRequirement();
            cl.InitializeBuilder(this.Builder.Session, this.Builder.RequestData);
            this.Builder.HTMLContent.Append(cl.Build());
        }

    }
}
