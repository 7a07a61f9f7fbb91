/*
 * Renders one selectable list-group entry for a user or group: a hidden "eum-u[]" input holding
 * its UserID, so a form posts all entries as an array, an icon chosen by IsGroup, the HTML-encoded
 * username, and an empty span for the check mark.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system.ExtensionMethods;
using System;

namespace zentenix.lapsui.service.SpecComponents
{
	class UserListItem : Anchor
	{
		public long UserID { get; set; }
		public string Username { get; set; }
		public bool IsGroup { get; set; }

		/// <summary>
		/// Tooltip words read in SetProperties, so a change takes effect only if made before it
		/// runs.
		/// </summary>
		public string GroupLabel = "Group";
		public string UserLabel = "User";

		/// <summary>
		/// The three values are copied out of the user here, so later changes to that User object
		/// do not affect the item.
		/// </summary>
		public UserListItem(User user, ComponentAttributes attributes = null) : base(null, attributes) {
			this.UserID = user.UserID;
			this.Username = user.Username;
			// Settings bit 0x1 marks a group; it picks both the tooltip and the USERS versus USER
			// icon.
			this.IsGroup = (((int)user.Settings & 0x00000001) == 0x00000001);
		}

		protected override void SetProperties() {
			this.Attributes.AddClass("list-group-item list-group-item-action checked");
			this.Title = IsGroup ? GroupLabel : UserLabel;
			base.SetProperties();
		}

		protected override void PostInitialise() {
			base.PostInitialise();
			using(Span spanUsernameIcon = new Span(this.internalStringBuilder, null)) {
				spanUsernameIcon.Initialise();

				using(Input geUserInput = new Input(this.internalStringBuilder, Input.InputType.Hidden, new ComponentAttributes() { NAME = "eum-u[]" })) {
					geUserInput.Value = this.UserID.ToString();
				}

				if(this.IsGroup) {
					this.internalStringBuilder.Append(LineAwesome.ToItalic(LineAwesomeIcon.USERS_SOLID));
				}
				else {
					this.internalStringBuilder.Append(LineAwesome.ToItalic(LineAwesomeIcon.USER_SOLID));
				}

				using(Span spanUsername = new Span(this.internalStringBuilder, new ComponentAttributes() { Class = { "ml-2" } })) {
					spanUsername.Append(this.Username?.HTMLEncode());
				}
			}

			using(Span spanCheck = new Span(this.internalStringBuilder, new ComponentAttributes() { Class = { "la check-container" } })) {
				//spanCheck has the CSS to display the container check icon
			}
		}
	}
}
