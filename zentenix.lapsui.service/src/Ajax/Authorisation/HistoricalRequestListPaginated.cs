/*
 * Renders the paginated history of authorisation requests as an HTML fragment: a filter form, a
 * selectable table with one row per request, optional pagination and a cancel-requests button.
 * Authorized admits super administrators and users who pass either authoriser check.
 * ProcessPostAuthInputs then fills the filter, start and limit fields. BuildHTML uses those fields
 * for its count and page queries, and writes them back into the form and the pagination links.
 * Super administrators see the admin-wide history and everyone else sees the history tied to their
 * own user ID. When the page has no rows, an overlay message replaces the data and the cancel
 * button is disabled.
 */
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.service.Utilities;
using System;
using System.Collections.Generic;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.http.Components.Forms;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;


namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("auth-list-history.html", 1, 1)]
    class HistoricalRequestListPaginated : AjaxResource
    {
        /// <summary>
        /// Page size; it starts at 30 and is passed by reference to GetFilters, which may replace
        /// it from the request.
        /// </summary>
        private long _limit = 30;
        /// <summary>
        /// Search text from the request; it may stay null, in which case the form and the
        /// pagination links leave it out.
        /// </summary>
        private string _filter;
        /// <summary>
        /// Offset of the first row on the page, also filled by GetFilters and passed to both the
        /// page query and Pagination.
        /// </summary>
        private long _start;

        public override bool Authorized()
        {
            // base.Authorized runs first, so a failed base check denies access before any role
            // lookup.
            if (!base.Authorized())
                return false;

            // Bitwise test: every bit of AURole_SuperAdministrator must be set in Settings, and
            // other setting bits are ignored.
            if ((UserObject.Settings & UserSettings.AURole_SuperAdministrator) == UserSettings.AURole_SuperAdministrator)
                return true;

            // Non-admins pass if either authoriser check accepts the session's user ID; one true
            // result is enough.
            return (AuthorisationRequest.UserIsAuthoriser(Builder.Session.UserID) || LAPSDB.UserSettings.SelfService.UserIsAuthoriser(Builder.Session.UserID));
        }

        public override void ProcessPostAuthInputs()
        {
            // Runs after authorisation; buildHeader and BuildHTML read the values written here.
            GetFilters(ref this._filter, ref this._start, ref this._limit, 50, 200);
        }

        private void buildHeader()
        {
            // The header is a form posted with the Ajax method, so pressing the filter button
            // submits the filter text together with the hidden section field.
            using (Form form = new Form(Builder.HTMLContent, new FormAttributes(htmlClass: new string[] { "d-flex justify-content-between mt-4" })))
            {
                form.Method = Form.PostMethod.Ajax;
                form.Initialise();

                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(name: "section")))
                {
                    // Marks the submission as the history section; the pagination links add the
                    // same section value.
                    i.Value = "history";
                }

                using (Div d = new Div(Builder.HTMLContent))
                {
                    using (HeaderText h = new HeaderText(Builder.HTMLContent, 4, new ComponentAttributes(htmlClass: new string[] { "ml-3" })))
                    {
                        h.Append("<i class=\"la la-history text-primary\"></i> " + Builder.GetLanguageString("pages_Authorisation_Title_History"));
                    }
                }

                using (Div d = new Div(Builder.HTMLContent))
                {
                    using (Div d2 = new Div(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "input-group mb-2" })))
                    {
                        using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(id: "filter", name: "filter")))
                        {
                            i.Placeholder = Builder.GetLanguageString("label_Search");

                            // Prefills the search box with the current filter so it stays visible
                            // after the list is rebuilt; a blank filter leaves only the
                            // placeholder.
                            if (!string.IsNullOrWhiteSpace(_filter))
                                i.Value = _filter;
                        }

                        using (Div d3 = new Div(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "input-group-append" })))
                        {
                            using (Button b = new Button(Builder.HTMLContent, new ComponentAttributes(id: "btn-filter", htmlClass: new string[] { "btn-icon-only" })))
                            {
                                // The Submit type is what lets this icon-only button post the
                                // surrounding form.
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
            // The header is written first so the form comes before the table in the output.
            buildHeader();

            long count = 0;
            IReadOnlyList<AuthorisationRequestWithRequestor> requests = null;

            // Same role test as Authorized; here it chooses which pair of queries runs.
            if ((UserObject.Settings & UserSettings.AURole_SuperAdministrator) == UserSettings.AURole_SuperAdministrator)
            {
                // The count query and the page query take the same filter, so count is the total
                // of all matching rows, not just the rows on this page.
                count = AuthorisationRequestWithRequestor.CountHistoricalForAdmin(_filter);
                requests = AuthorisationRequestWithRequestor.GetHistoricalForAdmin(_filter, _start, _limit);
            }
            else
            {
                // For non-admins both queries are scoped to the current user's ID; count and page
                // stay in step because they share their arguments.
                count = AuthorisationRequestWithRequestor.CountHistorical(0, UserObject.UserID, _filter);
                requests = AuthorisationRequestWithRequestor.GetHistorical(0, UserObject.UserID, _filter, _start, _limit);
            }

            // Set when the placeholder overlay is shown; it is later used to disable the cancel
            // button.
            Boolean emptyTable = false;

            using (Table t = new Table(Builder.HTMLContent, new ComponentAttributes(id: "tbl-auth-hist", htmlClass: new string[] { "tbl-auth-list selectable" })))
            {
                t.IncludeOverlay = true;
                t.Responsive = true;

                using (Row header = t.AddHeader())
                {
                    // The first header cell holds a select-all checkbox titled from the language
                    // strings; the other six cells are column titles.
                    header.AddCell("<input type=\"checkbox\" class=\"select-all\" title=\"" + Builder.GetLanguageString("authorisationRequestList_SelectAll") + "\" />");
                    header.AddCells(new string[] {
                        Builder.GetLanguageString("authorisationRequestList_TimeOfRequest"), Builder.GetLanguageString("authorisationRequestList_Type"),
                        Builder.GetLanguageString("authorisationRequestList_Requestor"), Builder.GetLanguageString("authorisationRequestList_Hostname"),
                        Builder.GetLanguageString("authorisationRequestList_Justification"), Builder.GetLanguageString("authorisationRequestList_Status")
                    });
                }

                // A null result is handled the same way as an empty list.
                if (requests == null || requests.Count == 0)
                {
                    // The second argument, 7, equals the header's cell count: the checkbox plus
                    // six titles.
                    t.AddEmptyRows(5, 7);

                    t.DisplayOverlay = true;

                    // Overlay content is written through t.OverlayBuilder rather than
                    // Builder.HTMLContent, so it goes into the table's overlay.
                    using (Div d = new Div(t.OverlayBuilder, new ComponentAttributes(htmlClass: new string[] { "text-center" })))
                    {
                        using (HeaderText h = new HeaderText(t.OverlayBuilder, 2))
                        {
                            h.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests"));
                        }
                        using (Paragraph p = new Paragraph(t.OverlayBuilder))
                        {
                            p.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests_Body"));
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
                            // The checkbox value is the request ID, so selected requests are
                            // submitted as cb-auth[] entries holding IDs.
                            r.AddCheckbox("cb-auth[]", request.RequestID.ToString());
                            r.AddCell(ConfigHelpers.ToFormattedDateTime(request.RequestTime, true));

                            // ReadPassword and SelfService both get the eye icon and the
                            // read-password label; every other type falls through to the
                            // reset-password icon and label.
                            if (request.Type == AuthorisationRequest.RequestType.ReadPassword)
                                r.AddIconCell(LineAwesomeIcon.Eye, BootstrapColour.Primary, Builder.GetLanguageString("authorisationRequestList_ReadPassword"), true);
                            else if (request.Type == AuthorisationRequest.RequestType.SelfService)
                                r.AddIconCell(LineAwesomeIcon.Eye, BootstrapColour.Primary, Builder.GetLanguageString("authorisationRequestList_ReadPassword"), true);
                            else
                                r.AddIconCell(LineAwesomeIcon.UserEdit, BootstrapColour.Secondary, Builder.GetLanguageString("authorisationRequestList_ResetPassword"), true);

                            // Domain and username are joined with a slash, so domain DOM and user
                            // u1 give DOM/u1, and the result is HTML-encoded before it goes into
                            // the cell.
                            r.AddCell((request.RequestorDomain + "/" + request.RequestorUsername).HTMLEncode());

                            using (Cell c = r.InitialiseCell())
                            {
                                // Initialise is called before the hover helper writes to
                                // Builder.HTMLContent, the same order used by every custom cell in
                                // this row.
                                c.Initialise();
                                // Shows SafeHostName with the DistinguishedNameToPath result as
                                // hover help; nothing is appended inside the block.
                                using (TextHoverHelp h = new TextHoverHelp(Builder.HTMLContent, request.SafeHostName, request.DistinguishedNameToPath()))
                                {
                                }
                            }

                            // An empty or whitespace justification gets a non-breaking space so
                            // the cell still holds content.
                            if (string.IsNullOrWhiteSpace(request.Justification))
                            {
                                r.AddCell("&nbsp;");
                            }
                            else
                            {
                                using (Cell c = r.InitialiseCell())
                                {
                                    c.Initialise();
                                    using (Anchor a = new Anchor(Builder.HTMLContent, new ComponentAttributes(htmlClass: new string[] { "auth-req-justification" })))
                                    {
                                        // data-id ties the link to its request ID; the link text
                                        // is the generic read label, not the justification itself.
                                        a.Attributes.AddCustomAttribute("data-id", request.RequestID.ToString());
                                        a.Icon = LineAwesomeIcon.Search;
                                        a.Title = Builder.GetLanguageString("authorisationRequestList_ReadJustification_Title");

                                        a.Append(Builder.GetLanguageString("authorisationRequest_Read"));
                                    }
                                }
                            }

                            // Status cell: the link carries the request ID in data-id and its text
                            // is the name of the status.
                            using (Cell c = r.InitialiseCell())
                            {
                                c.Initialise();
                                using (Anchor a = new Anchor(Builder.HTMLContent))
                                {
                                    a.Attributes.AddClass("auth-view-status");
                                    a.Attributes.AddCustomAttribute("data-id", request.RequestID.ToString());
                                    a.Title = Builder.GetLanguageString("authorisationRequestList_ViewStatus");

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
                                        // Any status outside the four cases leaves the link with
                                        // no text.
                                        default: break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Pagination appears only when this page has rows and the total exceeds them. A count
            // of 45 with 30 rows on page one shows it. A count of 20 with 20 rows does not. A
            // later page of 15 rows out of 45 still shows it.
            if ((requests != null) && (requests.Count > 0) && (count > requests.Count))
            {
                using (Pagination p = new Pagination(Builder.HTMLContent, _start, _limit, count))
                {
                    p.Align = Alignment.Right;
                    p.PageURL = "authorisation.html";
                    // Page links carry section=history and, when set, the filter, so moving
                    // between pages keeps the same list and search.
                    p.AddProperty("section", "history");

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

                    // Disabled when the overlay replaced the rows, since there are then no row
                    // checkboxes to act on.
                    if (emptyTable)
                        c.Attributes.Disable();
                }
            }
        }
    }
}
