/*
 * Exports self-service user entries through the base exporter, by default as CSV. Export first
 * sets the column headers and the root and per-object names, then fetches all entries and hands
 * each one to ExportUser. ExportUser builds a six-value row in header order and passes it to
 * WriteRow.
 */
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace export.Exporters
{
    class SelfServiceExporter: ExporterBase
    {
        public SelfServiceExporter(string filename, ExportTargetType targetType = ExportTargetType.CSV) : base(filename, targetType)
        {
            
        }

        public override void Export()
        {
            // The headers are set before any row is written, and every row built in ExportUser
            // must keep this order and count.
            Columns = new string[]
            {
                "Domain",
                "Username",
                "User Type",
                "Hostname",
                "Device GUID",
                "Container Distinguished Name"
            };
            RootElementName = "SelfServiceUsers";
            ObjectName = "SelfServiceUser";

            // ToArray loads every entry before the first row is written.
            SelfService.SelfServiceWithUser[] users = SelfService.GetSelfServiceUsers(false, false).ToArray();
            foreach (SelfService.SelfServiceWithUser user in users)
            {
                ExportUser(user);
            }
        }

        private void ExportUser(SelfService.SelfServiceWithUser user)
        {
            // A null entry is skipped and produces no row.
            if (user == null)
            {
                return;
            }
            List<string> columns = new List<string>();
            columns.Add(user.Domain);
            columns.Add(user.Username);
            // Any entry whose settings include IsGroup is reported as "Group",
            // even with other flags set. All others are "User".
            if ((user.UserSettings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup)
            {
                columns.Add("Group");
            }
            else
            {
                columns.Add("User");
            }
            columns.Add(user.Hostname);
            columns.Add(user.GUID);
            columns.Add(user.ContainerDistinguishedName);
            // WriteRow takes object values, so the collected strings are placed in a new object
            // array.
            object[] values = columns.ToArray();
            WriteRow(values);
        }
    }
}
