/*
 * Builds the shared frame for the reporting pages. It reads container, paging, sort and search
 * values from the request, draws a control form above the report, and leaves the report body to
 * each subclass through DisplayReport. Values set in ProcessPostAuthInputs are read later by
 * ReportMenu, BuildHTML and DoPagination, so inputs must be processed before the page is built.
 * GetAllReportTypes finds concrete subclasses by reflection, GetAllReports creates each one to
 * read its id and name, and GetInstance picks one by id for the loader. Subclasses call
 * DoPagination with the total record count to emit page links that carry the current state
 * forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using zentenix.activedirectory;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Ajax.Reports
{
    /// <summary>
    /// Concrete subclasses need a constructor Activator.CreateInstance can call with no arguments,
    /// because GetAllReports and GetInstance create them that way.
    /// </summary>
    internal abstract class ReportBase: AjaxResource
    {
        /// <summary>
        /// -1 means no container ID. ProcessPostAuthInputs replaces it from the did field or from
        /// the preferred-domain fallback.
        /// </summary>
        protected long ReportEntryPointID { get; private set; } = -1;
        protected string ReportEntryPointDN { get; private set; }
        /// <summary>
        /// True when the container came from the preferred-domain fallback rather than from the
        /// request. DoPagination then leaves both did and container out of page links.
        /// </summary>
        protected bool ReportEntryPointDefault { get; private set; }
        /// <summary>
        /// Column index from the sort field. 0 is the default and is never written into page links.
        /// </summary>
        protected int SortColumn { get; set; }
        protected bool SortAscending { get; set; } = true;
        /// <summary>
        /// Toggles read by ReportMenu: one adds the search row and the other shows the domain row.
        /// </summary>
        protected bool ShowSearch { get; set; } = false;
        protected bool ShowDomainSelector { get; set; } = true;
        protected string Search { get; private set; }
        /// <summary>
        /// Start is the record offset and Limit the page size. Both are passed to the subclass
        /// query and to Pagination, and Limit falls back to 50 when limit is absent.
        /// </summary>
        protected int Start { get; private set; }
        protected int Limit { get; private set; } = 50;

        /// <summary>
        /// Describes one discoverable report without keeping the report object: its id, the
        /// language-string keys for its name and description, and the type used to create it.
        /// </summary>
        public class ReportInstance
        {
            public string UniqueID
            {
                get;set;
            }

            public string NameString
            {
                get; set;
            }

            public string DescriptionString
            {
                get; set;
            }

            public Type ReportType
            {
                get; set;
            }
        }

        /// <summary>
        /// Adds a check of the Reporting bit on top of the base authorisation. A user whose
        /// Settings lack that flag is refused even when the base check passes.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Reporting) != LAPSDB.ActiveDirectory.User.UserSetting.Reporting)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matched case-insensitively by GetInstance and posted back as the report field. A blank
        /// value keeps the report out of GetAllReports.
        /// </summary>
        public abstract string UniqueId
        {
            get;
        }

        /// <summary>
        /// A language-string key, not display text. It is translated when drawn and when the report
        /// list is sorted, and a blank value also keeps the report out of the list.
        /// </summary>
        public abstract string ReportNameString
        {
            get;
        }

        public abstract string ReportDescriptionString
        {
            get;
        }

        /// <summary>
        /// Reads the shared request state after the base inputs. The did field wins over container:
        /// with did 42, the DN is looked up from that ID and any posted container is replaced. If
        /// neither gives a DN, the preferred top-level domain is used, its ID is looked up, and
        /// ReportEntryPointDefault is set.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            ReportEntryPointID = Builder.RequestData.GetInt64("did", -1);

            ReportEntryPointDN = Builder.RequestData.GetString("container", null,
                Request.PostDataType.POST,
                FilterType.StandardTextFilter,
                FilterFlags.FilterHTMLTags);

            // Only positive IDs are looked up, so the -1 default leaves the posted container in
            // place.
            if (ReportEntryPointID > 0)
            {
                ReportEntryPointDN = LAPSDB.ActiveDirectory.ADContainer.GetContainerDistinguishedNameFromID(ReportEntryPointID);
            }

            // Covers three cases: no input at all, an ID with no container, or a lookup that
            // returned blank.
            if (string.IsNullOrWhiteSpace(ReportEntryPointDN))
            {
                ReportEntryPointDN = DomainHelper.GetPreferredTopLevelDomainDistinguishedName(ActiveDirectory.DomainComputerQueryConfig());
                ReportEntryPointID = LAPSDB.ActiveDirectory.ADContainer.GetContainerIDFromDistinguishedName(ReportEntryPointDN);
                ReportEntryPointDefault = true;
            }

            SortColumn = Builder.RequestData.GetInt32("sort");
            SortAscending = Builder.RequestData.GetBoolean("asc", true);
            Start = Builder.RequestData.GetInt32("start");
            Limit = Builder.RequestData.GetInt32("limit", 50);
            // Search text passes only the minimal filter with no flags, and it is HTML-encoded
            // when ReportMenu writes it back into the search box.
            Search = Builder.RequestData.GetString("s",
                null,
                Request.PostDataType.POST,
                FilterType.MinimalTextFilter,
                FilterFlags.None);
        }

        /// <summary>
        /// Returns a new report object for the given id. A blank id, or one that matches nothing,
        /// yields the first report in name order, and an empty report list throws. Each call
        /// rebuilds the full list, which creates one instance of every report type.
        /// </summary>
        public static ReportBase GetInstance(string uniqueId)
        {
            var reports = GetAllReports();

            if (reports == null || reports.Count == 0)
            {
                throw new NullReferenceException($"No report classes found.");
            }

            foreach (var r in reports)
            {
                if (string.IsNullOrWhiteSpace(uniqueId) || string.Compare(r.UniqueID, uniqueId, true) == 0)
                {
                    return (ReportBase)Activator.CreateInstance(r.ReportType);
                }
            }

            return (ReportBase)Activator.CreateInstance(reports[0].ReportType);
        }

        /// <summary>
        /// Writes the control form above each report. Hidden inputs keep the report id, container
        /// ID, sort column and direction (1 or 0), so a resubmission restores them. The anchors
        /// comprep-report-type and comprep-container-name show the current report and container.
        /// Subclass rows go last in the same table through AddCustomControls, so they are submitted
        /// with the same form.
        /// </summary>
        private void ReportMenu()
        {
            using (_ = new Div(Builder.HTMLContent))
            {
                using (var cMenu = new Form(Builder.HTMLContent, new FormAttributes("frm-comprep-change-domain", null, null, "card card-body form")))
                {
                    cMenu.Initialise();
                    using (var i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("comprep-report-id", "report")))
                    {
                        i.Value = UniqueId;
                    }

                    using (var i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("comprep-container-id", "did")))
                    {
                        i.Value = $"{ReportEntryPointID:d}";
                    }

                    using (var i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("comprep-sort")))
                    {
                        i.Value = SortColumn.ToString();
                    }

                    using (var i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("comprep-sort-asc")))
                    {
                        i.Value = (SortAscending ? "1" : "0");
                    }

                    using (var t = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "table-sm")))
                    {
                        using (var r = t.AddRow())
                        {
                            r.AddCell(Builder.GetLanguageString("computerReport_Report") + ": ", new ComponentAttributes(null, null, "w-0"));
                            using (var c = r.InitialiseCell())
                            {
                                c.Initialise();
                                using (var a = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes("comprep-report-type")))
                                {
                                    a.Text = Builder.GetLanguageString(ReportNameString);
                                    a.Title = Builder.GetLanguageString("computerReport_ClickToChangeReport");
                                }
                            }
                        }

                        if (ShowDomainSelector)
                        {
                            using (var r = t.AddRow())
                            {
                                r.AddCell(Builder.GetLanguageString("computerReport_Domain") + ": ", new ComponentAttributes(null, null, "w-0"));
                                using (var c = r.InitialiseCell())
                                {
                                    c.Initialise();
                                    using (var a = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes("comprep-container-name")))
                                    {
                                        a.Text = ReportEntryPointDN;
                                        a.Title = Builder.GetLanguageString("computerReport_ClickToChangeContainer");
                                    }
                                }
                            }
                        }

                        if (ShowSearch)
                        {
                            using (var r = t.AddRow())
                            {
                                r.AddCell(Builder.GetLanguageString("label_Search") + ": ", new ComponentAttributes("comprep-search-title", null, "w-0"));
                                using (var c = r.InitialiseCell())
                                {
                                    c.Initialise();
                                    using (var ig = new InputGroup(Builder.HTMLContent))
                                    {
                                        var comprepAttr = new ComponentAttributes("comprep-search", "s");
                                        comprepAttr.LabelledBy("comprep-search-title");

                                        ig.AddInput(Search.HTMLEncode() ?? string.Empty, Input.InputType.Search, comprepAttr);
                                        ig.AddAppendButton(Builder.GetLanguageString("label_Search"),
                                            Button.ButtonType.Button, Button.ButtonStyle.Primary,
                                            LineAwesomeIcon.SearchSolid, false,
                                            new ComponentAttributes("comprep-search-sub", null, "comprep-submit"));
                                    }
                                }
                            }
                        }

                        AddCustomControls(t);
                    }
                }
            }
        }

        /// <summary>
        /// The menu is drawn first in every case, so the user can still change report or container
        /// when the body fails. An exception from DisplayReport becomes a danger alert showing its
        /// message and is logged rather than rethrown.
        /// </summary>
        public override void BuildHTML()
        {
            ReportMenu();

            if (string.IsNullOrWhiteSpace(ReportEntryPointDN))
            {
                using (var card = new Card(Builder.HTMLContent))
                {
                    card.Title = Builder.GetLanguageString("label_NoDomain");
                    card.Append(Builder.GetLanguageString("computerReport_NoDomain"));
                }
            }
            else
            {
                try
                {
                    DisplayReport();
                }
                catch (Exception ex)
                {
                    using (var alert = new Alert(Builder.HTMLContent))
                    {
                        alert.BackgroundColour = BootstrapColour.Danger;
                        alert.Append(ex.Message);
                    }

                    log.Log.WriteException("Exception getting Reports Page", ex);
                }
            }
        }

        /// <summary>
        /// Hook for extra rows in the menu table. The base adds none.
        /// </summary>
        protected virtual void AddCustomControls(Table controlTable)
        {
        }

        /// <summary>
        /// Renders the report body from ReportEntryPointDN, Start, Limit and the sort fields. It is
        /// only called when a DN is present.
        /// </summary>
        protected abstract void DisplayReport();

        /// <summary>
        /// Emits page links only when the total exceeds one page: 120 items with Limit 50 gets
        /// links, 50 items gets none. Each link targets reports.html with the report id plus only
        /// non-default state: the container unless it came from the fallback (ID preferred over
        /// DN), a sort column above 0, asc=0 when descending, and any search text.
        /// </summary>
        protected void DoPagination(long totalItemCount)
        {
            if (totalItemCount > Limit)
            {
                using (var p = new Pagination(Builder.HTMLContent, Start, Limit, totalItemCount))
                {
                    p.PageURL = "reports.html";
                    p.AddProperty("report", UniqueId);

                    if (!ReportEntryPointDefault)
                    {
                        if (ReportEntryPointID > 0)
                        {
                            p.AddProperty("did", ReportEntryPointID.ToString());
                        }
                        else if (!string.IsNullOrWhiteSpace(ReportEntryPointDN))
                        {
                            p.AddProperty("container", ReportEntryPointDN);
                        }
                    }

                    if (SortColumn > 0)
                    {
                        p.AddProperty("sort", SortColumn.ToString());
                    }

                    if (!SortAscending)
                    {
                        p.AddProperty("asc", SortAscending ? "1" : "0");
                    }

                    if (!string.IsNullOrWhiteSpace(Search))
                    {
                        p.AddProperty("s", Search);
                    }

                    p.Align = Alignment.Right;
                }
            }
        }

        /// <summary>
        /// Finds every concrete, non-interface ReportBase type in the running assembly. When some
        /// types fail to load, ReflectionTypeLoadException.Types still holds the loaded ones, with
        /// nulls for the failures, so those are filtered and returned. Any further failure is
        /// logged, the loader exceptions too on the first catch path, and an empty list is
        /// returned.
        /// </summary>
        public static IReadOnlyList<Type> GetAllReportTypes()
        {
            try
            {
                var prerequisiteClasses = Assembly.GetExecutingAssembly().GetTypes()
                    .Where(p =>
                        typeof(ReportBase).IsAssignableFrom(p) && !p.IsInterface &&
                        !p.IsAbstract);

                var tmp = new List<Type>();

                foreach (var p in prerequisiteClasses)
                {
                    tmp.Add(p);
                }

                return tmp;
            }
            catch (ReflectionTypeLoadException ex)
            {
                try
                {
                    return ex.Types
                        .Where(s => s != null && typeof(ReportBase).IsAssignableFrom(s) && !s.IsInterface && !s.IsAbstract)
                        .ToList();
                }
                catch(ReflectionTypeLoadException ex2)
                {
                    log.Log.WriteException($"Exception getting a list of available report types.", ex2);

                    if (ex.LoaderExceptions != null && ex.LoaderExceptions.Length > 0)
                    {
                        foreach(var le in ex.LoaderExceptions)
                        {
                            log.Log.WriteException("Loader Exception.", le);
                        }
                    }

                    return new List<Type>();
                }
                catch (Exception ex2)
                {
                    log.Log.WriteException($"Exception getting a list of available report types.", ex2);
                    return new List<Type>();
                }
            }
            catch (Exception ex)
            {
                log.Log.WriteException($"Exception getting a list of available report types.", ex);
                return new List<Type>();
            }
        }

        /// <summary>
        /// Creates one instance of each report type to read its id, name and description. Types
        /// with a blank id or name are skipped, and the rest are ordered by translated name. Any
        /// exception, including a type that cannot be created, is logged and gives an empty list,
        /// which makes GetInstance throw.
        /// </summary>
        public static IReadOnlyList<ReportInstance> GetAllReports()
        {
            try
            {
                var prerequisiteClasses = GetAllReportTypes();

                var tmp = new List<ReportInstance>();

                foreach (var p in prerequisiteClasses)
                {
                    var inst = (ReportBase)Activator.CreateInstance(p);

                    if (!string.IsNullOrWhiteSpace(inst.UniqueId) && !string.IsNullOrWhiteSpace(inst.ReportNameString))
                    {
                        tmp.Add(new ReportInstance()
                        { UniqueID = inst.UniqueId, NameString = inst.ReportNameString, DescriptionString = inst.ReportDescriptionString, ReportType = p });

                        inst = null;
                    }
                }

                // Sorting by translated text makes the first entry, which GetInstance uses as its
                // fallback, the alphabetically first name in the system language.
                tmp = tmp.OrderBy(r => Language.GetSystemString(r.NameString)).ToList();

                return tmp;
            }
            catch (Exception ex)
            {
                log.Log.WriteException($"Exception getting a list of available reports.", ex);
                return new List<ReportInstance>();
            }
        }
    }
}
