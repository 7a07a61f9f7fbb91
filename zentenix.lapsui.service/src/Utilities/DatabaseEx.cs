/*
 * Prepares the SQLite database file in the configuration directory and, when no database existed
 * before, imports legacy data from config.xml into it. DoDatabaseUpdate backs up an existing
 * database, checks the tables, then for a new database copies config.xml into a timestamped backup
 * and runs ConfigurationFile.TransitionToDB, which reports progress through DatabaseUpgradeEvent.
 * The result shows whether a new database was created, nothing was imported, or the import failed.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.service.Config;
using System;
using System.IO;

using zentenix.log;

namespace zentenix.lapsui.service.Utilities
{
    public class DatabaseEx
    {
        public delegate void DatabaseUpgradeEventHandler(int progress, string message);

        /// <summary>
        /// Passed to TransitionToDB as its progress callback, so subscribers receive the progress
        /// and message of the legacy import.
        /// </summary>
        public static event DatabaseUpgradeEventHandler DatabaseUpgradeEvent;

        public enum DatabaseUpdateResult
        {
            NoActionTaken,
            NewDatabase,
            Failed
        }

        /// <summary>
        /// Returns NewDatabase when the database file was absent and NoActionTaken when it already
        /// existed. Returns Failed only when the import from config.xml fails. A failed backup or
        /// table check throws OperationCanceledException instead.
        /// </summary>
        public static DatabaseUpdateResult DoDatabaseUpdate()
        {
            /// Store the backup of the XML file here...
            string cfgFolder = Common.GetConfigurationDirectory();
            string fileBackupFolder = Path.Combine(cfgFolder, "dbmbackup");

            string configFile = Path.Combine(cfgFolder, "config.xml");
            string overlayDataFile = Path.Combine(cfgFolder, "structure.cache");

            string destination = Path.Combine(cfgFolder, @"overlaps.sqlite");
            DatabaseSettings.SetDatabaseFilename(destination);

            DatabaseUpdateResult rv = DatabaseUpdateResult.NoActionTaken;
            bool needToImportOverlayData = true;

            // An existing database is backed up first and is treated as already holding the
            // imported data, so the config.xml import is skipped.
            if (File.Exists(destination))
            {
                if (!DatabaseSettings.BackupDB())
                {
                    throw new OperationCanceledException("Failed to backup the database, aborting update operation.");
                }
                needToImportOverlayData = false;
            }
            else
            {
                rv = DatabaseUpdateResult.NewDatabase;
            }

            // Runs for both new and existing databases. Failure throws, so no legacy import is
            // attempted on a broken schema.
            if (!DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"))
            {
                throw new OperationCanceledException("Failed to perform one or more database update operations.");
            }

            // The import happens only when config.xml exists and the database file did not exist
            // at the start of this call.
            if (File.Exists(configFile) & needToImportOverlayData)
            {
                if (!Directory.Exists(fileBackupFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(fileBackupFolder);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception creating legacy config backup directory.", ex);
                        throw;
                    }
                }

                // The yyMMdd-HHmmssff pattern names each backup down to hundredths of a second, so
                // repeated runs keep separate copies.
                string fileBackup = Path.Combine(fileBackupFolder, $"config-{DateTime.Now:yyMMdd-HHmmssff}.xml");
                try
                {
                    File.Copy(configFile, fileBackup, true);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Failed to backup configuration file.", ex);
                    // A failed copy is tolerated only if a file with the backup name now exists;
                    // otherwise the exception is rethrown and the import does not run.
                    if (File.Exists(fileBackup))
                    {
                        Log.Write("Backup already exists.", LogCat.Debug);
                    }
                    else
                    {
                        throw;
                    }
                }

                if (ConfigurationFile.Global == null)
                {
                    ConfigurationFile.LoadAndStatic(configFile, false);
                }
                // Deleting the new database file after a failed import means the next call finds
                // no file and tries the import again as a new database.
                if (needToImportOverlayData && !ConfigurationFile.TransitionToDB(overlayDataFile, DatabaseUpgradeEvent))
                {
                    try
                    {
                        File.Delete(destination);
                    }
                    catch (Exception ex)
                    {
                        zentenix.log.Log.WriteException("Failed to delete database file after failed update. This may result in problems on future upgrade attempts.", ex);
                    }
                    return DatabaseUpdateResult.Failed;
                }

                ConfigurationFile.Global.UnLoad();
            }
            return rv;
        }
    }
}
