/*
 * Renders a paged, filterable list of pending authorisation requests, and a modal that shows one
 * request's justification. For the list, ProcessPostAuthInputs first fills the filter, start and
 * limit fields, then BuildHTML writes the filter form, fetches a total count and one page of rows,
 * fills a selectable table, adds pagination when more rows exist and ends with an authorise/deny
 * button. Admins query across all requests, while other users query only requests scoped to their
 * own user id. For the modal, the request id is read first, then WriteBody loads the request and
 * shows the HTML-encoded justification only when a permission check passes. Each refusal or failed
 * load is logged under the security category.
 */
using System;
using System.Collections.Generic;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.db;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    /// <summary>
    /// List resource for the "pending" section of the authorisation page; the fields below carry
    /// paging and filter state from ProcessPostAuthInputs into BuildHTML.
    /// </summary>
    [DResourceAttr("auth-list-pending.html")]
    internal class PendingRequestListPaginated : AjaxResource
    {
        /// <summary>
        /// Free-text search filter; null or whitespace means no filter, and then the search box is
        /// rendered empty.
        /// </summary>
        private string? _filter;
        /// <summary>
        /// Zero-based offset of the first row on the page, passed both to the page query and to the
        /// pagination control.
        /// </summary>
        private long _start;
        /// <summary>
        /// Rows per page; 30 is the value in place before GetFilters runs.
        /// </summary>
        private long _limit = 30L;

        /// <summary>
        /// Access needs the base check plus any one of three grants: bit 8 set in the user's
        /// settings, being an authoriser for authorisation requests, or being an authoriser for
        /// self-service requests. Any single grant is enough.
        /// </summary>
        public override bool Authorized() =>
            base.Authorized() &&
            (((int)UserObject.Settings & 8) == 8 ||
             LAPSDB.Security.AuthorisationRequest.UserIsAuthoriser(Builder.Session.UserID) ||
             LAPSDB.UserSettings.SelfService.UserIsAuthoriser(Builder.Session.UserID));

        /// <summary>
        /// Runs after authorisation and before BuildHTML, so the list query sees the values read
        /// here.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // The three fields go by ref, so request input can overwrite the current filter,
            // offset and page size; 50 and 200 are passed through to GetFilters unchanged.
            GetFilters(ref _filter, ref _start, ref _limit, 50L, 200L);
        }

        /// <summary>
        /// Writes the header form: a hidden section marker, a title on the left and a search box
        /// with a submit button on the right. The using declarations stay open until the method
        /// returns and are disposed in reverse order, so the later components sit inside the form
        /// and the right-hand divs.
        /// </summary>
        private void buildHeader()
        {
            using Form form = new(Builder.HTMLContent, new FormAttributes(null, null, null, ["d-flex justify-content-between mt-4"]));
            // POST keeps the filter out of the query string when the button submits the form.
            form.Method = Form.PostMethod.POST;
            // Initialise is called only after Method is set, so the form is set up with POST.
            form.Initialise();

            // The hidden "section" field tells the page that this submit belongs to the pending
            // list; the pagination links repeat the same value.
            using (Input hdnSection = new(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "section")))
            {
                // The block is only there to set the value; disposing at its end completes the
                // input.
                hdnSection.Value = "pending";
            }

            // The left div and the h4 close together at the end of this block, so the title stays
            // separate from the filter group that follows.
            using (Div divLeft = new(Builder.HTMLContent))
            using (HeaderText h4List = new(Builder.HTMLContent, 4, new ComponentAttributes(null, null, ["ml-3"])))
            {
                // The icon markup is literal, and the title string is appended next to it as
                // returned by the language lookup.
                h4List.Append("<i class=\"la la-clock text-primary\"></i> " + Builder.GetLanguageString("pages_Authorisation_Title_PendingRequests"));
            }

            using Div divRight = new(Builder.HTMLContent);
            using Div divGroup = new(Builder.HTMLContent, new ComponentAttributes(null, null, ["input-group mb-2"]));
            // The same id and name, "filter", are used for the input, so a submit returns it under
            // the key that GetFilters reads.
            using (Input inpFilter = new(Builder.HTMLContent, Input.InputType.Search, new ComponentAttributes("filter", "filter")))
            {
                // The placeholder is localised through the same language lookup as every other
                // label.
                inpFilter.Placeholder = Builder.GetLanguageString("label_Search");

                // Only a non-blank filter is echoed back, so the box shows what the current page
                // is filtered by.
                if (!string.IsNullOrWhiteSpace(_filter))
                {
                    // The stored filter is written back as the input value, so it survives a
                    // resubmit.
                    inpFilter.Value = _filter;
                }
            }

            using Div divAppend = new(Builder.HTMLContent, new ComponentAttributes(null, null, ["input-group-append"]));
            using Button btnFilter = new(Builder.HTMLContent, new ComponentAttributes("btn-filter", null, ["btn-icon-only"]))
            {
                Type = Button.ButtonType.SUBMIT,
                Style = Button.ButtonStyle.INFO,
                Icon = LineAwesomeIcon.FILTER,
                Attributes =
                {
                    Title = Builder.GetLanguageString("button_ApplyFilter")
                }
            };
        }

        /// <summary>
        /// Builds the list in order: header, data fetch, table, optional pagination, action button.
        /// isEmpty is set while the table is built and read at the end to disable the button.
        /// </summary>
        public override void BuildHTML()
        {
            // The header is written before the table, so the filter form appears above the
            // results.
            buildHeader();

            // Holds the full matching count across all pages, not just this page; pagination
            // compares it with the page size.
            long ttlRequests = 0L;
            IReadOnlyList<LAPSDB.Security.AuthorisationRequestWithRequestor>? requests = null;

            // Becomes true only when the page has no rows; it is read after the table has been
            // disposed.
            bool isEmpty = false;

            // The count and the page must come from the same scope, or the pagination totals would
            // not match the rows shown.
            if (UserObject.UserIsAdmin())
            {
                // The admin path uses only the filter to scope the count, with no user id.
                ttlRequests = LAPSDB.Security.AuthorisationRequestWithRequestor.CountPendingForAdmin(_filter);
                requests = LAPSDB.Security.AuthorisationRequestWithRequestor.GetPendingForAdmin(_filter, _start, _limit);
            }
            else
            {
                // The non-admin path passes 0 as the first argument and the current user's id as
                // the second, in both the count and the page query, so the two stay consistent.
                ttlRequests = LAPSDB.Security.AuthorisationRequestWithRequestor.CountPending(0L, UserObject.UserID, _filter);
                requests = LAPSDB.Security.AuthorisationRequestWithRequestor.GetPending(0L, UserObject.UserID, _filter, _start, _limit);
            }
            // IncludeOverlay lets the empty-state message be drawn over placeholder rows instead
            // of replacing the table.
            using (Table tblRequests = new(Builder.HTMLContent, new ComponentAttributes("tbl-auth-req", null, ["tbl-auth-list selectable"]))
            {
                IncludeOverlay = true,
                Responsive = true
            })
            {
                // The header row has seven columns: a select-all checkbox followed by six
                // localised titles.
                using (Row heading = tblRequests.AddHeader())
                {
                    // The select-all checkbox is raw markup; only its title is localised.
                    heading.AddCell("<input type=\"checkbox\" class=\"select-all\" title=\"" + Builder.GetLanguageString("authorisationRequestList_SelectAll") + "\" />");
                    heading.AddCells(
                        Builder.GetLanguageString("authorisationRequestList_TimeOfRequest"),
                        Builder.GetLanguageString("authorisationRequestList_Type"),
                        Builder.GetLanguageString("authorisationRequestList_Requestor"),
                        Builder.GetLanguageString("authorisationRequestList_Hostname"),
                        Builder.GetLanguageString("authorisationRequestList_Justification"),
                        Builder.GetLanguageString("authorisationRequestList_Status")
                        );
                }

                // A null result and an empty list are handled the same way.
                if (requests == null || requests.Count == 0)
                {
                    // The 7 matches the seven header columns, so the placeholder rows line up
                    // under the headings.
                    tblRequests.AddEmptyRows(5, 7);
                    // Turns the overlay on, so the message written below is shown over the
                    // placeholder rows.
                    tblRequests.DisplayOverlay = true;
                    // The empty-state content is written to the table's OverlayBuilder, not to the
                    // main HTML content.
                    using (Div divEmpty = new(tblRequests.OverlayBuilder, new ComponentAttributes(null, null, ["text-center"])))
                    {
                        using (HeaderText hNoResults = new(tblRequests.OverlayBuilder, 2))
                        {
                            hNoResults.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests"));
                        }
                        using (Paragraph pNoResults = new(tblRequests.OverlayBuilder))
                        {
                            pNoResults.Append(Builder.GetLanguageString("authorisationRequestList_NoRequests_Body_Pending"));
                        }
                    }

                    // The flag disables the authorise/deny button after the table is written.
                    isEmpty = true;
                }
                else
                {
                    // One row per request on this page, with cells in header order: checkbox,
                    // time, type icon, requestor, host, justification, status.
                    foreach (LAPSDB.Security.AuthorisationRequestWithRequestor authReq in requests)
                    {
                        using (Row trRequest = tblRequests.AddRow())
                        {
                            // The checkbox value is the request id, posted under the array name
                            // cb-auth[]; the last argument is true only when the stored status is
                            // EXPIRED.
                            trRequest.AddCheckbox("cb-auth[]", authReq.RequestID.ToString(), null, false, authReq.Status == LAPSDB.Security.AuthorisationRequest.RequestStatus.EXPIRED);
                            // The true flag is passed straight through to the date formatting
                            // extension.
                            trRequest.AddCell(authReq.RequestTime.ToFormattedDateTime(true));
                            // Only LAPS and SELF_SERVICE get the read-password eye icon; every
                            // other type falls to the reset-password eraser.
                            if (authReq.Type == LAPSDB.Security.AuthorisationRequest.RequestType.LAPS)
                            {
                                trRequest.AddIconCell(LineAwesomeIcon.EYE, BootstrapColour.PRIMARY, Builder.GetLanguageString("authorisationRequestList_ReadPassword"));
                            }
                            else if (authReq.Type == LAPSDB.Security.AuthorisationRequest.RequestType.SELF_SERVICE)
                            {
                                trRequest.AddIconCell(LineAwesomeIcon.EYE, BootstrapColour.PRIMARY, Builder.GetLanguageString("authorisationRequestList_ReadPassword"));
                            }
                            else
                            {
                                // The fallback branch also catches any request type not matched
                                // above.
                                trRequest.AddIconCell(LineAwesomeIcon.ERASER, BootstrapColour.INFO, Builder.GetLanguageString("authorisationRequestList_ResetPassword"));
                            }
                            // The domain and username are joined as "domain/user" and
                            // HTML-encoded, because both come from stored data.
                            trRequest.AddCell($"{authReq.RequestorDomain}/{authReq.RequestorUsername}".HTMLEncode());

                            // The hostname cell needs an anchor inside it, so it is initialised by
                            // hand instead of going through AddCell.
                            using (Cell cellHostname = trRequest.InitialiseCell())
                            {
                                cellHostname.Initialise();
                                using (Anchor aHostname = new(Builder.HTMLContent, new ComponentAttributes(null, null, ["auth-req-item"])))
                                {
                                    // data-id carries the request id, so a click handler on the
                                    // auth-req-item class can find the request.
                                    aHostname.Attributes.AddCustomAttribute("data-id", authReq.RequestID.ToString());
                                    aHostname.Icon = LineAwesomeIcon.DESKTOP;
                                    // The tooltip shows the request's distinguished name converted
                                    // to a path; the visible text is the encoded hostname.
                                    aHostname.Title = authReq.DistinguishedNameToPath();
                                    aHostname.Append(authReq.Hostname.HTMLEncode());
                                }
                            }

                            // A blank justification gets a non-breaking space, so the cell still
                            // renders with height.
                            if (string.IsNullOrWhiteSpace(authReq.Justification))
                            {
                                trRequest.AddCell("&nbsp;");
                            }
                            else
                            {
                                using (Cell cellJustification = trRequest.InitialiseCell())
                                {
                                    cellJustification.Initialise();
                                    // The auth-req-justification anchor carries the request id;
                                    // the justification text is fetched separately by the modal
                                    // resource below.
                                    using (Anchor aJustification = new(Builder.HTMLContent, new ComponentAttributes(null, null, ["auth-req-justification"])))
                                    {
                                        aJustification.Attributes.AddCustomAttribute("data-id", authReq.RequestID.ToString());
                                        aJustification.Icon = LineAwesomeIcon.FILE;
                                        aJustification.Title = Builder.GetLanguageString("authorisationRequestList_ReadJustification_Title");
                                        aJustification.Append("Read");
                                    }
                                }
                            }
                            // The status cell is an anchor that carries the request id, so the
                            // status can be opened from the list.
                            using (Cell cellStatus = trRequest.InitialiseCell())
                            {
                                cellStatus.Initialise();
                                using (Anchor aViewStatus = new(Builder.HTMLContent))
                                {
                                    aViewStatus.Attributes.AddClass("auth-view-status");
                                    aViewStatus.Attributes.AddCustomAttribute("data-id", authReq.RequestID.ToString());
                                    aViewStatus.Title = Builder.GetLanguageString("authorisationRequestList_ViewStatus");
                                    // An expiry time in the past wins over the stored status. For
                                    // example, a request stored as PENDING whose ExpiryTime was an
                                    // hour ago is shown as Expired.
                                    if (authReq.ExpiryTime.HasValue && authReq.ExpiryTime.Value <= DateTime.UtcNow)
                                    {
                                        aViewStatus.Append(Builder.GetLanguageString("authorisationRequest_Status_Expired"));
                                    }
                                    else
                                    {
                                        // A status not listed in these cases appends no text,
                                        // which leaves the anchor empty.
                                        switch (authReq.Status)
                                        {
                                            case LAPSDB.Security.AuthorisationRequest.RequestStatus.APPROVED:
                                                aViewStatus.Append(Builder.GetLanguageString("authorisationRequest_Status_Authorised"));
                                                break;
                                            case LAPSDB.Security.AuthorisationRequest.RequestStatus.EXPIRED:
                                                aViewStatus.Append(Builder.GetLanguageString("authorisationRequest_Status_Expired"));
                                                break;
                                            case LAPSDB.Security.AuthorisationRequest.RequestStatus.PENDING:
                                                aViewStatus.Append(Builder.GetLanguageString("authorisationRequest_Status_Pending"));
                                                break;
                                            case LAPSDB.Security.AuthorisationRequest.RequestStatus.REJECTED:
                                                aViewStatus.Append(Builder.GetLanguageString("authorisationRequest_Status_Denied"));
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Pagination is added only when the total exceeds this page's row count. For example,
            // a total of 75 with a limit of 30 gives 30 rows, and 75 > 30 adds pagination; a total
            // of 20 returns 20 rows, and 20 > 20 is false, so none is added.
            if (requests != null && requests.Count > 0 && ttlRequests > requests.Count)
            {
                using Pagination pgReq = new(Builder.HTMLContent, _start, _limit, ttlRequests)
                {
                    Align = Alignment.AlignRight,
                    PageURL = "authorisation.html"
                };
                // Adds section=pending to the page links, so moving between pages stays on the
                // pending list.
                pgReq.AddProperty("section", "pending");
            }

            using Div divActions = new(Builder.HTMLContent, new ComponentAttributes(null, null, ["text-right"]));
            // A single button handles both authorise and deny; it is Type BUTTON, not SUBMIT, so
            // clicking it does not submit the filter form.
            using (Button btnAuthDeny = new(Builder.HTMLContent, new ComponentAttributes("btn-reqauth-authorise", null, ["mr-2"]))
            {
                Icon = LineAwesomeIcon.CHECK,
                Style = Button.ButtonStyle.SUCCESS,
                Type = Button.ButtonType.BUTTON,
                Text = Builder.GetLanguageString("pages_Authorisation_AuthoriseDenyRequests")

            })
            {
                // With no rows there is nothing to select, so the button is disabled.
                if (isEmpty)
                {
                    btnAuthDeny.Attributes.Disable();
                }
            }
        }
    }

    /// <summary>
    /// Modal resource that returns the justification text for one request id, checked against the
    /// caller's rights.
    /// </summary>
    [DResourceAttr("computer-req-auth-just.html")]
    internal class AuthorisationViewJustification : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Id read from the "request" input; zero or less is treated as invalid before any load.
        /// </summary>
        private long _requestId;

        /// <summary>
        /// The string passed to the base constructor is the modal's element id.
        /// </summary>
        public AuthorisationViewJustification() : base("modal-laps-req-auth-just") { }

        public override void Initialize()
        {
            base.Initialize();
            // The title is set after base.Initialize, so the base setup cannot overwrite it.
            Title = Builder.GetLanguageString("authorisationJustification_Title");
        }

        public override void ProcessPostAuthInputs()
        {
            // Reads the id as a 64-bit integer; WriteBody checks its range.
            _requestId = Builder.RequestData.GetInt64("request");
        }

        /// <summary>
        /// Checks run in order: a valid id, then the admin load, then the responder load. Inside
        /// the responder path, the requestor always sees their own text; other users must pass
        /// container or self-service checks.
        /// </summary>
        protected override void WriteBody()
        {
            using (Paragraph pMessage = new(Builder.HTMLContent))
            {
                if (_requestId <= 0L)
                {
                    pMessage.Append(Builder.GetLanguageString("authorisationJusticiation_InvalidRequest"));
                }
                else
                {
                    // The request object is filled by whichever Load call succeeds below.
                    LAPSDB.Security.AuthorisationRequestWithRequestor authRequest = new();

                    // If an admin's LoadForAdmin returns false, the code falls through to the
                    // responder load below.
                    if (UserObject.UserIsAdmin() && authRequest.LoadForAdmin(_requestId))
                    {
                        pMessage.Append(authRequest.Justification!.HTMLEncode());
                    }
                    else if (authRequest.LoadForResponder(_requestId, Builder.Session.UserID))
                    {
                        // The requestor sees their own justification without any container
                        // permission check.
                        if (authRequest.RequestorID == Builder.Session.UserID)
                        {
                            pMessage.Append(authRequest.Justification!.HTMLEncode());
                        }
                        else
                        {
                            // Container permissions are fetched once and then tested as bit flags
                            // in both branches below.
                            LAPSDB.Links.ContainerPermission containerPerms = LAPSDB.Links.UserContainer.GetUserPermissionsByContainer(Builder.Session.UserID, authRequest.ContainerID);
                            if (authRequest.Type == LAPSDB.Security.AuthorisationRequest.RequestType.SELF_SERVICE)
                            {
                                // The whole AUTHORISE_ALL mask must be present, not just some of
                                // its bits.
                                if ((containerPerms & LAPSDB.Links.ContainerPermission.AUTHORISE_ALL) == LAPSDB.Links.ContainerPermission.AUTHORISE_ALL)
                                {
                                    pMessage.Append(authRequest.Justification!.HTMLEncode());
                                }
                                else if (LAPSDB.UserSettings.SelfService.UserIsAuthoriser(Builder.Session.UserID, authRequest.GUID))
                                {
                                    pMessage.Append(authRequest.Justification!.HTMLEncode());
                                }
                                else if (((int)authRequest.Flags & 4) == 4 && LAPSDB.UserSettings.SelfService.UserIsAuthoriserToUser(Builder.Session.UserID, authRequest.RequestorID))
                                {
                                    pMessage.Append(authRequest.Justification!.HTMLEncode());
                                }
                                else
                                {
                                    // Each denial is logged with the container and request ids
                                    // before the localised refusal is shown.
                                    Log.Write("Permission denied to container {0} for self service authorisation request {1}.", LogCat.SECURITY, authRequest.ContainerID, authRequest.RequestID);
                                    pMessage.Append(Builder.GetLanguageString("authorisationJustification_PermissionDenied"));
                                }
                            }
                            else
                            {
                                // Types other than self-service need only the AUTHORISE flag on
                                // the container.
                                if ((containerPerms & LAPSDB.Links.ContainerPermission.AUTHORISE) == LAPSDB.Links.ContainerPermission.AUTHORISE)
                                {
                                    pMessage.Append(authRequest.Justification!.HTMLEncode());
                                }
                                else
                                {
                                    Log.Write("Permission denied to container {0} for authorisation request {1}.", LogCat.SECURITY, authRequest.ContainerID, _requestId);
                                    pMessage.Append(Builder.GetLanguageString("authorisationJustification_PermissionDenied"));
                                }
                            }
                        }
                    }
                    else
                    {
                        // This is reached when neither load succeeds, whether the request is
                        // missing or the user is not a responder; both cases show the same
                        // not-found message.
                        Log.Write("Failed to load Authorisation Request with ID {0} for processing (ViewJustification).", LogCat.SECURITY, _requestId);
                        pMessage.Append(Builder.GetLanguageString("authorisationJustification_NotFound"));
                    }
                }
            }
        }
    }
}
