/*
 * Marks a class as a database table or view that the schema check finds by reflection. It carries
 * the schema version the class expects, its place in creation order, an optional name that
 * overrides the class name, and whether it is a table or a view.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Linq.Expressions;
using System.Security.Cryptography;
using zentenix.lapsui.db.common.SQLRepo;
using zentenix.log;

namespace zentenix.lapsui.db.common
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class DatabaseAttr : Attribute
    {
        public enum DatabaseObjectType
        {
            Table,
            View
        }

        /// <summary>
        /// Compared during the schema check with the version stored for this object; a larger value
        /// here triggers an upgrade.
        /// </summary>
        public int Version { get; set; }
        public int Order { get; set; }
        public string TableName { get; set; } = null;
        public DatabaseObjectType ObjectType { get; set; } = DatabaseObjectType.Table;

        public DatabaseAttr(int Version, int Order = 0)
        {
            this.Version = Version;
            this.Order = Order;
        }

        public DatabaseAttr(int Version, int Order = 0, string TableName = null)
            : this(Version, Order)
        {
            this.TableName = TableName;
        }

        public DatabaseAttr(int Version, int Order = 0, string TableName = null, DatabaseObjectType ObjectType = DatabaseObjectType.Table)
            : this (Version, Order, TableName)
        {
            this.ObjectType = ObjectType;
        }
    }
}
