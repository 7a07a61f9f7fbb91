using System.Data.SQLite;

namespace zentenix.lapsui.db.common
{
    /// <summary>
    /// interface describing lapsui db common helper functions
    /// </summary>
    public interface IDatabaseCommon
    {
        /// <summary>
        /// Inserts the object into the database.
        /// As such if an object with the same ID already exists it will fail to be inserted.
        /// </summary>
        /// <returns>True on success.</returns>
        bool Insert();

        /// <summary>
        /// Updates the object ID in the database.
        /// </summary>
        /// <returns>True on success.</returns>
        bool Update();

        /// <summary>
        /// Deletes the instance of the object ID from the database.
        /// </summary>
        /// <returns>True on success.</returns>
        bool Delete();
    }

    /// <summary>
    /// Interface class holidng functions to be implemented for any class that performs database operations
    /// </summary>
    public interface IDatabaseTable
    {
        /// <summary>
        /// Creates the table in an supplied SQLite instance.
        /// </summary>
        void CreateTable(SQLiteConnection connection);
        /// <summary>
        /// Updates the table in an supplied SQLite instance.
        /// </summary>
        /// <param name="currentVersion"></param>
        /// <param name="newVersion"></param>
        void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion);
    }
}
