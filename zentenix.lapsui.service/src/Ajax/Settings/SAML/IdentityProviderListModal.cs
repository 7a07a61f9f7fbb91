/*
 * Shows a modal, open only to users with the EditSettings flag, that offers an insert button and
 * an empty "idplist" container. The server writes no entries into that container.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.resourcemanager;
using System;

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
	[DResourceAttr("saml-idp-list-modal.html", 1, 1)]
	class IdentityProviderListModal : DynamicBootstrapWindowEx
	{
		public IdentityProviderListModal() : base("modal-saml-idp-list", true)
		{
			// The body is not wrapped in a form. The insert button below has type button, so
			// opening this modal never submits anything by itself.
			base.FormWrapper = false;
		}

		#region Overrides

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("samlConfig_IdPList_Modal_Title");
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
			{
				return false;
			}

			// The base check is not enough: a user who passes it but lacks EditSettings is still
			// refused.
			if (!UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSettings))
			{
				return false;
			}

			return true;
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			Button btn = new Button(null, new ComponentAttributes("btn-insert-idp", "btn-insert-idp"))
			{
				Type = Button.ButtonType.button,
				Text = Builder.GetLanguageString("samlConfig_IdPList_Insert"),
				Style = Button.ButtonStyle.primary,
				Icon = LineAwesomeIcon.PlusCircleSolid,
			};
			// The insert button takes the osaccept slot, not the acceptbutton slot that the other
			// modals fill with a submit button.
			SetButton(ButtonSlot.osaccept, btn);
		}

		protected override void WriteBody()
		{
			using (new Div(Builder.HTMLContent, new ComponentAttributes("idplist", null, "idplist")))
			{

			}
		}

		#endregion
	}
}
