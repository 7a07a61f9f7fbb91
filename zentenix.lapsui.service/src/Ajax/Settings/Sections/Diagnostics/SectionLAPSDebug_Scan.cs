/*
 * Handles the LAPS diagnostics scan and returns an HTML fragment about one directory object.
 * ProcessPostAuthInputs must run before BuildHTML, because it fills the distinguished-name and
 * credential fields that BuildHTML reads. BuildHTML follows a fixed order: resolve the LAPS schema
 * GUIDs, show the account in use, read the object's name, GUID and class, and tabulate each
 * identity's read and write rights on five LAPS attributes. For cn= names it then tries to read
 * the password and expiry through the parent container. Failures before the rights table stop
 * output; most failures inside the scan are reported and the method carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Containers;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using static zentenix.http.Components.Forms.Input;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Diagnostics
{
    [DResourceAttr("config-lapsdebug-scan.html", 1, 1)]
    internal class SectionLAPSDebug_Scan : AjaxResource
    {
        /// <summary>
        /// Posted inputs are filled by ProcessPostAuthInputs and stay null when the form lacks
        /// them; the credential pair is either both set or both null.
        /// </summary>
        private string distinguishedName = null;
        private string username = null;
        private string password = null;

        public SectionLAPSDebug_Scan() : base()
        {
        }

        /// <summary>
        /// Determines whether the object has authorization privileges.
        /// </summary>
        
        /// <returns>Returns true if the object has authorization privileges; otherwise, returns false.</returns>
        public override bool Authorized()
        {
            // The base check runs first; a user it rejects is refused without the settings flag
            // being examined.
            if (!base.Authorized()) return false;

            // verify we can view settings
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.ViewSettings) !=
                LAPSDB.ActiveDirectory.User.UserSetting.ViewSettings)
            {
                // Stops users whose settings lack the ViewSettings bit, even when they hold other
                // settings bits.
                return false; // no settings access
            }

            // Reached only when both checks pass.
            return true;
        }

        /// <summary>
        /// Reads the form values into the fields that BuildHTML depends on, so it has to run first.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // The base processing runs before this class reads its own form values.
            base.ProcessPostAuthInputs();            

            // Only the distinguished name goes through the digits-and-characters plus Unicode
            // filter; a missing value yields the null default.
            distinguishedName = Builder.RequestData.GetString("ldebug-dn", null,
                Request.PostDataType.Form, 
                ExtensionMethods.FilterType.DigitsAndCharacters | ExtensionMethods.FilterType.UnicodeCharacters);

            // Username and password are read with no filter argument, so the value is passed on as
            // it is.
            username = Builder.RequestData.GetString("ldebug-username", null, Request.PostDataType.Form);
            password = Builder.RequestData.GetString("ldebug-password", null, Request.PostDataType.Form);

            // The credentials only count as a pair. For example, username admin with a blank
            // password clears both, and the scan then uses the default query config.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                username = null;
                password = null;
            }
        }

        public override void BuildHTML()
        {
            // Without a distinguished name nothing else is queried or rendered; a single message
            // paragraph is the whole response.
            if (string.IsNullOrWhiteSpace(distinguishedName))
            {
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_DNRequired"));
                }
                return;
            }

            // The default computer query config is the base. The posted pair replaces its
            // credentials only when both are non-blank; ProcessPostAuthInputs has already enforced
            // this, and the condition repeats it.
            DomainQueryConfig config = ActiveDirectory.DomainComputerQueryConfig();
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                config.Username = username;
                config.Password = password;
            }

            // get the schema guid
            DomainHelper.LAPSSchemaGuidResult guids = new DomainHelper.LAPSSchemaGuidResult();
            // The first attempt uses whatever credentials config now holds, whether posted or from
            // the default config.
            guids = DomainHelper.GetLAPSSchemaGuids(config.Username, config.Password);

            if (!guids.Success)
            {
                // If the first attempt fails, the fallback is a second call that takes no
                // credentials; its result replaces the failed one.
                guids = DomainHelper.GetCurrentLAPSSchemaGuids();
            }

            // If neither attempt succeeds, the page shows a no-schema message and stops, because
            // the permission scan below needs these GUIDs.
            if (!guids.Success)
            {
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_NoSchema"));
                }
                return;
            }

            // build a table
            using (var table = new Table(Builder.HTMLContent))
            {
                // A one-row table shows which account the queries run under.
                using (var row = table.AddRow())
                {
                    row.AddCell(Builder.GetLanguageString("section_LAPSDebug_AccountUsed"));
                    // The SYSTEM label appears whenever config has no username, whether or not
                    // anything was posted. A username in the default config is shown even when no
                    // credentials were posted.
                    string acct = "NT AUTHORITY\\SYSTEM";
                    if (!string.IsNullOrWhiteSpace(config.Username)) acct = config.Username;
                    row.AddCell(acct);
                }
            }
            
            string objectName, objectGuid, objectClass;
            // The object lookup uses the same config. On failure, a message is written and the
            // method returns. On success, the name, GUID and class fill the next table, and the
            // GUID is passed to the password lookup at the end.
            if (!DomainHelper.GetObjectDetailsByDN(distinguishedName, config, out objectName, out objectGuid, out objectClass))
            {
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_FailedReadObject"));
                }
                return;
            }

            // build a table
            using (var table = new Table(Builder.HTMLContent))
            {
                // The object table gets one header row with three labels and one data row with the
                // matching values.
                table.Responsive = true;
                using (var row = table.AddHeader())
                {
                    row.AddCells(new[]
                    {
                        Builder.GetLanguageString("section_LAPSDebug_ObjectName"),
                        Builder.GetLanguageString("section_LAPSDebug_Guid"),
                        Builder.GetLanguageString("section_LAPSDebug_Class")
                    });
                }

                using (var row = table.AddRow())
                {
                    row.AddCells(new[] { objectName, objectGuid, objectClass });
                }
            }
            
            // A rule separates the object summary from the permission results.
            Builder.AppendHTML("<hr>");

            // Errors from the permission scan are caught here. Only the NOPROPERTIES and
            // NOACCESSRULES messages end the method; any other exception is logged, shown, and
            // followed by the password section.
            try
            {
                // get ACLs
                IReadOnlyList<zentenix.activedirectory.Containers.DomainContainer.LAPSPropertyPermission> items =
                    DomainContainer.GetLAPSPropertyPermissions(ActiveDirectory.DomainComputerQueryConfig(), distinguishedName, guids);

                // The permission list is fetched with a newly created default query config, the
                // posted distinguished name and the schema GUIDs found above. A null or empty list
                // produces one no-permissions paragraph instead of a table.
                if (items == null || items.Count == 0)
                {
                    using (var paragraph = new Paragraph(Builder.HTMLContent))
                    {
                        paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_NoPermissions"));
                    }
                }
                else
                {
                    // build a table
                    using (var table = new Table(Builder.HTMLContent))
                    {
                        // The table has two header rows. The first holds a blank identity cell and
                        // five attribute names, each spanning 2 columns. The second puts Read and
                        // Write under each attribute. That gives 1 + 5 × 2 = 11 columns, matching
                        // the 11 cells of each data row.
                        table.Responsive = true;
                        using (var row = table.AddHeader())
                        {
                            // col-br is set on the identity column and on the end of the first
                            // attribute group, in both header rows and in the data rows, so the
                            // marked columns line up.
                            row.AddCell(Builder.GetLanguageString("&nbsp;"), 
                                new ComponentAttributes(cssClasses:new []{"col-identity col-br"}));
                            using (var cell = row.InitialiseCell(new ComponentAttributes(cssClasses:new []{"col-br"})))
                            {
                                cell.Attributes.AddCustomAttribute("colspan", "2");
                                cell.Append("ms-Mcs-AdmPwd");
                            }
                            using (var cell = row.InitialiseCell())
                            {
                                cell.Attributes.AddCustomAttribute("colspan", "2");
                                cell.Append("ms-Mcs-AdmPwdExpirationTime");
                            }
                            using (var cell = row.InitialiseCell())
                            {
                                cell.Attributes.AddCustomAttribute("colspan", "2");
                                cell.Append("msLAPS-Password");
                            }
                            using (var cell = row.InitialiseCell())
                            {
                                cell.Attributes.AddCustomAttribute("colspan", "2");
                                cell.Append("msLAPS-EncryptedPassword");
                            }
                            using (var cell = row.InitialiseCell())
                            {
                                cell.Attributes.AddCustomAttribute("colspan", "2");
                                cell.Append("msLAPS-PasswordExpirationTime");
                            }
                        }
                        // Five Read and Write pairs follow the identity label, in the same
                        // attribute order as the first header row.
                        using (var row = table.AddHeader())
                        {
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Identity"), 
                                new ComponentAttributes(cssClasses:new []{"col-identity col-br"}));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Read"));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Write"), 
                                new ComponentAttributes(cssClasses:new []{"col-br"}));
                            
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Read"));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Write"));
                            
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Read"));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Write"));
                            
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Read"));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Write"));
                            
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Read"));
                            row.AddCell(Builder.GetLanguageString("section_LAPSDebug_Output_Header_Write"));
                        }

                        // Each permission entry becomes one row: its identity, then a read cell
                        // and a write cell for each attribute.
                        foreach (zentenix.activedirectory.Containers.DomainContainer.LAPSPropertyPermission p in items)
                        {
                            using (var row = table.AddRow())
                            {
                                row.AddCell(p.UserIdentity, 
                                    new ComponentAttributes(cssClasses:new []{"col-identity col-br"}));
                                
                                // Each cell tests one flag bit. A set bit shows a green check
                                // icon; a clear bit shows a muted minus icon. For example, AdmPwd
                                // holding only Write renders a minus and then a check.
                                row.AddCell((p.AdmPwd & DomainContainer.LAPSPropertyPermission.PropertyPermission.Read) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Read
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                // The write cell of the first attribute carries col-br, which ends
                                // its column group like the matching header cell.
                                row.AddCell((p.AdmPwd & DomainContainer.LAPSPropertyPermission.PropertyPermission.Write) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Write
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted), 
                                    new ComponentAttributes(cssClasses:new []{"col-br"}));
                                
                                // The expiration-time pair follows in the same order as its
                                // header.
                                row.AddCell((p.AdmPwdExpirationTime & DomainContainer.LAPSPropertyPermission.PropertyPermission.Read) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Read
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.AdmPwdExpirationTime & DomainContainer.LAPSPropertyPermission.PropertyPermission.Write) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Write
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                // The three attributes after this follow the header order:
                                // password, encrypted password, and expiration time.
                                row.AddCell((p.MSLapsPassword & DomainContainer.LAPSPropertyPermission.PropertyPermission.Read) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Read
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.MSLapsPassword & DomainContainer.LAPSPropertyPermission.PropertyPermission.Write) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Write
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.MSLapsEncryptedPassword & DomainContainer.LAPSPropertyPermission.PropertyPermission.Read) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Read
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.MSLapsEncryptedPassword & DomainContainer.LAPSPropertyPermission.PropertyPermission.Write) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Write
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.MSLapsExpirationTime & DomainContainer.LAPSPropertyPermission.PropertyPermission.Read) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Read
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                                
                                row.AddCell((p.MSLapsExpirationTime & DomainContainer.LAPSPropertyPermission.PropertyPermission.Write) ==
                                            DomainContainer.LAPSPropertyPermission.PropertyPermission.Write
                                                ? LineAwesome.ToItalic(LineAwesomeIcon.CheckCircle, BootstrapColour.Success)
                                                : LineAwesome.ToItalic(LineAwesomeIcon.MinusCircle, BootstrapColour.Muted));
                            }
                        }
                    } // end of table declaration
                }
            }
            catch (DomainException de)
            {
                // Messages are compared as exact strings. Both known codes write a localized
                // message and return, so the password section below is skipped for them.
                if (de.Message == "NOPROPERTIES")
                {
                    using (var paragraph = new Paragraph(Builder.HTMLContent))
                    {
                        paragraph.Append(Builder.GetLanguageString("error_LAPSDebug_NoProperties"));
                    }
                    return;
                }
                if (de.Message == "NOACCESSRULES")
                {
                    using (var paragraph = new Paragraph(Builder.HTMLContent))
                    {
                        paragraph.Append(Builder.GetLanguageString("error_LAPSDebug_NoAccessRules"));
                    }
                    return;
                }
                
                // Any other domain error is logged and its raw message shown; execution then
                // continues to the password section.
                Log.WriteException("Unhandled exception scanning LAPS permissions.", de);
                
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(de.Message);
                }
            }
            catch (Exception e)
            {
                // Non-domain exceptions are handled the same way: logged, shown as text, and
                // followed by the rest of the page.
                Log.WriteException("Unhandled exception scanning LAPS permissions.", e);
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(e.Message);
                }
            }
            
            // The separator is written after the permission results, including after errors that
            // were reported and not returned from.
            Builder.AppendHTML("<hr>");
            
            // get the object's parent
            if (distinguishedName.StartsWith("cn=", StringComparison.OrdinalIgnoreCase))
            {
                // Only names starting with cn= (in any case) reach this block; for any other name,
                // the page ends after the separator. The lookup receives the parent path of the
                // posted name along with the object GUID read earlier.
                string dn = DomainHelper.GetParentDistinguishedName(distinguishedName);
                // These locals shadow the fields of the same names, so the lookup's out values
                // never overwrite the posted credentials. config still carries those credentials
                // into the lookup.
                string username = null, objname = null, password = null;
                DateTime expiry = default(DateTime);
                PasswordSource source = default(PasswordSource);
                
                // When the lookup succeeds, a three-row table is rendered and the method returns;
                // when it fails, a failure paragraph is written instead.
                if (DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(objectGuid, dn,
                        out username, out objname, out password, out expiry, out source, config))
                {
                    using (var table = new Table(Builder.HTMLContent))
                    {
                        using (var row = table.AddRow())
                        {
                            row.AddHeaderCell(Builder.GetLanguageString("section_LAPSDebug_LAPSPassword"));
                            using (var cell = row.InitialiseCell())
                            {
                                cell.Initialise();
                                // The blur classes depend only on password being non-null, so an
                                // empty string still gets them while the text reads as not set.
                                using (var span = new Span(Builder.HTMLContent, new ComponentAttributes(cssClasses: new [] { password == null ? "" : "password password-blur" })))
                                {
                                    // The password value itself is never written out. A non-blank
                                    // result shows the passwordRead_Trial language string, and a
                                    // blank or null one shows the literal fallback. The ?? also
                                    // covers that language string being null.
                                    string val = Builder.GetLanguageString("passwordRead_Trial");
                                    if (string.IsNullOrWhiteSpace(password))
                                    {
                                        val = "Not Set or Permission Denied";
                                    }
                                    span.Append(val ?? "Not Set or Permission Denied");
                                }
                            }
                        }
                        using (var row = table.AddRow())
                        {
                            row.AddHeaderCell(Builder.GetLanguageString("section_LAPSDebug_LAPSExpiry"));
                            // The expiry is shown exactly as the lookup returned it, formatted by
                            // ToFormattedDateTime.
                            row.AddCell(expiry.ToFormattedDateTime());
                        }
                        using (var row = table.AddRow())
                        {
                            row.AddHeaderCell(Builder.GetLanguageString("section_LAPSDebug_LAPSSource"));
                            // Each of the four known sources maps to its own language string. A
                            // value outside these cases adds no cell, leaving the row with only
                            // its header.
                            switch (source)
                            {
                                case PasswordSource.NotAvailable:
                                    row.AddCells(new []{Builder.GetLanguageString("section_LAPSDebug_Source_NA")});
                                    break;
                                case PasswordSource.Legacy:
                                    row.AddCells(new []{Builder.GetLanguageString("section_LAPSDebug_Source_Legacy")});
                                    break;
                                case PasswordSource.WindowsLAPS:
                                    row.AddCells(new []{Builder.GetLanguageString("section_LAPSDebug_Source_WindowsLAPS")});
                                    break;
                                case PasswordSource.WindowsLAPS_Encrypted:
                                    row.AddCells(new []{Builder.GetLanguageString("section_LAPSDebug_Source_WindowsLAPSEnc")});
                                    break;
                            }
                        }
                    }

                    // Returning here ends the response after the table; the failure paragraph
                    // below is reached only when the lookup returns false.
                    return;
                }
                
                // Written only for cn= names whose parent-path lookup returned false.
                using (var paragraph = new Paragraph(Builder.HTMLContent))
                {
                    paragraph.Append(Builder.GetLanguageString("section_LAPSDebug_FailedToReadComputer"));
                }
            }
            
            
        }
    }
}
