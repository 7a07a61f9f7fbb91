/*
 * Renders the current user's own authorisation requests as an HTML fragment: a filter form, a
 * selectable table, optional pagination and a cancel-requests button. ProcessPostAuthInputs fills
 * the filter, start and limit fields. BuildHTML runs a count query and a page query for the user's
 * ID with those values, then writes one row per request. Authorised read and self-service requests
 * get a hostname link built from the container and computer GUIDs, and other requests get a plain
 * hostname with hover help. A request past its expiry time is shown as expired whatever its stored
 * status, and access control rests on the base class because Authorized is not overridden here.
 */
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;
using System;
using System.Collections.Generic;
using zentenix.lapsui.configuration;

using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;

using zentenix.http.Components.Forms;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;


namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("auth-list-my.html", 1, 1)]
    class MyRequestListPaginated : AjaxResource
    {
        /// <summary>
        /// Page size; it starts at 30 and GetFilters may replace it by reference.
        /// </summary>
        private long _limit = 30;
        /// <summary>
        /// Search text; when it is null or blank, the form and the pagination links leave it out.
        /// </summary>
        private string _filter;
        /// <summary>
        /// Row offset for the page query and for Pagination, set by GetFilters.
        /// </summary>
        private long _start;

        public override void ProcessPostAuthInputs()
        {
            // Runs after authorisation; buildHeader and BuildHTML read the values written here.
            GetFilters(ref this._filter, ref this._start, ref this._limit, 50, 200);
        }

        private void buildHeader()
        {
            // Form using the Ajax method; the filter button submits the search text along with the
            // hidden section field.
            using (Form form = new Form(Builder.HTMLContent, new FormAttributes(htmlClass: new string[] { "d-flex justify-content-between mt-4" })))
            {
                form.Method = Form.PostMethod.Ajax;
                form.Initialise();

                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(name: "section")))
                {
                    // Identifies the my-requests section; the pagination links add the same
                    // section value.
                    i.Value = "my";
                }

                using (Div d = new Div(Builder.HTMLContent))
                {
                    using (HeaderText h = new HeaderText(Builder.HTMLContent, 4, new ComponentAttributes(htmlClass: new string[] { "ml-3" })))
                    {
                        h.Append("<i class=\"la la-key text-primary\"></i> " + Builder.GetLanguageString("pages_Authorisation_Title_MyRequests"));
                    }
                }

                using (Div d = new Div(Builder.HTMLContent))
                {
                    using (Div d2 = new Div(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "input-group mb-2" })))
                    {
                        using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(id: "filter", name: "filter")))
                        {
                            i.Placeholder = Builder.GetLanguageString("label_Search");

                            // Keeps the current filter in the box after the list is rebuilt; a
                            // blank filter shows only the placeholder.
                            if (!string.IsNullOrWhiteSpace(_filter))
                                i.Value = _filter;
                        }

                        using (Div d3 = new Div(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "input-group-append" })))
                        {
                            using (Button b = new Button(Builder.HTMLContent, new ComponentAttributes(id: "btn-filter", htmlClass: new string[] { "btn-icon-only" })))
                            {
                                // The Submit type lets the icon-only button post the form.
                                b.Type = Button.ButtonType.Submit;
                                b.Style = Button.ButtonStyle.Tertiary;
                                b.Icon = LineAwesomeIcon.Filter;
                                b.Attributes.Title = Builder.GetLanguageString("button_ApplyFilter");
                            }
                        }
                    }
                }
            }
        }

        public override void BuildHTML()
        {
            buildHeader();

            // The count query and the page query share the user ID and filter, so count is the
            // total of this user's matching requests, not just this page.
            long count = AuthorisationRequestWithRequestor.CountMyRequests(UserObject.UserID, _filter);

            IReadOnlyList<AuthorisationRequestWithRequestor> requests = AuthorisationRequestWithRequestor.GetMyRequests(UserObject.UserID, _filter, _start, _limit);
            // Set when the overlay is shown; it is later used to disable the cancel button.
            Boolean emptyTable = false;

            using (Table t = new Table(Builder.HTMLContent, new ComponentAttributes(id: "tbl-auth-req", htmlClass: new string[] { "tbl-auth-list selectable" })))
            {
                t.IncludeOverlay = true;
                t.Responsive = true;

                using (Row header = t.AddHeader())
                {
                    // The select-all checkbox plus four titles give five header cells, matching
                    // the five cells each row writes.
                    header.AddCell("<input type=\"checkbox\" class=\"select-all\" title=\"" + Builder.GetLanguageString("authorisationRequestList_SelectAll") + "\" />");
                    header.AddCells(new string[] {
                        Builder.GetLanguageString("authorisationRequestList_TimeOfRequest"), Builder.GetLanguageString("authorisationRequestList_Type"),
                        Builder.GetLanguageString("authorisationRequestList_Hostname"), Builder.GetLanguageString("authorisationRequestList_Justification")
                    });
                }

                // A null result is treated like an empty list.
                if (requests == null || requests.Count == 0)
                {
                    // The second argument, 5, equals the header's cell count.
                    t.AddEmptyRows(5, 5);

                    t.DisplayOverlay = true;

                    // Overlay content is written through t.OverlayBuilder; the body uses the
                    // my-requests variant of the message.
                    using (Div d = new Div(t.OverlayBuilder, new ComponentAttributes(htmlClass: new string[] { "text-center" })))
                    {
                        using (HeaderText h = new HeaderText(t.OverlayBuilder, 2))
                        {
                            h.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests"));
                        }
                        using (Paragraph p = new Paragraph(t.OverlayBuilder))
                        {
                            p.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests_Body_My"));
                        }
                    }

                    emptyTable = true;
                }
                else
                {
                    foreach (AuthorisationRequestWithRequestor request in requests)
                    {
                        using (Row r = t.AddRow())
                        {
                            // The checkbox value is the request ID, so selections are submitted as
                            // cb-auth[] entries holding IDs.
                            r.AddCheckbox("cb-auth[]", request.RequestID.ToString());
                            r.AddCell(ConfigHelpers.ToFormattedDateTime(request.RequestTime, true));

                            // ReadPassword and SelfService share the eye icon and the
                            // read-password label; every other type gets the reset-password icon
                            // and label.
                            if (request.Type == AuthorisationRequest.RequestType.ReadPassword)
                                r.AddIconCell(LineAwesomeIcon.Eye, BootstrapColour.Primary, Builder.GetLanguageString("authorisationRequestList_ReadPassword"), true);
                            else if(request.Type == AuthorisationRequest.RequestType.SelfService)
                                r.AddIconCell(LineAwesomeIcon.Eye, BootstrapColour.Primary, Builder.GetLanguageString("authorisationRequestList_ReadPassword"), true);
                            else
                                r.AddIconCell(LineAwesomeIcon.UserEdit, BootstrapColour.Secondary, Builder.GetLanguageString("authorisationRequestList_ResetPassword"), true);

                            using (Cell c = r.InitialiseCell())
                            {
                                // Initialise comes before any nested component writes to
                                // Builder.HTMLContent, as in every custom cell here.
                                c.Initialise();

                                // This encoded copy is used for the link title and text;
                                // ComputerAnchor.Hostname and TextHoverHelp receive the raw value.
                                string hostname = request.Hostname.HTMLEncode();
                                // Records whether a link was written, so that the plain fallback
                                // below is skipped.
                                bool linked = false;
                                
                                // Only read or self-service requests whose status is Authorised
                                // are linked; pending, denied or reset requests fall through to
                                // the plain hostname.
                                if (request.Type == AuthorisationRequest.RequestType.ReadPassword || request.Type == AuthorisationRequest.RequestType.SelfService)
                                {
                                    if (request.Status == AuthorisationRequest.RequestStatus.Authorised)
                                    {
                                        // The anchor identifies the computer by container GUID and
                                        // computer GUID, and Mode states which identifiers are
                                        // set.
                                        using (ComputerAnchor a = new ComputerAnchor(Builder.HTMLContent, null))
                                        {
                                            a.ContainerIdentifier = request.ContainerGUID;
                                            a.ComputerGUID = request.GUID;
                                            a.Hostname = request.Hostname;
                                            a.Mode = ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;

                                            // Self-service adds the SelfServiceRequest flag to the
                                            // base mode with a bitwise OR, keeping
                                            // ContainerGUID_ComputerGUID set.
                                            if(request.Type == AuthorisationRequest.RequestType.SelfService)
                                                a.Mode |= ComputerPostInfo.RequestFlags.SelfServiceRequest;
                                            else if(request.Type == AuthorisationRequest.RequestType.ReadMSFT)
                                                a.Mode = ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID | ComputerPostInfo.RequestFlags.AzureLAPS | ComputerPostInfo.RequestFlags.MSLAPS;

                                            // The language string is used as a format pattern with
                                            // the encoded hostname as its argument, so a pattern
                                            // containing {0} with hostname PC1 yields that text
                                            // with PC1 in place of {0}.
                                            a.Title = string.Format(Builder.GetLanguageString("authorisationRequestList_ShowPasswordFor"), hostname);

                                            a.Append(hostname);
                                        }
                                        linked = true;
                                    }
                                }

                                if (!linked)
                                {
                                    // Fallback when no link was written: the raw hostname with its
                                    // DistinguishedNameToPath result as hover help.
                                    using (TextHoverHelp h = new TextHoverHelp(Builder.HTMLContent, request.Hostname, request.DistinguishedNameToPath()))
                                    {
                                    }
                                }
                            }

                            using (Cell c = r.InitialiseCell())
                            {
                                c.Initialise();
                                using (Anchor a = new Anchor(Builder.HTMLContent))
                                {
                                    a.Attributes.AddClass("auth-view-status");
                                    a.Attributes.AddCustomAttribute("data-id", request.RequestID.ToString());
                                    a.Title = Builder.GetLanguageString("authorisationRequestList_ViewStatus");

                                    // An expiry time in the past overrides the stored status: an
                                    // expiry of 10:00 UTC checked at 10:05 UTC shows Expired even
                                    // for an Authorised request.
                                    if (request.ExpiryTime.HasValue)
                                    {
                                        // The comparison is against DateTime.UtcNow, so ExpiryTime
                                        // is treated as UTC; an expiry equal to the current time
                                        // counts as expired.
                                        if (request.ExpiryTime.Value <= DateTime.UtcNow)
                                        {
                                            a.Append(Builder.GetLanguageString("authorisationRequest_Status_Expired"));
                                            // continue skips the switch and moves to the next
                                            // request. The using blocks still dispose the anchor,
                                            // cell and row. The status cell is the row's last, so
                                            // nothing else is skipped.
                                            continue;
                                        }
                                    }

                                    switch (request.Status)
                                    {
                                        case AuthorisationRequest.RequestStatus.Pending:
                                            a.Append(Builder.GetLanguageString("authorisationRequest_Status_Pending"));
                                            break;
                                        case AuthorisationRequest.RequestStatus.Authorised:
                                            a.Append(Builder.GetLanguageString("authorisationRequest_Status_Authorised"));
                                            break;
                                        case AuthorisationRequest.RequestStatus.Denied:
                                            a.Append(Builder.GetLanguageString("authorisationRequest_Status_Denied"));
                                            break;
                                        case AuthorisationRequest.RequestStatus.Expired:
                                            a.Append(Builder.GetLanguageString("authorisationRequest_Status_Expired"));
                                            break;
                                        // An unknown status leaves the link with no text.
                                        default: break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Pagination shows only when this page has rows and the total is larger: 45 matches
            // with 30 on the first page shows it, while 12 matches with 12 rows does not.
            if ((requests != null) && (requests.Count > 0) && (count > requests.Count))
            {
                using (Pagination p = new Pagination(Builder.HTMLContent, _start, _limit, count))
                {
                    p.Align = Alignment.Right;
                    p.PageURL = "authorisation.html";
                    // Links carry section=my and, when set, the filter, so paging keeps the same
                    // list and search.
                    p.AddProperty("section", "my");

                    if (!string.IsNullOrWhiteSpace(_filter))
                        p.AddProperty("filter", _filter);
                }
            }

            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "text-right" })))
            {
                using (zentenix.http.Components.Forms.Button c = new zentenix.http.Components.Forms.Button(Builder.HTMLContent, new ComponentAttributes(id: "btn-reqauth-cancel", htmlClass: new string[] { "mr-2" })))
                {
                    c.Icon = LineAwesomeIcon.UserTimes;
                    c.Style = Button.ButtonStyle.Danger;
                    // Plain button type, so clicking it does not submit a form.
                    c.Type = Button.ButtonType.Button;
                    c.Text = Builder.GetLanguageString("pages_Authorisation_CancelRequests");

                    // Disabled when the overlay replaced the rows, as there are then no row
                    // checkboxes to act on.
                    if (emptyTable)
                        c.Attributes.Disable();
                }
            }
        }
    }
}
