/*
 * A collapsible card that lists selected users. The constructor stores the language, resolves the
 * group and user labels, and calls Initialise. The PreInitialise hook adds the card classes, and
 * PostInitialise writes a header link that toggles the collapse panel. AddUser and AddUsers only
 * queue UserListItem objects. They are written out when the card closes: PreClose emits the
 * collapse panel, renders each queued item into the internal builder, then adds a descriptive
 * note. Expanded decides whether the panel carries the "show" class and what aria-expanded
 * reports.
 */
using zentenix.http.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.SpecComponents
{
    internal class UserListRemovable : DivDeferred
    {
        private zentenix.system.Localization.Language currentLanguage;

        public bool Expanded { get; set; }

        public UserListRemovable(StringBuilder stringBuilder, zentenix.system.Localization.Language language, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            currentLanguage = language;
            // A null language throws before any label lookup runs.
            if (currentLanguage == null) { throw new NullReferenceException("No Language Specified"); }
            // The labels are resolved once here and copied onto each item in AddUser.
            GroupLabel = language.GetString("label_Group");
            UserLabel = language.GetString("label_User");
            this.Initialise();
        }

        protected override void PreInitialise()
        {
            base.PreInitialise();
            Attributes.AddClass("card user-select-list");
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();
            // The ids "usr-list" and "user-list-collapse" are repeated in the collapse panel's
            // aria-labelledby and in this link's data-target and aria-controls. They must be
            // changed together.
            using (Anchor header = new Anchor(internalStringBuilder, new ComponentAttributes(id: "usr-list", classes: new string[] { "card-header" })))
            {
                header.Attributes.AddCustomAttribute("data-toggle", "collapse");
                header.Attributes.AddCustomAttribute("data-target", "#user-list-collapse");
                header.Attributes.AddCustomAttribute("aria-expanded", Expanded ? "true" : "false");
                header.Attributes.AddCustomAttribute("aria-controls", "user-list-collapse");
                header.Append($"{currentLanguage.GetString("label_SelectedUsers")} <span class=\"la la-caret-down\"></span>");
            }
        }

        protected override void PreClose()
        {
            base.PreClose();
            using (DivDeferred collapse = new DivDeferred(internalStringBuilder, new ComponentAttributes(id: "user-list-collapse", classes: new string[] { "collapse" })))
            {
                collapse.Attributes.AddCustomAttribute("aria-labelledby", "usr-list");
                if (Expanded)
                {
                    collapse.Attributes.AddClass("show");
                }
                collapse.Initialise();

                using (new Div(internalStringBuilder, new ComponentAttributes(classes: new string[] { "card-body" })))
                {
                    using (new Div(internalStringBuilder, new ComponentAttributes(classes: new string[] { "list-group" })))
                    {
                        // Items render only here: each one is pointed at the internal builder and
                        // then disposed.
                        foreach (UserListItem listItem in userItems)
                        {
                            listItem.SetStringBuilder(internalStringBuilder);
                            listItem.Dispose();
                        }
                    }
                    using (Span label = new Span(internalStringBuilder, new ComponentAttributes(classes: new string[] { "text-muted text-small" })))
                    {
                        label.Append(currentLanguage.GetString("controls_UserListRemovable_Descr"));
                    }
                }
            }
        }

        private List<UserListItem> userItems = new List<UserListItem>();
        private string GroupLabel = "Group";
        private string UserLabel = "User";

        public void AddUser(zentenix.lapsui.db.LAPSDB.ActiveDirectory.User user)
        {
            // A null user is skipped silently.
            if (user == null) { return; }
            UserListItem userItem = new UserListItem(user);
            userItem.GroupLabel = GroupLabel;
            userItem.UserLabel = UserLabel;
            userItems.Add(userItem);
        }

        public void AddUsers(params zentenix.lapsui.db.LAPSDB.ActiveDirectory.User[] users)
        {
            // A null or empty array does nothing. Null elements inside the array are skipped by
            // AddUser.
            if (users == null || users.Length == 0) { return; }

            foreach (zentenix.lapsui.db.LAPSDB.ActiveDirectory.User user in users)
            {
                AddUser(user);
            }
        }
    }
}
