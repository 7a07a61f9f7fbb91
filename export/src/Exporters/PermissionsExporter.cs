/*
 * For every user returned by User.All, writes one row per container permission entry: domain,
 * name, account type, container and the read, expire and authorise rights as text. Export sets the
 * column names and XML element names before any row is written, because the first WriteRow
 * validates them when it opens the file.
 */
using System;
using System.Collections.Generic;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;

namespace export.Exporters
{
	internal class PermissionsExporter : ExporterBase
	{
		public PermissionsExporter(string filename, ExporterBase.ExportTargetType targetType = ExporterBase.ExportTargetType.CSV) : base(filename, targetType)
		{
		}

		public override void Export()
		{
			Columns = new string[] { "Domain", "Username", "User Type", "Container Name", "Distinguished Name", "Read", "Expire", "Authorise" };
			RootElementName = "Users";
			ObjectName = "User";

			var users = User.All(true, true, true);
			foreach (var user in users)
			{
				ExportUser(user);
			}
		}

		private void ExportUser(User user)
		{
			if (user == null)
				return;

			var userPerms = UserContainer.GetUserPermissions(user.UserID);

			// Users with no permission entries contribute no rows.
			if (userPerms == null || userPerms.Count <= 0)
				return;

			foreach (var aduserperm in userPerms)
			{
				List<string> arr_row = new List<string>();
                arr_row.Add(user.Domain);
                arr_row.Add(user.Username);
                // The group flag wins over the added-from-group flag; an account with neither is
                // reported as User.
                if ((user.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup)
                    arr_row.Add("Group");
                else if ((user.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AddedFromGroup) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AddedFromGroup)
                    arr_row.Add("Member");
                else
                    arr_row.Add("User");
                arr_row.Add(aduserperm.Name);
                arr_row.Add(aduserperm.DistinguishedName);
                // Full read rights take precedence, so an entry holding both ReadPasswords and
                // ReadPasswordWithAuthorisation shows Yes; expire rights follow the same order
                // below.
                if ((aduserperm.UserPermission & ContainerPermission.ReadPasswords) == ContainerPermission.ReadPasswords)
                    arr_row.Add("Yes");
                else if ((aduserperm.UserPermission & ContainerPermission.ReadPasswordWithAuthorisation) == ContainerPermission.ReadPasswordWithAuthorisation)
                    arr_row.Add("With Authorisation");
                else
                    arr_row.Add("No");
                if ((aduserperm.UserPermission & ContainerPermission.ExpirePasswords) == ContainerPermission.ExpirePasswords)
                    arr_row.Add("Yes");
                else if ((aduserperm.UserPermission & ContainerPermission.ExpirePasswordWithAuthorisation) == ContainerPermission.ExpirePasswordWithAuthorisation)
                    arr_row.Add("With Authorisation");
                else
                    arr_row.Add("No");
                if ((aduserperm.UserPermission & ContainerPermission.AuthoriseRequests) == ContainerPermission.AuthoriseRequests)
                    arr_row.Add("Yes");
                else
                    arr_row.Add("No");

                // The eight values line up with the eight Columns, which WriteRow checks for JSON
                // and XML.
                object[] arr_row2 = arr_row.ToArray();
                WriteRow(arr_row2);
			}
		}
	}
}
