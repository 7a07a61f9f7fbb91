/*
 * Builds the SAML settings form "frm-saml-configuration" for users with the EditSettings flag. It
 * shows the entity ID, host URL, signing certificate, metadata link and operating options, all
 * read from the SAML configuration. On a post, ProcessPostAuthInputs takes a certificate store
 * name and thumbprint and tries to load the private key. On success it stores the certificate info
 * in SAML.ServerSigningCertificateInfo; on failure it keeps a message in CertificateLoadError.
 * BasicSettings shows that message under the certificate field, so the message appears only when
 * input processing runs on this instance before the body is written. GetOVERLAPSURL collects the
 * candidate host URLs, and their count decides how the host URL field is rendered.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using WebHost = zentenix.lapsui.configuration.WebHost;

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
	using Email = zentenix.lapsui.configuration.Email;
	using SAML = zentenix.lapsui.configuration.SAML;

	[DResourceAttr("saml-configuration.html", 1, 1)]
	class SAMLConfigurationModal : DynamicBootstrapWindowEx
	{
		public SAMLConfigurationModal() : base("modal-saml-configuration", true)
		{

		}

		#region Overrides

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("samlConfig_Modal_Title");
		}

		protected override void SetupForm()
		{
			base.SetupForm();
			FormAttributes.ID = "frm-saml-configuration";
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
			{
				return false;
			}

			if (!UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSettings))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Per-instance message from the last failed certificate load. It stays null when nothing
		/// was posted or the load succeeded, and BasicSettings shows an alert only when it is
		/// non-blank.
		/// </summary>
		string CertificateLoadError = null;

		protected override void InitButtons()
		{
			base.InitButtons();

			// Only this button submits the form. Its id and name are "btn-confirm-save-perm".
			Button btn = new Button(null, new ComponentAttributes("btn-confirm-save-perm", "btn-confirm-save-perm"))
			{
				Type = Button.ButtonType.submit,
				Text = Builder.GetLanguageString("button_SaveChanges"),
				Style = Button.ButtonStyle.primary,
				Icon = LineAwesomeIcon.SaveSolid,
			};
			SetButton(ButtonSlot.acceptbutton, btn);

			Buttons[ButtonSlot.cancel].Text = Builder.GetLanguageString("action_Cancel");
		}

		public override void ProcessPostAuthInputs()
		{
			base.ProcessPostAuthInputs();

			// The certificate step runs only when the post carries "saml-conf-cstore". A post
			// without that field leaves the configured signing certificate untouched.
			if (Builder.RequestData.ContainsKey("saml-conf-cstore"))
			{
				string strStoreLocation = Builder.RequestData.GetString("saml-conf-cstore");
				string strThumbprint = Builder.RequestData.GetString("saml-conf-tprint");
				string strPassword = null;

				// With ProtectPrivateKeyInMemory set, a fresh 32-character random password is made
				// on every post and handed to SetPassword. Otherwise SetPassword receives null.
				if(SAML.ProtectPrivateKeyInMemory)
				{
					strPassword = AESLib.RandomString(32);
				}

				// A blank store or a blank thumbprint skips the load entirely, and no error
				// message is set in that case.
				if (!string.IsNullOrWhiteSpace(strStoreLocation) && !string.IsNullOrWhiteSpace(strThumbprint))
				{
					CertificateInformation info = new CertificateInformation();
					info.CertificateIdentifierType = CertificateInformation.CertificateIdentifierTypes.Thumbprint;
					info.CertificateIdentifier = strThumbprint;
					// The store location is fixed to LocalMachine; only the store name comes from
					// the post.
					info.CertificateStoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
					// The posted name is matched case-insensitively against the StoreName enum
					// names, so "my" selects StoreName.My. If nothing matches,
					// CertificateStoreName keeps the value the new object started with.
					foreach (object storeObj in Enum.GetValues(typeof(System.Security.Cryptography.X509Certificates.StoreName)))
					{
						if (string.Equals(strStoreLocation, storeObj.ToString(), StringComparison.OrdinalIgnoreCase))
						{
							info.CertificateStoreName = (System.Security.Cryptography.X509Certificates.StoreName)storeObj;
						}
					}
					info.SetPassword(strPassword);

					try
					{
						// A null result and an exception both leave the stored certificate info as
						// it was and set CertificateLoadError. Only a non-null result replaces
						// SAML.ServerSigningCertificateInfo.
						if (info.LoadAsPrivateKey() == null)
						{
							CertificateLoadError = Builder.GetLanguageString("samlConf_Error_ReadingCert");
						}
						else
						{
							SAML.ServerSigningCertificateInfo = info;
						}
					}
					catch(Exception ex)
					{
						Log.WriteException("Exception reading certificate from the store for SAML setup.", ex);
						// The exception message is passed as format argument 0 into the localized
						// error text, after the full exception has been written to the log.
						CertificateLoadError = string.Format(Builder.GetLanguageString("samlConf_Error_CertEx"), ex.Message);
					}
				}
			}
		}

		private List<string> GetOVERLAPSURL()
		{
			List<string> ls = new List<string>();

			if(!string.IsNullOrWhiteSpace(SAML.ReturnUri))
			{
				ls.Add(SAML.ReturnUri);
			}

			if(Email.EmailIsEnabled() && !string.IsNullOrWhiteSpace(Email.WebsiteURL))
			{
				if (!ls.Contains(Email.WebsiteURL, StringComparer.OrdinalIgnoreCase))
				{
					ls.Add(Email.WebsiteURL);
				}
			}

			List<string> hostAddresses = WebHost.ReadHostAddressList();
			for(int i = 0; i < hostAddresses.Count; i++)
			{
				// The added scheme is written back into the hostAddresses list itself before the
				// duplicate check, so the comparison uses the full URL.
				if (!hostAddresses[i].StartsWith("http", StringComparison.OrdinalIgnoreCase))
				{
					if(WebHost.HTTPSEnabled)
					{
						hostAddresses[i] = "https://" + hostAddresses[i];
					}
					else
					{
						hostAddresses[i] = "http://" + hostAddresses[i];
					}
				}

				if(!ls.Contains(hostAddresses[i], StringComparer.OrdinalIgnoreCase))
				{
					ls.Add(hostAddresses[i]);
				}
			}

			return ls;
		}

		private void BasicSettings()
		{
			// Entity ID
			using (new FormGroup(Builder.HTMLContent))
			{
				using(Label l = new Label(Builder.HTMLContent, "saml-conf-entid"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("saml_EntityID"));
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("saml_EntityID_Desc"));
				}
				// The entity ID comes from SAML.Issuer; a null value shows as an empty required
				// field.
				using(Input i=new Input(Builder.HTMLContent, Input.InputType.text, new ComponentAttributes("saml-conf-entid", "saml-conf-entid")))
				{
					i.Required();
					i.Value = SAML.Issuer ?? "";
				}

			}

			// Host URL
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-surl"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("saml_HostURL"));
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("saml_HostURL_Desc"));
				}
				// The number of candidate URLs picks the control. With none, ReturnUri must be
				// blank, since a non-blank one is always the first entry, so the field starts with
				// ReturnUri or empty. With one, a null ReturnUri falls back to that entry. With
				// two or more, a drop-down marks the entry equal to ReturnUri, ignoring case.
				List<string> urls = GetOVERLAPSURL();
				if (urls == null || urls.Count == 0)
				{
					using (Input i = new Input(Builder.HTMLContent, Input.InputType.url, new ComponentAttributes("saml-conf-surl", "saml-conf-surl")))
					{
						i.Required();
						i.Value = SAML.ReturnUri ?? "";
					}
				}
				else if (urls.Count == 1)
				{
					using (Input i = new Input(Builder.HTMLContent, Input.InputType.url, new ComponentAttributes("saml-conf-surl", "saml-conf-surl")))
					{
						i.Required();
						i.Value = SAML.ReturnUri ?? urls[0];
					}
				}
				else
				{
					using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-surl", "saml-conf-surl")))
					{
						foreach (string item in urls)
						{
							// If ReturnUri is blank, no entry matches and no option is marked as
							// selected.
							s.AddItem(item, item, string.Compare(item, SAML.ReturnUri, true) == 0);
						}
					}
				}
			}

			// Subject Name or Thumbprint of service signing certificate
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-server-cert"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("saml_ServerCert"));
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_SelectCert_Desc"));
				}
				using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group")))
				{
					// The field is read-only and shows the subject with the thumbprint in
					// brackets, for example "CN=x (AB12)". The bare thumbprint also goes into
					// data-thumbprint. Both stay empty when no certificate info is configured or
					// it holds no Certificate.
					using (Input cert = new Input(Builder.HTMLContent, Input.InputType.text, new ComponentAttributes("saml-conf-server-cert", "saml-conf-server-cert")))
					{
						cert.ReadOnly();
						if (SAML.ServerSigningCertificateInfo != null && SAML.ServerSigningCertificateInfo.Certificate != null)
						{
							cert.Value = SAML.ServerSigningCertificateInfo.Certificate.Subject + " (" + SAML.ServerSigningCertificateInfo.Certificate.Thumbprint + ")";
							cert.Attributes.AddCustomAttribute("data-thumbprint", SAML.ServerSigningCertificateInfo.Certificate.Thumbprint);
						}
					}

					using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group-append")))
					{
						// The button has type button, so choosing a certificate does not submit
						// the form.
						using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-server-cert-browse")))
						{
							btn.Type = Button.ButtonType.button;
							btn.Style = Button.ButtonStyle.primary;
							btn.Icon = LineAwesomeIcon.FileContractSolid;
							btn.Text = Builder.GetLanguageString("button_Browse");
						}
					}
				}

				if(!string.IsNullOrWhiteSpace(CertificateLoadError))
				{
					using(new Alert(Builder.HTMLContent, BootstrapColour.primary, BootstrapColour.danger))
					{
						Builder.HTMLContent.Append(CertificateLoadError);
					}
				}
			}
		}

		/// <summary>
		/// When CanShowMetadata is false, only an explanatory paragraph is written and the field
		/// and copy button are skipped.
		/// </summary>
		private void ServerMetaLink()
		{
			if(!SAML.CanShowMetadata())
			{
				using (Paragraph p = new Paragraph(Builder.HTMLContent))
				{
					p.Append(Builder.GetLanguageString("saml_OVERLAPS_Metadata_NotEnoughInfo"));
				}
				return;
			}

			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-lmeta"))
				{
					l.Append(Builder.GetLanguageString("saml_OVERLAPS_Metadata"));
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("saml_OVERLAPS_Metadata_Desc"));
				}
				using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group")))
				{
					using (Input l = new Input(Builder.HTMLContent, Input.InputType.url, new ComponentAttributes("saml-conf-lmeta")))
					{
						l.ReadOnly();
						// With a blank ReturnUri, the read-only field stays empty and the copy
						// button below is not written, even though metadata can be shown.
						l.Value = SAML.ReturnUri.IsNullOrWhiteSpace() ? "" : SAML.SAMLMetadataPage;
					}

					if (!SAML.ReturnUri.IsNullOrWhiteSpace())
					{
						using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group-append")))
						{
							using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-lmeta-copy", null, "copy-to-clip")))
							{
								// The copy button carries the metadata page URL in
								// data-clipboard-text, the same value shown in the field.
								btn.Attributes.AddCustomAttribute("data-clipboard-text", SAML.SAMLMetadataPage);
								btn.Type = Button.ButtonType.button;
								btn.Style = Button.ButtonStyle.primary;
								btn.Icon = LineAwesomeIcon.ClipboardRegular;
								btn.Text = Builder.GetLanguageString("label_CopyToClipboard");
							}
						}
					}
				}
			}
		}

		private void OperatingModeSettings()
		{
			// Operating Mode
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-opmode"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("samlConfig_OperatingMode"));
				}
				using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-opmode", "saml-conf-opmode")))
				{
					// The operating-mode drop-down uses the same CanShowMetadata test as
					// ServerMetaLink and is disabled when it fails, so the mode cannot be changed
					// until enough configuration exists.
					if(!SAML.CanShowMetadata())
					{
						s.Disabled();
					}
					// Option values are the integer casts of SAMLOperatingMode. Each option is
					// marked selected when it equals the configured mode.
					s.AddItem((int)SAML.SAMLOperatingMode.Disabled, Builder.GetLanguageString("samlConfig_OperatingMode_Disabled"), SAML.OperatingMode == SAML.SAMLOperatingMode.Disabled);
					s.AddItem((int)SAML.SAMLOperatingMode.Optional, Builder.GetLanguageString("samlConfig_OperatingMode_Optional"), SAML.OperatingMode == SAML.SAMLOperatingMode.Optional);
					s.AddItem((int)SAML.SAMLOperatingMode.Required, Builder.GetLanguageString("samlConfig_OperatingMode_Required"), SAML.OperatingMode == SAML.SAMLOperatingMode.Required);
				}
				using(new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_OperatingMode_Desc"));
				}
			}

			// Force Authn
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-forceauthn"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("samlConfig_ForceAuthn"));
				}
				using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-forceauthn", "saml-conf-forceauthn")))
				{
					// Force authentication posts "0" or "1", and the selected option mirrors
					// SAML.ForceAuthn.
					s.AddItem(0, Builder.GetLanguageString("samlConfig_ForceAuthn_DoNotForce"), !SAML.ForceAuthn);
					s.AddItem(1, Builder.GetLanguageString("samlConfig_ForceAuthn_Force"), SAML.ForceAuthn);
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_ForceAuthn_Desc"));
				}
			}

			// IdP selection mode
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-idp-selection-mode"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("samlConfig_IdPSelectionMode"));
				}
				using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-idp-selection-mode", "saml-conf-idp-selection-mode")))
				{
					// IdP selection posts the strings "priority", "select" or "email", each
					// matched to one IdPSelectionMethodValue for the selected state.
					s.AddItem("priority", Builder.GetLanguageString("samlConfig_IdPSelectionMode_Priority"), SAML.IdPSelectionMethod == zentenix.lapsui.configuration.SAMLEntities.IdPSelectionMethodValue.Priority);
					s.AddItem("select", Builder.GetLanguageString("samlConfig_IdPSelectionMode_Selection"), SAML.IdPSelectionMethod == zentenix.lapsui.configuration.SAMLEntities.IdPSelectionMethodValue.Select);
					s.AddItem("email", Builder.GetLanguageString("samlConfig_IdPSelectionMode_Email"), SAML.IdPSelectionMethod == zentenix.lapsui.configuration.SAMLEntities.IdPSelectionMethodValue.Email);
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_IdPSelectionMode_Desc"));
				}
			}

			// Enable SLO
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-enable-slo"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("samlConfig_EnableSingleLogout"));
				}
				using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-enable-slo", "saml-conf-enable-slo")))
				{
					// Single logout posts "0" or "1", and the selected option follows
					// SingleLogoutEnabled.
					s.AddItem("0", Builder.GetLanguageString("label_Disabled"), !SAML.SingleLogoutEnabled);
					s.AddItem("1", Builder.GetLanguageString("label_Enabled"), SAML.SingleLogoutEnabled);
				}
			}

			// Debug mode
			using (new FormGroup(Builder.HTMLContent))
			{
				using (Label l = new Label(Builder.HTMLContent, "saml-conf-debug-mode"))
				{
					l.Required();
					l.Append(Builder.GetLanguageString("samlConfig_DebugMode"));
				}
				using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("saml-conf-debug-mode", "saml-conf-debug-mode")))
				{
					// Debug mode uses the same "0"/"1" pair as single logout, driven by
					// DebugModeEnabled.
					s.AddItem("0", Builder.GetLanguageString("label_Disabled"), !SAML.DebugModeEnabled);
					s.AddItem("1", Builder.GetLanguageString("label_Enabled"), SAML.DebugModeEnabled);
				}
				using (new SmallNote(Builder.HTMLContent))
				{
					Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_DebugMode_Desc"));
				}
			}
		}

		protected override void WriteBody()
		{
			// The three sections are written in a fixed order, separated by horizontal rules:
			// basic settings, metadata link, operating options.
			BasicSettings();
			Builder.HTMLContent.Append("<hr>");
			ServerMetaLink();
			Builder.HTMLContent.Append("<hr>");
			OperatingModeSettings();
		}

		#endregion
	}
}
