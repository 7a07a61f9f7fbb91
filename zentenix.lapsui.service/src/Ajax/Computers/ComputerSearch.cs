/*
 * Renders the computer search modal. It holds a text box whose static suggestions are the user's
 * recent search terms, submit and cancel buttons, and a dropdown that limits the search to a
 * container. Unless the selected scope is Entra, it also shows a checkbox for including
 * descriptions. ProcessPostAuthInputs reads the container ID and the in-container flag before
 * WriteBody builds the body, which posts to index.html. The checkbox starts from the session
 * property that ComputerListController sets when a search includes descriptions.
 */
namespace zentenix.lapsui.service.Ajax.Computers;

using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.SpecComponents;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;

/// <summary>
/// Modal search window for looking up computers, listing the user's recent searches.
/// </summary>
[zentenix.resourcemanager.DResourceAttr("computer-search.html", 1, 1)]
internal class ComputerSearch : DynamicBootstrapWindowEx
{
    /// <summary>
    /// Read from "c" by any method, defaulting to 0, and passed to the limit-to dropdown.
    /// </summary>
    private long containerId;
    /// <summary>
    /// True only when "incontainer" is exactly 1; any other value, or none, is false.
    /// </summary>
    private bool defaultLimitToContainer;

    public ComputerSearch() : base("modal-search", false)
    {
    }

    public override void Initialize()
    {
        base.Initialize();
        Title = "";
        RequiresCSRF = false;
        AnimationIn = DynamicBootstrapWindow.Animation.Fade;
        AutoAddCloseButton = false;
    }

    protected override void SetupForm()
    {
        base.SetupForm();
        FormAttributes.Action = "index.html";
        FormAttributes.DisableAutoComplete = true;
        FormAttributes.Inline = false;
        FormAttributes.Role = "search";
        FormAttributes.ID = "c-search-form";
    }

    public override void ProcessPostAuthInputs()
    {
        base.ProcessPostAuthInputs();
        containerId = Builder.RequestData.GetInt64("c", 0, PostDataType.Any);
        defaultLimitToContainer = Builder.RequestData.GetInt16("incontainer", 0, PostDataType.Any) == 1;
    }

    private void AddActiveDirectorySearchFormItems(IReadOnlyList<string> recentSearches)
    {
        // Random input name so browsers do not offer their own autocomplete
        Random random = new Random();
        // Next with these bounds can return negative numbers, so the value can look like
        // "s-123456789"; a new one is drawn on each render.
        string inputId = "s" + random.Next(int.MinValue, int.MaxValue).ToString();

        using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "input-group autosuggest autosuggest-static" })))
        {
            using (Input searchInput = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("search", inputId)))
            {
                searchInput.Placeholder = Builder.GetLanguageString("label_Search", false) + "...";
                searchInput.Required();
            }

            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "input-group-append" })))
            {
                using (Button btnSearch = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "small-width" })))
                {
                    btnSearch.Type = Button.ButtonType.Submit;
                    btnSearch.Style = Button.ButtonStyle.Primary;
                    btnSearch.Icon = LineAwesomeIcon.SearchSolid;
                    btnSearch.Text = string.Format("<span class=\"sr-only\">{0}</span>", Builder.GetLanguageString("button_Search", false));
                }

                using (Button btnCancel = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "small-width" })))
                {
                    btnCancel.Type = Button.ButtonType.Button;
                    btnCancel.Icon = LineAwesomeIcon.TimesSolid;
                    btnCancel.Text = string.Format("<span class=\"sr-only\">{0}</span>", Builder.GetLanguageString("action_Cancel", false));
                    btnCancel.Style = Button.ButtonStyle.Link;
                    // Bootstrap's data-dismiss closes the modal without submitting the form.
                    btnCancel.Attributes.AddCustomAttribute("data-dismiss", "modal");
                }
            }

            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "autosuggest-list" })))
            {
                using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "results" })))
                {
                    // A null or empty list leaves the results empty. Blank terms are skipped, and
                    // each term is HTML-encoded before display.
                    if (recentSearches != null && recentSearches.Count > 0)
                    {
                        foreach (string recent in recentSearches)
                        {
                            if (string.IsNullOrWhiteSpace(recent) == false)
                            {
                                using Div item = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "autosuggest-item" }));
                                item.Append(recent.HTMLEncode(false));
                            }
                        }
                    }
                }
            }
        }

        using (new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Between, Flex.FlexItemAlignment.Center, null))
        {
            bool isEntra = false;
            // The dropdown receives the current container and the default scope, and IsEntra is
            // read after Initialise and before the dropdown is disposed.
            using (LimitToSearchDropdown limitTo = new LimitToSearchDropdown(Builder, "search-ou-select", containerId, defaultLimitToContainer, null))
            {
                limitTo.Initialise();
                isEntra = limitTo.IsEntra;
            }

            // No description checkbox is shown for an Entra scope. Otherwise its tick mirrors
            // "search-inc-desc", which ComputerListController sets or clears on each search.
            if (isEntra == false)
            {
                using Checkbox incDesc = new Checkbox(Builder.HTMLContent, new ComponentAttributes("search-inc-desc", null, new string[] { "m-0 text-primary text-small d-flex align-items-center" }));
                incDesc.Checked = Builder.Session.GetSessionProperty<bool>("search-inc-desc", false);
                incDesc.Label = Builder.GetLanguageString("label_Search_Inc_Desc", false);
                incDesc.NoMarginYAxis = true;
            }
        }
    }

    protected override void WriteBody()
    {
        // Terms come from the history log for the session user and feed the static suggestion
        // list.
        IReadOnlyList<string> recentSearches = HistoryLog.RecentSearchTerms(Builder.Session.UserID, 10, 30);
        AddActiveDirectorySearchFormItems(recentSearches);
    }
}
