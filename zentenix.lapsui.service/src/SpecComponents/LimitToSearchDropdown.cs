/*
 * Renders the "limit results to" control for computer search, either as a fixed note for an
 * EntraGroup or Virtual container or as a dropdown of search scopes. PreInitialise checks the
 * builder and session and loads the signed-in user, which PostInitialise then needs for the
 * permission check on the preselected container. PostInitialise resolves the configured search OU
 * and the requested container, picks one of four dropdown layouts through the Limit* helpers, and
 * then appends top-level domains. Both branches post the chosen container ID under the field name
 * "c".
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Dropdowns;
using zentenix.http.Components.Forms;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.lapsui.service.SpecComponents
{
	class LimitToSearchDropdown : DivDeferred
	{
		private ResourceBuilder Builder = null;
		private User UserObject = null;
		/// <summary>
		/// Requested container; PostInitialise resets it to 0 when the container cannot be loaded
		/// or the user lacks rights, and every later branch treats 0 as no selection.
		/// </summary>
		private long ContainerID = -1;
		private string DropDownId = null;
		/// <summary>
		/// When true, the selected container rather than the global scope is shown and marked as
		/// the starting choice.
		/// </summary>
		private bool DefaultLimitToContainer = false;

		/// <summary>
		/// Only read by the layout with a global OU and no container, where true marks the
		/// configured OU instead of the Global item; it must be set before PostInitialise runs.
		/// </summary>
		public bool IsSearchRefineOperation = false;

		string ContainerName = null;
		/// <summary>
		/// Set only when the loaded container type is EntraGroup or Virtual; it switches the output
		/// from a dropdown to a static note with a clear link.
		/// </summary>
		public bool IsEntra { get; private set; } = false;

		public LimitToSearchDropdown(ResourceBuilder builder, string dropdownId, long containerId = 0, bool defaultLimitToContainer = false, ComponentAttributes attributes = null) : base(builder.HTMLContent, attributes)
		{
			this.Builder = builder;
			this.DropDownId = dropdownId;
			this.ContainerID = containerId;
			this.DefaultLimitToContainer = defaultLimitToContainer;
		}

		protected override void PreInitialise() {
			base.PreInitialise();

			// The builder supplies the session, language and output buffer, and the session's
			// UserID is used to load the user below.
			if(this.Builder == null) {
				throw new NullReferenceException("Builder");
			}

			if(this.Builder.Session == null) {
				throw new NullReferenceException("Session");
			}

			this.UserObject = new User();
			// A failed load aborts rendering with UnauthorizedAccessException, so UserObject never
			// reaches the permission test in PostInitialise without data.
			if(!this.UserObject.LoadByID(this.Builder.Session.UserID)) {
				//should never happen
				throw new System.UnauthorizedAccessException("User not found.");
			}
		}

		protected override void PostInitialise() {
			base.PostInitialise();

			//initialise defaults
			long globalSearchOuid = 0;
			string globalDisplayName = null;

			// A blank configured OU leaves globalSearchOuid at 0, which rules out both global-OU
			// layouts below; if the ID resolves but the container fails to load, the ID is kept
			// while the display name stays null.
			if(!string.IsNullOrWhiteSpace(ActiveDirectory.LimitComputerSearchOU)) {
				globalSearchOuid = ADContainer.GetContainerIDFromDistinguishedName(ActiveDirectory.LimitComputerSearchOU);
				ADContainer OUObj = new ADContainer();
				if(OUObj.LoadByID(globalSearchOuid, false, false)) {
					globalDisplayName = OUObj.GetDisplayName(this.Builder.Session.Language, true)?.HTMLEncode();
				}
			}

			//load selected container
			if(this.ContainerID > 0) {
				ADContainer SelectedContainerObj = new ADContainer();
				if(SelectedContainerObj.LoadByID(this.ContainerID, false, false)) {
					this.ContainerName = SelectedContainerObj.GetDisplayName(this.Builder.Session.Language, true)?.HTMLEncode();
					if((ADContainer.ContainerTypeValue)SelectedContainerObj.ContainerType == ADContainer.ContainerTypeValue.EntraGroup || (ADContainer.ContainerTypeValue)SelectedContainerObj.ContainerType == ADContainer.ContainerTypeValue.Virtual) {
						this.IsEntra = true;
					}
					// The selection is dropped when Settings bit 0x8 is clear and the user's
					// permissions on that container, masked with 3493, are all zero; when bit 0x8
					// is set the permission lookup is skipped, since && stops at the first false
					// test.
					if((((int)this.UserObject.Settings & 0x00000008) != 0x00000008) && (((long)UserContainer.GetUserPermissionsByContainerGuid(this.UserObject.UserID, SelectedContainerObj.GUID) & 3493L) == 0)) {
						ContainerID = 0;
						this.ContainerName = null;
					}
				}
				else {
					// A container that does not load is treated as no selection, so the layout
					// falls back as if no ID had been passed.
					this.ContainerID = 0;
				}
			}

			if(this.IsEntra) {
				ComponentAttributes spanAttributes = new ComponentAttributes() {
					ID = "search-entra-cancel",
					Class = { "text-danger" }
				};
				// The note and its clear link are written straight to the builder's HTML content.
				using (SmallNote note = new SmallNote(Builder.HTMLContent, null)) {
					note.Append(Builder.GetLanguageString("computer_Search_LimitResultsTo") + " <span class=\"selected-label\">" + this.ContainerName + " (Entra)</span> ");

					using (Anchor clearButton = new Anchor(Builder.HTMLContent, spanAttributes)) {

						clearButton.Icon = Icons.LineAwesomeIcon.TIMES_SOLID;
						clearButton.HREF = "#";
						clearButton.Title = Builder.GetLanguageString("label_Clear");
					}
				}

				// Hidden input for storing the OU ID
				using (Input ouIdInput = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes() { NAME = "c" })) {
					// This hidden field uses the same name "c" as the dropdown's hidden value, so
					// a submitted form carries the container ID in either branch.
					ouIdInput.Value = this.ContainerID.ToString();
				}

				//used for javascript search
				using (Input entraFlag = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes() { NAME = "search-entra" })) {
					entraFlag.Value = "1";
				}
			}
			else {
				//list domain names
				IReadOnlyList<activedirectory.DomainInfo> activeDomains = activedirectory.DomainInfo.GetCachedDomains(ActiveDirectory.DomainComputerQueryConfig(true));
				// Example: no configured OU, no container and one active domain gives false, so
				// nothing is rendered; a second active domain alone is enough to show the dropdown
				// with the Global item and a domain list.
				bool showDropdown = (globalSearchOuid > 0 || this.ContainerID > 0) || (activeDomains.Count > 1);
				if(showDropdown) {
					using (AnchorDropDown limitToDropdown = new AnchorDropDown(this.internalStringBuilder, new ComponentAttributes() { ID = DropDownId })) {
						limitToDropdown.InitialiseHiddenValue("c", null);
						limitToDropdown.Small = true;

						// Layouts by the two IDs: both set uses the combined layout, container
						// only offers Global versus the container, OU only offers Global versus
						// the OU, and neither offers just the Global item, marked.
						if((globalSearchOuid > 0) && (this.ContainerID > 0)) {
							//custom global container behaviour                        

							LimitGlobalAndLocalSelect(limitToDropdown, globalSearchOuid, globalDisplayName, DefaultLimitToContainer, ContainerID, this.ContainerName);
						}
						else if(this.ContainerID > 0) {
							//default container no global container
							LimitLocalOption(limitToDropdown);
						}
						else if(globalSearchOuid > 0) {
							//global container only
							LimitGlobalOption(limitToDropdown, globalSearchOuid, globalDisplayName, IsSearchRefineOperation);
						}
						else {
							//default global and no default container
							limitToDropdown.AnchorText = this.Builder.GetLanguageString("computer_Search_LimitResultsTo") + " <span class=\"selected-label\">" + this.Builder.GetLanguageString("computer_Search_Global") + "</span>";
							limitToDropdown.AddHiddenItemSelector(this.Builder.GetLanguageString("computer_Search_Global"), "0", Icons.LineAwesomeIcon.COMPASS, true);
						}

						// Domain options are appended after the scope items in every layout.
						AddDomainTopLevelOptions(limitToDropdown, activeDomains, this.ContainerID);
					}
				}
			}
		}

		/// <summary>
		/// Keeps a top-level domain container only if an active, non-root domain has the same GUID,
		/// compared case-insensitively; Dictionary.Add throws if two top-level entries share a
		/// ContainerID. The divider and header are added only when at least one domain remains, and
		/// a domain item is marked when its ID equals the selected container.
		/// </summary>
		private void AddDomainTopLevelOptions(AnchorDropDown dropdown, IReadOnlyList<activedirectory.DomainInfo> activeDomains, long selectedContainerId) {
			IReadOnlyList<ADContainer.TopLevelDomainInfo> tldIds = ADContainer.GetTopLevelDomainIDs();

			Dictionary<long, string> onPremDomains = new Dictionary<long, string>();
			foreach(ADContainer.TopLevelDomainInfo tld in tldIds) {
				if(activeDomains.Where(d => string.Compare(d.GUID, tld.Guid, true) == 0 && !d.IsRoot).Any()) {
					onPremDomains.Add(tld.ContainerID, tld.Name);
				}
			}

			//if any on-premises domains then append menu
			if(onPremDomains.Count > 0) {
				dropdown.AddDivider();
				dropdown.AddHeader(this.Builder.GetLanguageString("computer_Search_LimitResultsToDomain"));
				foreach(KeyValuePair<long, string> kv in onPremDomains) {
					dropdown.AddHiddenItemSelector(kv.Value?.HTMLEncode(), kv.Key.ToString(), Icons.LineAwesomeIcon.COMPASS, selectedContainerId == kv.Key);
				}
			}
		}

		/// <summary>
		/// Example with global OU 5 and container 12: with startWithSelectedContainer true the
		/// label shows the container and item 12 is marked; with false the label shows the OU and
		/// item 5 is marked. If the container is the OU itself, both 5, the container item is
		/// skipped and item 5 is marked. The Global item is never marked in this layout.
		/// </summary>
		private void LimitGlobalAndLocalSelect(AnchorDropDown dropdown, long globalId, string globalDisplayName, bool startWithSelectedContainer, long selectedContainerId, string selectedContainerName) {
			//global container override and default selected container

			string displayContainerText = selectedContainerName;
			if(!startWithSelectedContainer) {
				displayContainerText = globalDisplayName;
			}
			dropdown.AnchorText = this.Builder.GetLanguageString("computer_Search_LimitResultsTo") + " <span class=\"selected-label\">" + displayContainerText + "</span>";

			dropdown.AddHiddenItemSelector(this.Builder.GetLanguageString("computer_Search_Global"), "0", Icons.LineAwesomeIcon.COMPASS, false);
			if(globalId != selectedContainerId) {
				dropdown.AddHiddenItemSelector(ContainerName, ContainerID.ToString(), Icons.LineAwesomeIcon.COMPASS, DefaultLimitToContainer && ContainerID > 0);
			}
			dropdown.AddHiddenItemSelector(globalDisplayName, globalId.ToString(), Icons.LineAwesomeIcon.COMPASS, !DefaultLimitToContainer || ContainerID <= 0 || globalId == ContainerID);
		}

		/// <summary>
		/// The label always shows the OU name; the mark goes to Global for a normal search and to
		/// the OU when isSearchRefine is true, so exactly one of the two items is marked.
		/// </summary>
		private void LimitGlobalOption(AnchorDropDown dropdown, long globalId, string globalDisplayName, bool isSearchRefine) {
			dropdown.AnchorText = this.Builder.GetLanguageString("computer_Search_LimitResultsTo") + " <span class=\"selected-label\">" + globalDisplayName + "</span>";

			bool isGlobal = !isSearchRefine;
			dropdown.AddHiddenItemSelector(this.Builder.GetLanguageString("computer_Search_Global"), "0", Icons.LineAwesomeIcon.COMPASS, isGlobal);
			dropdown.AddHiddenItemSelector(globalDisplayName, globalId.ToString(), Icons.LineAwesomeIcon.COMPASS, !isGlobal);
		}

		/// <summary>
		/// With DefaultLimitToContainer true the label shows the container and its item is marked;
		/// otherwise the label shows Global and the Global item is marked.
		/// </summary>
		private void LimitLocalOption(AnchorDropDown dropdown) {
			string selectedContainerName = ContainerName;
			if(!DefaultLimitToContainer) {
				selectedContainerName = this.Builder.GetLanguageString("computer_Search_Global");
			}
			dropdown.AnchorText = this.Builder.GetLanguageString("computer_Search_LimitResultsTo") + " <span class=\"selected-label\">" + selectedContainerName + "</span>";

			dropdown.AddHiddenItemSelector(this.Builder.GetLanguageString("computer_Search_Global"), "0", Icons.LineAwesomeIcon.COMPASS, !DefaultLimitToContainer);
			dropdown.AddHiddenItemSelector(ContainerName, ContainerID.ToString(), Icons.LineAwesomeIcon.COMPASS, DefaultLimitToContainer);
		}
	}
}
