/*
 * Renders the static markup of the LAPS diagnostics settings page: a description card, an input
 * card with a required distinguished-name field, optional username and password fields and a scan
 * button, and a results card holding placeholder text. Access needs the base check to pass and the
 * user's settings to include the view-settings flag. BuildHTML writes every component into
 * Builder.HTMLContent in document order. Each component is opened in a using block, so its markup
 * is closed when the block ends and nesting follows the block structure. Nothing is read from the
 * request or the directory here.
 */
using System;
using zentenix.activedirectory;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;
using Forms = zentenix.http.Components.Forms;
using static zentenix.http.Components.Forms.Input;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Diagnostics
{
    [DResourceAttr("config-lapsdebug.html", 1, 1)]
    internal class SectionLAPSDebug : AjaxResource
    {
        public SectionLAPSDebug() : base()
        {
        }

        /// <summary>
        /// Determines whether the object has authorization privileges.
        /// </summary>
        
        /// <returns>Returns true if the object has authorization privileges; otherwise, returns false.</returns>
        public override bool Authorized()
        {
            // The base check runs first and short-circuits, so the settings flag is only tested
            // for users the base check has already accepted.
            if (!base.Authorized()) return false;

            // verify we can view settings
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.ViewSettings) !=
                LAPSDB.ActiveDirectory.User.UserSetting.ViewSettings)
            {
                // The mask keeps only the ViewSettings bit, so a user holding other settings bits
                // but not this one stops here; for example, if ViewSettings were 4 and Settings
                // were 3, then 3 & 4 is 0, which differs from 4.
                return false; // no settings access
            }

            // Reached only when both the base check and the flag test pass.
            return true;
        }

        /// <summary>
        /// Emits three cards one after another: the description, the input form, and the results
        /// area.
        /// </summary>
        public override void BuildHTML()
        {
            // build settings wrapper
            using (var div = new Div(Builder.HTMLContent, new ComponentAttributes(cssClasses: new []{"site-settings-card box-shadow-soft"})))
            {
                // The two description paragraphs come from separate language strings and are
                // written as two separate paragraphs.
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_Desc"));
                }

                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_Desc2"));
                }
            }
            
            // build settings wrapper
            using (var div = new Div(Builder.HTMLContent, new ComponentAttributes(cssClasses: new []{"site-settings-card box-shadow-soft"})))
            {
                // The distinguished name is the only field marked required; both the label and the
                // input carry the required marker.
                using (new FormGroup(Builder.HTMLContent))
                {
                    using (var label = new Label(Builder.HTMLContent, "ldbg-dn"))
                    {
                        label.Required();
                        label.Append(Builder.GetLanguageString("section_LAPSDebug_DN"));
                    }

                    // The same string is passed for both attribute values, and it matches the
                    // string the label above refers to.
                    using (var input = Text(Builder.HTMLContent, new ComponentAttributes("ldbg-dn", "ldbg-dn")))
                    {
                        input.Required();
                        input.AppendNote(Builder.GetLanguageString("section_LAPSDebug_DN_Desc"));
                    }
                }

                // The table only lays out the username and password groups side by side in one
                // row; the p-0 and border-0 Bootstrap classes strip cell padding and borders so it
                // does not look like a data table.
                using (var table = new Table(Builder.HTMLContent))
                {
                    using (var row = table.AddRow())
                    {
                        using (var cell = row.InitialiseCell(new ComponentAttributes(cssClasses: new []{"p-0 border-0"})))
                        {
                            cell.Initialise();
                            using (new FormGroup(Builder.HTMLContent))
                            {
                                using (var label = new Label(Builder.HTMLContent, "ldbg-un"))
                                {
                                    label.Append(Builder.GetLanguageString("label_Username"));
                                }

                                // Unlike the distinguished-name field, the username is not marked
                                // required.
                                using (var input = Text(Builder.HTMLContent, new ComponentAttributes("ldbg-un", "ldbg-un")))
                                {
                                    input.Autocomplete = AutoCompleteValues.Yes;
                                    input.AppendNote(Builder.GetLanguageString("section_LAPSDebug_UN_Desc"));
                                }
                            }
                        }
                        
                        using (var cell = row.InitialiseCell(new ComponentAttributes(cssClasses: new []{"p-0 border-0"})))
                        {
                            cell.Initialise();
                            using (new FormGroup(Builder.HTMLContent))
                            {
                                using (var label = new Label(Builder.HTMLContent, "ldbg-pw"))
                                {
                                    label.Append(Builder.GetLanguageString("label_Password"));
                                }

                                // The Password helper renders a password-type input rather than a
                                // plain text input.
                                using (var input = Password(Builder.HTMLContent, new ComponentAttributes("ldbg-pw", "ldbg-pw")))
                                {
                                    input.Autocomplete = AutoCompleteValues.Yes;
                                    input.AppendNote(Builder.GetLanguageString("section_LAPSDebug_UN_Desc"));
                                }
                            }
                        }
                    }
                }

                // The right-aligned button bar holds the single scan action.
                using (new Div(Builder.HTMLContent, new ComponentAttributes(cssClasses: new []{"form-buttons form-buttons-right"})))
                {
                    using (var button = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("ldbg-submit")))
                    {
                        // ButtonType.Button produces a plain button, so clicking it does not
                        // submit an enclosing form by itself.
                        button.Type = Forms.Button.ButtonType.Button;
                        button.Icon = LineAwesomeIcon.SearchSolid;
                        button.Text = Builder.GetLanguageString("section_LAPSDebug_Scan");
                        button.Style = Forms.Button.ButtonStyle.Primary;
                    }
                }
            }

            // The results card carries the loading-container class alongside the shared card
            // classes.
            using (var div = new Div(Builder.HTMLContent, new ComponentAttributes(cssClasses: new []{"site-settings-card box-shadow-soft loading-container"})))
            {
                using (var header = new HeaderText(Builder.HTMLContent, 2))
                {
                    header.Append(Builder.GetLanguageString("sections_LAPSDebug_Results"));
                }
                // The output area gets the id ldbg-output and starts with the empty class and the
                // empty-output text.
                using (var div2 = new Div(Builder.HTMLContent, new ComponentAttributes("ldbg-output", cssClasses: new[] {"laps-debug empty"})))
                {
                    div2.Append(Builder.GetLanguageString("section_LAPSDebug_Output_Empty"));
                }
            }
        }
    }
}
