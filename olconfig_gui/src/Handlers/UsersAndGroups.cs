/*
 * Connects the users-and-groups grid and its detail panel to a UserManagement instance. Refresh
 * loads every returned user into a grid row that carries its UserInfo in Tag. Selecting a row
 * copies that record into the panel, which becomes the shared selectedUser for remove and
 * disable-two-factor. Save validates the panel and sends "domain/username" to AddUser, then
 * reloads. ClearCurrentUser resets the panel to the machine's domain with the panel disabled.
 */
using zentenix.lapsui.service.Utilities;
using static zentenix.lapsui.service.Utilities.UserManagement;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class UsersAndGroups : BaseConfigHandler
    {
        private readonly UserManagement userManager = new UserManagement();
        /// <summary>
        /// Set from the first selected row's Tag; null when no row is selected or the Tag isn't a
        /// UserInfo.
        /// </summary>
        private UserInfo selectedUser = null;
        private readonly string computerDomainName;

        public UsersAndGroups(frmOLConfig configForm) : base(configForm)
        {
            // Read once at construction; ClearCurrentUser puts it in the domain box as the default
            // for new entries.
            this.computerDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        public override void RegisterEventHandlers()
        {
            this.ConfigForm.dgvUsersAndGroups.SelectionChanged += this.DgvUsersAndGroups_SelectionChanged;
            this.ConfigForm.btnAddUser.Click += this.BtnAddUser_Click;
            this.ConfigForm.btnRemoveUser.Click += this.BtnRemoveUser_Click;
            this.ConfigForm.btnDisableTFA.Click += this.BtnDisableTFA_Click;
            this.ConfigForm.btnUserSave.Click += this.BtnUserSave_Click;
        }

        /// <summary>
        /// Mirrors the RegisterEventHandlers list so each subscription is removed; leaving one
        /// attached would make that handler run twice after a later register.
        /// </summary>
        public override void UnRegisterEventHandlers()
        {
            this.ConfigForm.dgvUsersAndGroups.SelectionChanged -= this.DgvUsersAndGroups_SelectionChanged;
            this.ConfigForm.btnAddUser.Click -= this.BtnAddUser_Click;
            this.ConfigForm.btnRemoveUser.Click -= this.BtnRemoveUser_Click;
            this.ConfigForm.btnDisableTFA.Click -= this.BtnDisableTFA_Click;
            this.ConfigForm.btnUserSave.Click -= this.BtnUserSave_Click;
        }

        public override void Refresh()
        {
            // The catch below doesn't rethrow, so HidePleaseWait at the end runs after either a
            // load or an error dialog.
            this.ShowPleaseWait("Loading user information...");

            // Try to get user data.
            try
            {
                IReadOnlyList<UserInfo> users = this.userManager.GetUserDetails();
                // Rows are cleared only after GetUserDetails returns, so a throwing call leaves
                // the old rows shown; a null list leaves the grid empty.
                this.ConfigForm.dgvUsersAndGroups.Rows.Clear();
                if (users != null)
                {
                    foreach (UserInfo user in users)
                    {
                        // The Tag keeps the full record so the selection handler can read it back
                        // without parsing the display text.
                        DataGridViewRow row = new DataGridViewRow()
                        {
                            Tag = user
                        };

                        // Cells follow the column order name, group flag, admin flag, and each
                        // flag shows the "check" or "blank" image from the form's icon list.
                        row.Cells.AddRange(new DataGridViewCell[]
                        {
                            new DataGridViewTextBoxCell()
                            {
                                // Domain "CORP" and Username "alice" display as "CORP/alice", the
                                // same form the save handler passes to AddUser.
                                Value = user.Domain + "/" + user.Username
                            },
                            new DataGridViewImageCell()
                            {
                                Value = user.IsGroup ? this.ConfigForm.ilIcons.Images["check"] : this.ConfigForm.ilIcons.Images["blank"]
                            },
                            new DataGridViewImageCell()
                            {
                                Value = user.IsAdmin ? this.ConfigForm.ilIcons.Images["check"] : this.ConfigForm.ilIcons.Images["blank"]
                            }
                        });
                        this.ConfigForm.dgvUsersAndGroups.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred getting the user list: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The panel is reset only when nothing is selected, so a selection that survives the
            // reload keeps its panel values.
            if (this.selectedUser == null)
            {
                this.ClearCurrentUser();
            }

            this.HidePleaseWait();
        }

        private void DgvUsersAndGroups_SelectionChanged(object sender, EventArgs e)
        {
            if (this.ConfigForm.dgvUsersAndGroups.SelectedRows.Count == 0)
            {
                this.selectedUser = null;
                return;
            }

            // A row whose Tag isn't a UserInfo yields null here, and the panel is then left as it
            // was.
            this.selectedUser = this.ConfigForm.dgvUsersAndGroups.SelectedRows[0].Tag as UserInfo;
            if (this.selectedUser == null)
            {
                return;
            }

            // Clearing first disables every action button, so only the controls re-enabled below
            // become active; the two-factor box is filled but never enabled, so it only shows
            // status.
            this.ClearCurrentUser();
            this.ConfigForm.gbUserInfo.Enabled = true;
            this.ConfigForm.tbUserDomain.Text = this.selectedUser.Domain;
            this.ConfigForm.tbUsername.Text = this.selectedUser.Username;
            this.ConfigForm.cbAdmin.Checked = this.selectedUser.IsAdmin;
            this.ConfigForm.cbTFA.Checked = this.selectedUser.TwoFactorEnabled;
            this.ConfigForm.tbUserDomain.Enabled = true;
            this.ConfigForm.tbUsername.Enabled = true;
            this.ConfigForm.cbAdmin.Enabled = true;
            // Disabling two-factor is only offered when it is currently on.
            if (this.selectedUser.TwoFactorEnabled)
            {
                this.ConfigForm.btnDisableTFA.Enabled = true;
            }
            this.ConfigForm.btnUserSave.Enabled = true;
            this.ConfigForm.btnRemoveUser.Enabled = true;
        }

        private void BtnAddUser_Click(object sender, EventArgs e)
        {
            // selectedUser is not changed here, but the clear disables the remove and
            // disable-two-factor buttons, so neither can act on it.
            this.ClearCurrentUser();
            this.ConfigForm.gbUserInfo.Enabled = true;
            this.ConfigForm.tbUserDomain.Enabled = true;
            this.ConfigForm.tbUsername.Enabled = true;
            this.ConfigForm.cbAdmin.Enabled = true;
            this.ConfigForm.btnUserSave.Enabled = true;
        }

        private void BtnRemoveUser_Click(object sender, EventArgs e)
        {
            // A UserID of 0 is treated as having nothing stored to remove.
            if (this.selectedUser == null || this.selectedUser.UserID == 0)
            {
                return;
            }

            if (MessageBox.Show("Are you sure you want to remove the " + (this.selectedUser.IsGroup ? "group" : "user") + " " + this.selectedUser.Username + "?", "Remove User/Group", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Re-enabled only on failure; on success the reload with no selection runs
            // ClearCurrentUser, which keeps it disabled.
            this.ConfigForm.btnRemoveUser.Enabled = false;

            if (!this.userManager.RemoveUser(this.selectedUser.UserID))
            {
                MessageBox.Show("The selected user/group could not be removed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.ConfigForm.btnRemoveUser.Enabled = true;
                return;
            }

            // Refresh the display.
            this.selectedUser = null;
            // selectedUser was cleared just before, so this reload also resets the panel.
            this.Refresh();
        }

        private void BtnUserSave_Click(object sender, EventArgs e)
        {
            try
            {
                // The finally block re-enables the button on every exit, including the validation
                // returns and exceptions.
                this.ConfigForm.btnUserSave.Enabled = false;

                // Is the domain name valid?
                if (string.IsNullOrWhiteSpace(this.ConfigForm.tbUserDomain.Text))
                {
                    MessageBox.Show("You must enter a valid domain name.", "Invalid Domain", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(this.ConfigForm.tbUsername.Text))
                {
                    MessageBox.Show("You must enter a valid username.", "Invalid Username", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // New and existing entries both go through AddUser with the combined
                // "domain/username" name and the admin box's state.
                if (!this.userManager.AddUser(this.ConfigForm.tbUserDomain.Text + "/" + this.ConfigForm.tbUsername.Text, this.ConfigForm.cbAdmin.Checked, true))
                {
                    MessageBox.Show("Failed to save user. Please try again.", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                this.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save user: " + ex.Message, "Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.ConfigForm.btnUserSave.Enabled = true;
            }
        }

        private void BtnDisableTFA_Click(object sender, EventArgs e)
        {
            if (this.selectedUser == null)
            {
                return;
            }
            // On success only the check box changes; the button stays enabled until the selection
            // changes or the panel is cleared.
            if (!this.userManager.DisableTwoFactor(this.selectedUser.UserID))
            {
                MessageBox.Show("Failed to disable Two Factor Authentication on the selected user account.", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            this.ConfigForm.cbTFA.Checked = false;
        }

        private void ClearCurrentUser()
        {
            // Disabling the group box disables its child controls, so callers must re-enable the
            // group box and the fields they need.
            this.ConfigForm.gbUserInfo.Enabled = false;
            this.ConfigForm.tbUserDomain.Text = this.computerDomainName;
            this.ConfigForm.tbUsername.Text = "";
            this.ConfigForm.cbAdmin.Checked = false;
            this.ConfigForm.cbTFA.Checked = false;
            this.ConfigForm.btnDisableTFA.Enabled = false;
            this.ConfigForm.btnUserSave.Enabled = false;
            this.ConfigForm.btnRemoveUser.Enabled = false;
        }
    }
}
