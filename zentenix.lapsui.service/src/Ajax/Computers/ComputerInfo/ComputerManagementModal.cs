/*
 * Renders the results window for a computer management task chosen by its GUID.
 * ProcessPreAuthInputs keeps the posted type, and WriteBody writes it back into a hidden field.
 * Depending on the task's RequiresConfirmation, the body then either asks for confirmation with
 * the task's own extra inputs or shows a plain info line. A results table with hostname and result
 * columns follows, written with only its header and an empty body inside a loading container.
 * Access checks are those of the base window alone.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.DResource;
using zentenix.lapsui.service.Management.ComputerManagement;
using System;
using System.Linq;
using System.Text;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerInfo
{
    [DResourceAttr("computer-man-results.html")]
    class ComputerManagementModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// GUID of the management task as posted in "type". WriteBody uses it both for the hidden
        /// field and for the task lookup.
        /// </summary>
        private string TaskTypeID;

        public ComputerManagementModal() : base("modal-comp-man-results", false)
        {

        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("computerManRes_Title");
            LargeModal = true;
            InnerDivClasses.Add("modal-info");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            FormAttributes.ID = "frm-compman-enq";
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            TaskTypeID = Builder.RequestData.GetString("type");
        }

        public override bool Authorized()
        {
            // Adds no checks of its own, so whatever the base window allows is allowed here.
            if (!base.Authorized())
                return false;

            return true;
        }

        protected override void InitButtons()
        {
            base.InitButtons();
        }

        protected override void WriteBody()
        {
            // Echoes the task GUID under the name "type", so a later submit of frm-compman-enq
            // carries the same task.
            using (Input tasktype = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("cmr-type", "type")))
            {
                tasktype.Value = TaskTypeID;
            }
            using (Div dtxt = new Div(Builder.HTMLContent, new ComponentAttributes(null, null,"text-muted px-4 py-2")))
            {
                ComputerManagementTask task = ComputerManagementTask.GetByGUID(TaskTypeID);
                // A task needing confirmation gets an explanation paragraph, its extra inputs and
                // in-body confirm and cancel buttons. Any other task gets only the info text
                // inside this div.
                if (task.RequiresConfirmation)
                {
                    using (Div dinp = new Div(Builder.HTMLContent, new ComponentAttributes("cmr-addinp")))
                    {
                        using (Paragraph par = new Paragraph(Builder.HTMLContent))
                        {
                            par.Append(Builder.GetLanguageString("computerManagement_Results_MoreInfo"));
                        }

                        // The task writes its own inputs through the builder, so they land inside
                        // the cmr-addinp div between the paragraph and the buttons.
                        task.GetAdditionalFormInputs(Builder);
                        using (Div dbtn = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "cmr-conf-buttons modal-footer")))
                        {
                            using (Button conf = new Button(Builder.HTMLContent, new ComponentAttributes("cmr-confirm")))
                            {
                                conf.Icon = Icons.LineAwesomeIcon.Check_Solid;
                                conf.Style = Button.ButtonStyle.Primary;
                                conf.Text = Builder.GetLanguageString("label_Confirm");
                                // Confirm is a submit button while cancel is a plain button, so
                                // only confirm posts the form.
                                conf.Type = Button.ButtonType.Submit;
                            }
                            using (Button cancel = new Button(Builder.HTMLContent, new ComponentAttributes("cmr-cancel", null, "ml-2")))
                            {
                                cancel.Icon = Icons.LineAwesomeIcon.Times_Circle_Solid;
                                cancel.Style = Button.ButtonStyle.Secondary;
                                cancel.Text = Builder.GetLanguageString("label_Cancel");
                                cancel.Type = Button.ButtonType.Button;
                            }
                        }
                    }
                }
                else
                    dtxt.Append(Builder.GetLanguageString("computerManagement_Results_Info"));
            }
            using (Div ddiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "loading-container")))
            {
                // The table is written with headers and an empty body and carries the loading
                // class; no result rows are produced here.
                using (zentenix.http.Components.Table.Table restbl = new zentenix.http.Components.Table.Table(Builder.HTMLContent, new ComponentAttributes("cmr-table", null, "tbl-info loading")))
                {
                    restbl.Responsive = true;
                    restbl.AddHeader(null, Builder.GetLanguageString("label_Hostname"), Builder.GetLanguageString("label_Result"));
                    restbl.InsertEmptyBody();
                }
            }
        }
    }
}
