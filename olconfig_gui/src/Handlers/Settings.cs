/*
 * Shows the program's system settings in an editable grid and writes each edit back through
 * SystemSettings. Refresh rebuilds every row. It picks a cell kind and a text format from the
 * setting's value type, and stores that type in the value cell's Tag. CellValueChanged later reads
 * that Tag to decide how to parse the edited text and which SetValue overload to call. Binary
 * values can't be edited, only cleared through a button cell. A text box hides rows whose category
 * and key don't match.
 */
using zentenix.lapsui.db.common.Settings;
using zentenix.log;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class Settings : BaseConfigHandler
    {

        /// <summary>
        /// Guards CellValueChanged so that values written into cells while the grid is being filled
        /// are not saved back as if the user had typed them.
        /// </summary>
        private bool _populatingData;

        public Settings(frmOLConfig configForm) : base(configForm)
        {

        }

        /// <summary>
        /// RegisterEventHandlers and UnRegisterEventHandlers must attach and detach the same four
        /// handlers, or a handler could fire twice or stay attached.
        /// </summary>
        public override void RegisterEventHandlers()
        {

            ConfigForm.dgvSettings.CellValueChanged += DgvSettings_CellValueChanged;
            ConfigForm.dgvSettings.CurrentCellDirtyStateChanged += DgvSettings_CurrentCellDirtyStateChanged;
            ConfigForm.dgvSettings.CellContentClick += DgvSettings_CellContentClick;
            ConfigForm.tbFilter.KeyUp += TbFilter_KeyUp;

        }

        public override void UnRegisterEventHandlers()
        {

            ConfigForm.dgvSettings.CellValueChanged -= DgvSettings_CellValueChanged;
            ConfigForm.dgvSettings.CurrentCellDirtyStateChanged -= DgvSettings_CurrentCellDirtyStateChanged;
            ConfigForm.dgvSettings.CellContentClick -= DgvSettings_CellContentClick;
            ConfigForm.tbFilter.KeyUp -= TbFilter_KeyUp;

        }

        public override void Refresh()
        {

            // Raised before any row is touched, because each cell Value assignment below raises
            // CellValueChanged.
            _populatingData = true;

            ConfigForm.dgvSettings.Rows.Clear();

            var settings = SystemSettings.GetCurrentSettings();

            foreach (var setting in settings)
            {

                // Skip "Unknown".
                if (setting.VarType == SystemSettings.SettingVarType.Undeclared) { continue; }

                // Add to grid.
                int idx = ConfigForm.dgvSettings.Rows.Add();

                ConfigForm.dgvSettings.Rows[idx].Cells["colCategory"].Value = setting.Category;
                ConfigForm.dgvSettings.Rows[idx].Cells["colKey"].Value = setting.Key;
                // The type is boxed as a short on purpose. CellValueChanged unboxes it with
                // (short) before converting to SettingVarType, and unboxing needs the exact boxed
                // type.
                ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Tag = (short)setting.VarType;

                if (setting.VarType == SystemSettings.SettingVarType.String || setting.VarType == SystemSettings.SettingVarType.Array)
                {

                    // String.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Value = setting.StringData;

                    ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = setting.StringDefault;

                }
                else if (setting.VarType == SystemSettings.SettingVarType.ByteArray)
                {

                    // Binary.
                    if (String.IsNullOrWhiteSpace(setting.StringData))
                    {
                        // An unset binary value becomes read-only text. It keeps the short type
                        // Tag set above.
                        ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Value = "Value Not Set";
                        ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].ReadOnly = true;
                        ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = setting.StringDefault;
                    }
                    else
                    {
                        // Swapping in a new cell discards the Tag set above. The button's Tag
                        // instead carries "category|key", which CellContentClick splits to know
                        // which setting to clear.
                        ConfigForm.dgvSettings.Rows[idx].Cells["colValue"] = new DataGridViewButtonCell();
                        var btn = ConfigForm.dgvSettings.Rows[idx].Cells["colValue"] as DataGridViewButtonCell;
                        btn.Value = "Value Set (Click to Clear)";
                        btn.Tag = setting.Category + "|" + setting.Key;
                        ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = setting.StringDefault;
                    }

                }
                else if (setting.VarType == SystemSettings.SettingVarType.Boolean)
                {

                    // Boolean.
                    var valueBool = false;
                    if (setting.IntegerData.HasValue)
                    {
                        // Only exactly 1 counts as true. 0, any other number or a missing value
                        // shows False.
                        if (setting.IntegerData.Value == 1) { valueBool = true; }
                    }

                    var defaultBool = false;
                    if (setting.IntegerDefault.HasValue)
                    {
                        if (setting.IntegerDefault.Value == 1) { defaultBool = true; }
                    }

                    // The new combo cell starts without a Tag, so the value type is stored on it
                    // again. The item texts "True" and "False" are what CellValueChanged compares
                    // against, ignoring case.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colValue"] = new DataGridViewComboBoxCell();
                    var cb = ConfigForm.dgvSettings.Rows[idx].Cells["colValue"] as DataGridViewComboBoxCell;
                    cb.Items.Add("False");
                    cb.Items.Add("True");
                    cb.Value = valueBool ? "True" : "False";
                    cb.Tag = (short)setting.VarType;

                    ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = defaultBool ? "True" : "False";

                }
                else if (setting.VarType == SystemSettings.SettingVarType.DateTime)
                {

                    // Datetime.
                    var valueDateTime = DateTime.MinValue;
                    // IntegerData holds ticks. A value that is zero, negative or missing leaves
                    // DateTime.MinValue, which under en-US displays as 1/1/0001 12:00:00 AM.
                    if (setting.IntegerData.HasValue)
                    {
                        if (setting.IntegerData.Value > 0) { valueDateTime = new DateTime(setting.IntegerData.Value); }
                    }

                    var defaultDateTime = DateTime.MinValue;
                    if (setting.IntegerDefault.HasValue)
                    {
                        if (setting.IntegerDefault.Value > 0) { defaultDateTime = new DateTime(setting.IntegerDefault.Value); }
                    }

                    // Value and default use the same culture pattern that CellValueChanged parses
                    // with, so the displayed text can be parsed back. Sub-second ticks are not
                    // part of the pattern and are not shown.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Value = valueDateTime.ToString(getSystemDateTimeFormat());
                    ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = defaultDateTime.ToString(getSystemDateTimeFormat());

                }
                else if (setting.VarType == SystemSettings.SettingVarType.Int16 || setting.VarType == SystemSettings.SettingVarType.Int32 || setting.VarType == SystemSettings.SettingVarType.Int64)
                {

                    // Numeric. Held as text: Mono parses an edit into the cell's current value type,
                    // and CellValueChanged reads the edit as a string.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Value = setting.IntegerData?.ToString();
                    // The default is put in as the raw nullable number, not as text.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = setting.IntegerDefault;

                }
                else
                {
                    // Unknown.
                    ConfigForm.dgvSettings.Rows[idx].Cells["colValue"].Value = "(Unknown)";
                    ConfigForm.dgvSettings.Rows[idx].Cells["colDefault"].Value = "(Unknown)";
                }

            }

            _populatingData = false;

        }

        /// <summary>
        /// Joins the culture's short date and long time patterns. Under en-US, "M/d/yyyy" and
        /// "h:mm:ss tt" give "M/d/yyyy h:mm:ss tt". Display and parsing both call this, so they
        /// stay matched.
        /// </summary>
        private string getSystemDateTimeFormat()
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
        }

        private void DgvSettings_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {

            try
            {

                // A combo box edit otherwise commits only when the cell loses focus. Committing as
                // soon as it turns dirty makes CellValueChanged fire, and save, on the selection
                // itself. Text cells still commit the usual way.
                if (ConfigForm.dgvSettings.IsCurrentCellDirty && ConfigForm.dgvSettings.CurrentCell is DataGridViewComboBoxCell)
                {
                    ConfigForm.dgvSettings.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }

            }
            catch (Exception ex)
            {
                // Failures here are only logged, so a bad commit doesn't stop the form.
                Log.WriteException("Exception handling DGV state change.", ex);
            }

        }

        private void DgvSettings_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {

            // Edits raised by Refresh itself are ignored.
            if (_populatingData) { return; }

            // For some reason this happens during population even though I suppress it.  ¯\_(ツ)_/¯
            if (ConfigForm.dgvSettings.Columns[e.ColumnIndex] == null) { return; }

            // Only care about the value column.
            if (ConfigForm.dgvSettings.Columns[e.ColumnIndex].Name != "colValue")
            {
                Log.Write("Non-value column changed.");
                return;
            }

            // The Tag must hold the short type set by Refresh. A cell without one, such as the
            // text cell put in after a binary value is cleared, is skipped.
            var valueCell = ConfigForm.dgvSettings.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (valueCell == null || valueCell.Tag == null)
            {
                Log.Write("Null tag in cell {0}x{1}.", default(LogCat), e.ColumnIndex, e.RowIndex);
                return;
            }

            var category = ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colCategory"].Value as string;
            var key = ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colKey"].Value as string;

            // Fixed columns.
            var valueStr = valueCell.Value as string;
            // This unboxes the short stored by Refresh.
            var varType = (SystemSettings.SettingVarType)(short)valueCell.Tag;

            if (String.IsNullOrWhiteSpace(category) || String.IsNullOrWhiteSpace(key))
            {
                Log.Write("No category or key.");
                return;
            }

            // A cleared cell yields null, which is treated as an empty string. String and Array
            // settings then save "", while the other branches skip blank input.
            if (valueStr == null) { valueStr = ""; }

            // Update in database
            if (varType == SystemSettings.SettingVarType.Undeclared || varType == SystemSettings.SettingVarType.ByteArray)
            {
                MessageBox.Show("This field cannot be edited.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (varType == SystemSettings.SettingVarType.String || varType == SystemSettings.SettingVarType.Array)
            {
                // Array settings are saved as plain text, just as Refresh shows them.
                SystemSettings.SetValue(category, key, valueStr);
                return;
            }
            else if (varType == SystemSettings.SettingVarType.Boolean)
            {
                // Boolean - Dropdown
                var valueBool = String.Compare(valueStr, "True", true) == 0;
                // Any text other than "True", in any case, saves false.
                SystemSettings.SetValue(category, key, valueBool);
                return;
            }
            else if (varType == SystemSettings.SettingVarType.DateTime)
            {

                // Skip blank.
                if (String.IsNullOrWhiteSpace(valueStr)) { return; }

                // Attempt to parse datetime value
                var format = getSystemDateTimeFormat();
                var culture = CultureInfo.CurrentCulture;

                // Text that doesn't match the pattern exactly is dropped without a message. The
                // cell keeps the typed text but nothing is saved.
                if (!DateTime.TryParseExact(valueStr, format, culture, DateTimeStyles.None, out DateTime valueDT)) { return; }

                SystemSettings.SetValue(category, key, valueDT);
                return;
            }
            else
            {
                // Skip blank.
                if (String.IsNullOrWhiteSpace(valueStr)) { return; }

                // Attempt to parse int
                long valueInt = Int64.MinValue;
                // Int16, Int32 and Int64 settings are all parsed as Int64 and saved through the
                // long SetValue overload.
                if (!Int64.TryParse(valueStr, out valueInt))
                {
                    MessageBox.Show("The value for this field must be an integer.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                SystemSettings.SetValue(category, key, valueInt);
                return;
            }

        }

        private void TbFilter_KeyUp(object sender, KeyEventArgs e)
        {

            var filter = ConfigForm.tbFilter.Text;
            if (!String.IsNullOrWhiteSpace(filter))
            {
                // Keeps only ASCII letters, lowercased. For example, "Log Level" becomes
                // "loglevel". A filter made only of digits or symbols becomes empty and shows
                // every row.
                filter = Regex.Replace(filter, "[^a-zA-Z]", String.Empty).ToLowerInvariant();
            }

            foreach (DataGridViewRow row in ConfigForm.dgvSettings.Rows)
            {

                if (String.IsNullOrWhiteSpace(filter))
                {
                    row.Visible = true;
                }
                else if (row.Cells["colCategory"].Value.ToString().ToLowerInvariant().Contains(filter))
                {
                    row.Visible = true;
                }
                else if (row.Cells["colKey"].Value.ToString().ToLowerInvariant().Contains(filter))
                {
                    row.Visible = true;
                }
                else
                {
                    // Only rows matching neither column are hidden.
                    row.Visible = false;
                }

            }

        }

        private void DgvSettings_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

            // Handle column header clicks.
            if (e.RowIndex < 0) { return; }

            // Only button cells react. These exist only for binary settings that have a value.
            if (ConfigForm.dgvSettings[e.ColumnIndex, e.RowIndex] is DataGridViewButtonCell)
            {

                var tag = ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colValue"].Tag as string;
                if (String.IsNullOrWhiteSpace(tag)) { return; }
                if (!tag.Contains("|")) { return; }

                // Splits at the first "|". "Auth|Key" gives category "Auth" and key "Key", and any
                // later "|" stays in the key.
                var separatorIndex = tag.IndexOf("|");
                var category = tag.Substring(0, separatorIndex);
                var key = tag.Substring(separatorIndex + 1);

                if (SystemSettings.ClearValue(category, key))
                {
                    // The button is swapped for read-only text, matching how Refresh shows an
                    // unset binary value, only when ClearValue reports success. The new cell has
                    // no Tag, so the CellValueChanged raised by setting its Value stops at the
                    // null-Tag check.
                    ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colValue"] = new DataGridViewTextBoxCell();
                    ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colValue"].Value = "Value Not Set";
                    ConfigForm.dgvSettings.Rows[e.RowIndex].Cells["colValue"].ReadOnly = true;
                }
            }

        }

    }
}
