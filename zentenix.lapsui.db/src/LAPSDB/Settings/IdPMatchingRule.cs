/*
 * Stores an ordered list of regular-expression patterns, each tied to an IdP identifier, in the
 * IdPMatchingRule SQLite table. AddOrUpdateRules replaces the stored set with a given list in
 * three steps: mark all rows, upsert each rule, then sweep the rows still marked. Each rule's list
 * position is kept as its order, and GetRules reads the patterns back in that order.
 */
using System;
using System.Collections.Generic;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Settings
{
    [DatabaseAttr(1, 1)]
    public class IdPMatchingRule : IDatabaseTable
    {
        public string RegexPattern { get; set; }
        public string IdPID { get; set; }

        public void CreateTable(System.Data.SQLite.SQLiteConnection connection)
        {
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                // RegexPattern is unique, so it serves as the conflict key for the upsert below.
                // OrderNumber keeps the list position, and Flags is a marker that AddOrUpdateRules
                // sets to 1 on rows due for deletion.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS IdPMatchingRule (" +
                    "RuleID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "RegexPattern VARCHAR(2000) NOT NULL, " +
                    "IdPID VARCHAR(64) NOT NULL, " +
                    "OrderNumber INTEGER NOT NULL, " +
                    "Flags INTEGER NOT NULL DEFAULT(0), " +
                    "UNIQUE (RegexPattern) " +
                    "); " +
                    "CREATE INDEX idx_idprule_regex ON IdPMatchingRule(RegexPattern); " +
                    "CREATE INDEX idx_idprule_idpid ON IdPMatchingRule(IdPID); "
                    ;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Both version arguments are ignored, because this table has no upgrade steps.
        /// </summary>
        public void UpdateTable(System.Data.SQLite.SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }

        /// <summary>
        /// Makes the table hold exactly the given rules. For example, with stored patterns A and B
        /// and a list [B, C], B gets order 0, C is inserted with order 1, and A is deleted. An
        /// empty list deletes every row. A pattern repeated in the list ends with the IdP and order
        /// of its last occurrence, because later upserts overwrite earlier ones.
        /// </summary>
        public static void AddOrUpdateRules(List<IdPMatchingRule> rules)
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            {
                using (var cMark = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    // Marks every existing row as stale before the upserts, so any row that no
                    // upsert below touches keeps Flags = 1.
                    cMark.CommandText = "UPDATE IdPMatchingRule SET Flags = 1;";
                    cMark.ExecuteNonQuery();
                }

                int order = 0;
                foreach (var rule in rules)
                {
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                    {
                        // The upsert resets Flags to 0 through excluded.Flags, which clears the
                        // stale mark on patterns still present in the list.
                        cmd.CommandText = "INSERT INTO IdPMatchingRule (RegexPattern, IdPID, OrderNumber, Flags) " +
                            "VALUES ($regexPattern, $ipdId, $orderNum, 0) " +
                            "ON CONFLICT (RegexPattern) DO UPDATE SET IdPID = excluded.IdPID, OrderNumber = excluded.OrderNumber, Flags = excluded.Flags";
                        cmd.Parameters.AddWithValue("$regexPattern", rule.RegexPattern);
                        cmd.Parameters.AddWithValue("$ipdId", rule.IdPID);
                        cmd.Parameters.AddWithValue("$orderNum", order);
                        cmd.ExecuteNonQuery();

                        ++order;
                    }
                }

                using (var cMark = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    // Removes the rows whose patterns were absent from the list.
                    cMark.CommandText = "DELETE FROM IdPMatchingRule WHERE Flags = 1;";
                    cMark.ExecuteNonQuery();
                }
            }
        }

        public static List<IdPMatchingRule> GetRules()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                // Only the pattern and IdP are loaded; the rule order survives only as position in
                // the returned list, ascending by OrderNumber.
                cmd.CommandText = "SELECT RegexPattern, IdPID " +
                                  "FROM IdPMatchingRule ORDER BY OrderNumber ASC";

                using (var rdr = cmd.ExecuteReader())
                {
                    var results = new List<IdPMatchingRule>();

                    while (rdr.Read())
                    {
                        results.Add(new IdPMatchingRule()
                        {
                            RegexPattern = rdr.SafeGetString(0),
                            IdPID = rdr.SafeGetString(1)
                        });
                    }

                    return results;
                }
            }
        }
    }
}
