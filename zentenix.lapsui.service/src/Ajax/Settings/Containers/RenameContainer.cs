/*
 * Renders an admin-only modal for editing a container's display name. The container ID arrives as
 * form field "c". The body looks that container up and then shows one of two things: a not-found
 * message with the save button removed, or a form that carries the ID back in a hidden "c" field
 * next to a text box named "mrc-displayname".
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Settings;
using zentenix.resourcemanager;
using System;
using System.Linq;
using FUserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Containers
{
    [DResource(filename: "rename-container.html", mime: ResourceManager.ResourceMimeType.html, version: ResourceManager.ResourceVersion.v1_0)]
    class RenameContainer : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Container ID read from the posted form; it stays 0 when the field is missing, and
        /// WriteBody treats that as not found.
        /// </summary>
        private long _containerId;

        public RenameContainer() : base("modal-rename-container", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("renameContainer_Title");
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            Button template = new Button();
            template.Type = Button.ButtonType.Submit;
            template.Text = Builder.GetLanguageString("button_SaveChanges");
            template.Style = Button.ButtonStyle.Success;
            template.Icon = LineAwesomeIcon.Save_Regular;

            // ActionOne holds the submit button. WriteBody clears this slot again when there is no
            // container to rename, so the modal cannot be submitted empty.
            SetButton(ButtonSlot.ActionOne, template);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Only users whose settings include the Admin flag pass. Unlike the permission modals,
            // a refusal here writes no security history entry.
            if (!(UserObject.Settings.HasFlag(FUserSettings.Admin)))
                return false;

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // The default of 0 covers a missing or unreadable field; only positive IDs are looked
            // up later.
            _containerId = Builder.RequestData.GetInt64("c", 0, PostDataType.FormEncoded);
        }

        protected override void WriteBody()
        {
            using (Div introduction = new Div(Builder.HTMLContent))
            {
                if (_containerId <= 0)    //Does not have a valid ID
                {
                    introduction.Append(Builder.GetLanguageString("label_ContainerNotFound"));
                    ClearButton(ButtonSlot.ActionOne);
                }
                else
                {
                    ADContainer container = new ADContainer();

                    //Try to load the container
                    if (!container.LoadByID(_containerId, false, false))
                    {
                        introduction.Append(Builder.GetLanguageString("label_ContainerNotFound"));
                        ClearButton(ButtonSlot.ActionOne);
                    }
                    else
                    {
                        //Container exists
                        using (Paragraph p = new Paragraph(Builder.HTMLContent))
                        {
                            p.Append(Builder.GetLanguageString("renameContainer_Desc"));
                        }

                        using (Input hidden = new Input(Builder.HTMLContent, type: Input.InputType.Hidden, attributes: new ComponentAttributes(name: "c")))
                        {
                            // Echoes the ID back under the same field name "c" that
                            // ProcessPostAuthInputs reads, so the submitted form names the same
                            // container that was loaded.
                            hidden.Value = _containerId.ToString();
                        }

                        using (Input input = new Input(Builder.HTMLContent, type: Input.InputType.Text, attributes: new ComponentAttributes(name: "mrc-displayname")))
                        {
                            input.MaxLength = 1000;
                            // The container's name is the placeholder, so an empty field still
                            // shows what the container is called. The field is pre-filled only
                            // when a non-blank display name exists.
                            input.Placeholder = container.Name;

                            if (!(string.IsNullOrWhiteSpace(container.DisplayName)))
                                input.Value = container.DisplayName;

                            input.AppendNote(Builder.GetLanguageString("renameContainer_Note"));
                        }
                    }
                }
            }
        }
    }
}
