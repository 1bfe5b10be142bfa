/*
 * Produces an anonymized backup of a SQL Server database: it backs up the source, restores it
 * under a new timestamped name, runs the Anon stored procedures on that copy, backs the copy up
 * into Content, and then drops the copy. Failures are logged rather than thrown, and the cleanup
 * in finally runs either way.
 */
using SELDANOR.Data;
using SELDANOR.Logger;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using IO = System.IO;

namespace SELDANOR.Deploy.Calralia.Anonymizer
{
    public class Manager
    {
        public static void DoWork(string instance, string database, string user, string password, bool isPM = true,
          int level = 1,bool deleteFiles = true)
        {
            var connData = new ConnectionData(instance, database, user, password);
            var backupManager = new BackupManager(connData);

            // Suffix comes from the current minute, so two runs in the same minute target the same
            // name.
            string newDatabaseName = database + "_Anon_" + DateTime.Now.ToString("yyyyMMdd_HHmm");

            try
            {                
                Log.Info("New database is: " + newDatabaseName);
                Log.Info("Backing up...");

                string backupDb = backupManager.Backup(database, database);
                // Repointed so the SqlConnector built from connData below works on the copy, not
                // the source.
                connData.Database = newDatabaseName;

                Log.Info("Restoring temporary database...");
                backupManager.Restore(newDatabaseName, backupDb, false);
                backupManager.RemoveBackupFile(backupDb);

                Log.Info("Starting anonimization...");

                SqlConnector sqlConnector = new SqlConnector(connData);
                List<SqlParameter> parameters = new List<SqlParameter>();

                // Next(1, 30) excludes 30, so Setup receives a seed from 1 to 29.
                int seed = new Random().Next(1, 30);
                parameters.Add(new SqlParameter("@seed", seed));
                sqlConnector.RunAsProcedure = true;
                sqlConnector.RunQuery("Anon.[Setup]", parameters);


                int commit = 1;

                parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@commit", commit));
                // deleteFiles is passed only when isPM is true.
                if (isPM)
                    parameters.Add(new SqlParameter("deleteFiles", deleteFiles));
                parameters.Add(new SqlParameter("@level", level));
                sqlConnector.RunQuery("Anon.[Update]", parameters);

                sqlConnector.RunQuery("Anon.[TearUp]", null);

                Log.Info("Backing up temporary database...");

                backupDb = backupManager.Backup(newDatabaseName, newDatabaseName);

                var finalBackupPath = Path.Combine(Directory.GetCurrentDirectory(), "Content", database + ".bak");

                // delete the existent backup from the server 
                if (File.Exists(finalBackupPath))
                    File.Delete(finalBackupPath);

                // The copy's backup file replaces any previous export made for the same source
                // database name.
                File.Move(backupDb, finalBackupPath);

                Log.Info("The database successfully anonymized! Get the backup at: " + finalBackupPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                Log.Info("Deleting temporary database...");

                // If the run failed before the restore, the copy does not exist and only an error
                // is logged.
                if (backupManager.DatabaseExists(newDatabaseName))
                    backupManager.DeleteDatabase(newDatabaseName);
                else
                    Log.Error("Selected database " + newDatabaseName + " doesn't exist.");
            }
        }
    }
}
