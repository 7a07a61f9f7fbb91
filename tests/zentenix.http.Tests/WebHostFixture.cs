/*
 * Starts a real WebHost on a loopback port and lets the xUnit tests of the "web" collection share
 * it. Tests send requests through Client(). TestRequestHandler routes each request: old.html is
 * redirected, css/ and img/ paths are served from the resource assembly, other names are matched
 * to the DResourceAttr classes below, and anything left gets a 404. The dynamic resources cover
 * page components, a modal, per-session state and RequestData parsing. TestPage writes the
 * session's CSRF token into its HTML, and count.json requires that token, so a test must read the
 * token from page.html before calling count.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Xunit;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.http.Components.Treeview;
using zentenix.http.Config;
using zentenix.http.DResource;
using zentenix.http.Http;
using zentenix.http.Request;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Tests
{
    /// <summary>
    /// Starts the real WebHost on a free port of 127.0.0.1 with the handler below, as the service
    /// does with its own handler.
    /// </summary>
    public class WebHostFixture : IDisposable
    {
        /// <summary>
        /// The running host, stopped in Dispose when the collection finishes.
        /// </summary>
        public readonly WebHost Host;
        public readonly string BaseUrl;

        /// <summary>
        /// The resource manager is initialised for this test assembly before the host is built and
        /// started, so the handler's ResourceManager lookups work from the first request.
        /// </summary>
        public WebHostFixture()
        {
            // The port comes from FreePort, so parallel runs or other services do not collide with
            // a fixed number.
            int port = FreePort();
            // HTTPPort and HostIPAddress match the address that BaseUrl is built from.
            var config = new WebHostConfig(new List<string> { "127.0.0.1" }) { HTTPPort = port, HostIPAddress = "127.0.0.1" };
            // The config is validated before the host is built from it.
            config.ValidateValues();
            ResourceManager.Initialize("zentenix.http.Tests");
            // The handler is passed as a Type, not an instance, so the host creates the handler
            // objects itself.
            Host = new WebHost(config, typeof(TestRequestHandler));
            Host.Start();
            BaseUrl = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the port is read from LocalEndpoint
        /// and the listener is stopped so that the WebHost can bind it.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A client that neither follows redirects nor keeps cookies, so tests see both as sent.
        /// </summary>
        public HttpClient Client()
        {
            // A new client is made on each call; with UseCookies off, a test that needs its
            // session must send the Cookie header itself.
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(BaseUrl) };
        }

        public void Dispose()
        {
            // Runs once, after the last test of the "web" collection.
            Host.Stop();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("web")] all receive this one WebHostFixture instance through
    /// xUnit's collection fixture.
    /// </summary>
    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebHostFixture> { }

    /// <summary>
    /// The service's handler in small: static files from the resource assembly, dynamic resources
    /// by their DResourceAttr name, 404 otherwise.
    /// </summary>
    public class TestRequestHandler : RequestHandler
    {
        /// <summary>
        /// The base call runs first because RequestedURL, TransferType, MimeType, Session and
        /// RequestData are read only after it.
        /// </summary>
        public override void HandleRequest()
        {
            base.HandleRequest();

            // Only the exact name "old.html" is redirected, and RequestedURL is compared without a
            // leading slash; this throws instead of writing a response.
            if (RequestedURL == "old.html") { throw new RedirectException("/page.html"); }

            // Only these two prefixes are tried as static files; any other path goes straight to
            // the dynamic-resource lookup.
            if (RequestedURL.StartsWith("css/") || RequestedURL.StartsWith("img/"))
            {
                try
                {
                    // TransferType decides whether the file is read and written as text or as
                    // bytes, and MimeType is passed through unchanged.
                    if (TransferType == ContentTransferType.TextBased)
                        WriteTextResponse(HttpStatusCode.OK, "OK", MimeType, ResourceManager.LoadTextResource(RequestedURL));
                    else
                        WriteBinaryResponse(HttpStatusCode.OK, "OK", MimeType, ResourceManager.LoadBinaryResource(RequestedURL));
                    // Returns after a static file is served; a FileNotFoundException instead falls
                    // through to the dynamic lookup and then to the 404.
                    return;
                }
                catch (FileNotFoundException) { }
            }

            // The combined flags let one lookup find both HTML and JSON resources.
            var dynRes = ResourceManager.GetDynamicResource(RequestedURL, ResourceType.HTML | ResourceType.JSON);
            // A name with no DResourceAttr match gets the fixed HTML 404 page.
            if (dynRes == null)
            {
                WriteTextResponse(HttpStatusCode.NotFound, "Not Found", "text/html", "<h1>Not Found</h1>");
                return;
            }

            // A new instance is made for each request through the parameterless constructor, so
            // fields such as TestPage.component start empty every time.
            var resource = (DynamicResource)Activator.CreateInstance(dynRes.ObjectType);
            // Session, request data and headers are set on the resource before Build runs.
            resource.InitializeBuilder(Session, RequestData);
            resource.SetRequestHeaders(ListenerContext.Request.Headers);
            try
            {
                // C# evaluates arguments left to right, so StatusCode and StatusMessage are read
                // before Build() is called. The content type comes from the ResourceType that the
                // resource was registered with.
                WriteTextResponse(resource.StatusCode, resource.StatusMessage, dynRes.ResourceType == ResourceType.JSON ? "application/json" : "text/html", resource.Build());
            }
            catch (UnauthorizedAccessException)
            {
                // An UnauthorizedAccessException thrown out of Build becomes a 401 with a
                // plain-text body.
                WriteTextResponse(HttpStatusCode.Unauthorized, "Unauthorized", "text/plain", "Unauthorized");
            }
        }
    }

    /// <summary>
    /// A page open to everyone; it hands out the session's CSRF token and renders the component
    /// named by "c".
    /// </summary>
    [DResourceAttr("page.html", ResourceType.HTML)]
    public class TestPage : DynamicHTMLResource
    {
        /// <summary>
        /// Set from the "c" parameter in ProcessPostAuthInputs and used by BuildHTML to choose what
        /// to render.
        /// </summary>
        private string component;

        public TestPage() { RequiresLoggedInUser = false; }

        public override void Initialize() { }
        public override void ProcessPreAuthInputs() { }
        public override bool Authorized() { return true; }
        public override void ProcessPostAuthInputs() { component = Builder.RequestData.GetString("c"); }

        /// <summary>
        /// The hidden csrf input is always written first; if "c" matches no case, the page holds
        /// only that input. The components write into the shared HTMLContent, and each using block
        /// ends with its Dispose, so nesting the blocks nests their disposal.
        /// </summary>
        public override void BuildHTML()
        {
            var sb = Builder.HTMLContent;
            sb.AppendFormat("<input type=\"hidden\" name=\"csrf\" value=\"{0}\" />", Builder.Session.GetCSRFToken());
            switch (component)
            {
                case "tabs":
                    // One pre-loaded tab and one tab whose content comes from the given
                    // config.html URL.
                    using (var tabs = new TabControl(sb, new ComponentAttributes(id: "tabcon", classes: new string[] { })))
                    {
                        tabs.AddPreLoadedTab("Users", "pane-users", LineAwesomeIcon.UsersSolid, true);
                        tabs.AddAjaxTab("History", "tab-history", LineAwesomeIcon.HISTORY, "config.html?section=history");
                    }
                    break;
                case "table":
                    // One header and one row holding a checkbox with value 7, a text cell and an
                    // icon cell.
                    using (var table = new Table(sb, new ComponentAttributes(classList: new string[] { "table-sm" })))
                    {
                        // The header takes no further content, so its using block is empty.
                        using (table.AddHeader(null, "Name", "State")) { }
                        using (Row row = table.AddRow(new ComponentAttributes(htmlClass: new string[] { "computer" })))
                        {
                            row.AddCheckbox("computer", 7);
                            row.AddCell("PC-01");
                            row.AddIconCell(LineAwesomeIcon.Times_Solid, BootstrapColour.Red, "Expired");
                        }
                    }
                    break;
                case "emptyrows":
                    using (var table = new Table(sb))
                    {
                        table.AddEmptyRows(2, 2);
                    }
                    break;
                case "form":
                    using (var form = new Form(sb, new FormAttributes("frm-user")))
                    {
                        // Initialise is called on the form before any group or input is added to
                        // it.
                        form.Initialise();
                        using (var group = new FormGroup(sb))
                        {
                            group.AddLabel("username", "Username", true);
                            // Value is set inside the block, before the input's Dispose runs.
                            using (var input = new Input(sb, Input.InputType.TEXT, new ComponentAttributes("username", "username"))) { input.Value = "jo"; }
                        }
                        // This input gets no name from its attributes, only "mode" as its second
                        // argument, and its block is empty.
                        using (new Input(sb, Input.InputType.CRadioButton, "2", new ComponentAttributes(null, "mode"))) { }
                        using (var select = new Select(sb, new ComponentAttributes("lang", "lang")))
                        {
                            // The third argument is true only for "en".
                            select.AddItem("en", "English", true);
                            select.AddItem("fr", "French");
                        }
                        // Type, Style, Icon and Text are all set before the button's Dispose runs.
                        using (var button = new Button(sb, new ComponentAttributes(cssclasses: "btn-save")))
                        {
                            button.Type = Button.ButtonType.submit;
                            button.Style = Button.ButtonStyle.Action;
                            button.Icon = LineAwesomeIcon.SaveSolid;
                            button.Text = "Save";
                        }
                    }
                    break;
                case "pagination":
                    using (var pages = new Pagination(sb, 50, 50, 120))
                    {
                        pages.PageURL = "list.html";
                        pages.Align = Alignment.Center;
                    }
                    break;
                case "tree":
                    // Checkboxes are on and named "c"; "Computers" sits under "Domain" and is
                    // marked active.
                    using (var tree = new TreeView(sb, new ComponentAttributes("tree-containers")))
                    {
                        tree.ShowCheckboxes = true;
                        tree.CheckboxName = "c";
                        TreeViewItem root = tree.AddChild("1", "Domain");
                        TreeViewItem child = root.AddChild("2", "Computers");
                        child.MarkActive();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// A modal as the service's dialogs are built: login and CSRF token required by default.
    /// </summary>
    [DResourceAttr("modal.html", ResourceType.HTML)]
    public class TestModal : DynamicBootstrapWindow
    {
        /// <summary>
        /// The base receives the dialog id; only the login requirement is switched off here, so the
        /// CSRF requirement keeps its default.
        /// </summary>
        public TestModal() : base("test-modal") { RequiresLoggedInUser = false; Title = "Rename"; }

        public override void Initialize() { }
        public override void ProcessPreAuthInputs() { }
        public override bool Authorized() { return true; }
        public override void ProcessPostAuthInputs() { }

        protected override void InitButtons()
        {
            // The base buttons are set up first, then the ActionOne slot is given the Rename
            // submit button.
            base.InitButtons();
            SetButton(ButtonSlot.ActionOne, new Button { Type = Button.ButtonType.Submit, Style = Button.ButtonStyle.Primary, Text = "Rename" });
        }

        protected override void WriteBody()
        {
            // The format string is filled with "PC-01".
            AddParagraph("New name for {0}:", "PC-01");
        }
    }

    /// <summary>
    /// A JSON resource that counts calls in the session; it needs the CSRF token but no login.
    /// </summary>
    [DResourceAttr("count.json", ResourceType.JSON)]
    [DataContract]
    public class TestCounter : DynamicJSONResource
    {
        /// <summary>
        /// Count is the only DataMember declared here, so it is the field this class adds to the
        /// JSON.
        /// </summary>
        [DataMember]
        public int Count { get; set; }

        /// <summary>
        /// Login is switched off but CSRF is switched on, so a request must carry the token that
        /// page.html hands out.
        /// </summary>
        public TestCounter() { RequiresLoggedInUser = false; RequiresCSRF = true; }

        public override void Initialize() { }
        public override bool Authorized() { return true; }
        public override void ProcessPostAuthInputs() { }

        protected override void LoadData()
        {
            // Reads the session value, adds one and stores it back; a stored 2 gives Count 3, and
            // the next call in the same session gives 4.
            Count = Builder.Session.GetSessionProperty<int>("count") + 1;
            Builder.Session.SetSessionProperty("count", Count);
            Result = true;
        }
    }

    /// <summary>
    /// A JSON resource with the default login requirement.
    /// </summary>
    [DResourceAttr("secret.json", ResourceType.JSON)]
    [DataContract]
    public class TestSecret : DynamicJSONResource
    {
        /// <summary>
        /// With no constructor, RequiresLoggedInUser keeps its base default.
        /// </summary>
        public override void Initialize() { }
        public override bool Authorized() { return true; }
        public override void ProcessPostAuthInputs() { }
        protected override void LoadData() { Result = true; Message = "secret"; }
    }

    /// <summary>
    /// Echoes what RequestData parsed, through the getters the service's resources use.
    /// </summary>
    [DResourceAttr("echo.json", ResourceType.JSON)]
    [DataContract]
    public class TestEcho : DynamicJSONResource
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string NameFrom { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string[] Tags { get; set; }
        [DataMember] public string[] Emails { get; set; }
        [DataMember] public long[] Ids { get; set; }
        [DataMember] public bool Flag { get; set; }
        [DataMember] public int Posted { get; set; }
        [DataMember] public int Queried { get; set; }

        public TestEcho() { RequiresLoggedInUser = false; }

        public override void Initialize() { }
        public override bool Authorized() { return true; }
        public override void ProcessPostAuthInputs() { }

        /// <summary>
        /// Each getter is called as the service's resources call it, and its result goes straight
        /// into the matching DataMember.
        /// </summary>
        protected override void LoadData()
        {
            var data = Builder.RequestData;
            Name = data.GetString("name");
            // POST is checked first, so a name sent in both the body and the query is reported as
            // "POST".
            NameFrom = data.ContainsKey("name", PostDataType.Post) ? "POST" : data.ContainsKey("name", PostDataType.Query) ? "GET" : null;
            // The email is read with the Email filter, from any source, with null as the fallback.
            Email = data.GetString("email", null, PostDataType.Any, FilterType.Email);
            // Tags are read without a filter, while "to" below uses the Email filter, so the two
            // arrays show how each filter treats the values.
            Tags = data.GetArray("tag", PostDataType.Any, FilterType.None);
            Emails = data.GetArray("to", PostDataType.Any, FilterType.Email);
            Ids = data.GetIntArray("id", PostDataType.Any);
            // Flag falls back to false.
            Flag = data.GetBoolean("flag", false);
            // Counts the parameters of each source, so a test can see how values were split
            // between body and query.
            Posted = data.Count(PostDataType.POST);
            Queried = data.Count(PostDataType.GET);
            Result = true;
        }
    }
}
