/*
 * Creates the SQLite view v_UserContainer. The view lists, for each user, every container they
 * hold permissions on, with one row per grant. Type is 'e' for a grant made to the user directly
 * and 'i' for a grant made to a group they belong to.
 */
using System;
using System.Data.SQLite;

using zentenix.log;
using zentenix.system;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Views {
    //  Change Log:
    //  -----------
    //  Version 100: Initial version.

    [DatabaseAttr(100, 5, "v_UserContainer", DatabaseAttr.DatabaseObjectType.View)]
    class ViewUserContainer : IDatabaseTable {

        public void CreateTable(SQLiteConnection connection) {
            using (SQLiteCommand command = new SQLiteCommand(connection)) {
                // The first SELECT takes UserContainer rows keyed by the user's own UserID. The
                // second SELECT goes from the user to their groups in UserGroup, then takes the
                // UserContainer rows stored under each group's ID, and reports them under the
                // member's UserID and GUID. UNION ALL keeps duplicates, so a user granted one
                // container directly and through two groups gets three rows.
                command.CommandText = $"CREATE VIEW IF NOT EXISTS v_UserContainer (UserID, UserGUID, ContainerID, ContainerGUID, UserPermissions, Type) AS " +
                                      $"SELECT User.UserID, User.GUID, userConExp.ContainerID, conExp.GUID, userConExp.UserPermissions, 'e' FROM User " +
                                      $"JOIN UserContainer AS userConExp ON userConExp.UserID = User.UserID " +
                                      $"JOIN ADContainer AS conExp ON ConExp.ContainerID = userConExp.ContainerID " +
                                      $"UNION ALL " +
                                      $"SELECT User.UserID, User.GUID, userConImp.ContainerID, conImp.GUID, userConImp.UserPermissions, 'i' FROM User " +
                                      $"JOIN UserGroup AS userGroupImp ON userGroupImp.UserID = User.UserID " +
                                      $"JOIN UserContainer AS userConImp ON userConImp.UserID = userGroupImp.GroupID " + 
                                      $"JOIN ADContainer AS conImp ON conImp.ContainerID = userConImp.ContainerID";
                // IF NOT EXISTS makes a repeat call a no-op, so an existing view is left as it is.
                command.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion) {
            // Does nothing for any pair of versions, so an existing view keeps the definition it
            // was created with.
            return;
        }

    }
}
