using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SELDANOR.Common;
using SELDANOR.Logger;

namespace SELDANOR.Data
{
    /// <summary>
    /// Backs up, restores, checks and drops databases of the instance in the connection data.
    /// It always works from master, whatever database the connection data names (the data may
    /// be switched to a database that does not exist yet). The backup files are written by the
    /// server, to its default backup folder, so the paths are the server's.
    /// </summary>
    public class BackupManager
    {
        private readonly ConnectionData connectionData;

        public BackupManager(ConnectionData connectionData)
        {
            if (connectionData == null)
                throw new ArgumentNullException("connectionData");
            this.connectionData = connectionData;
        }

        /// <summary>
        /// A full, copy-only backup of the database (it leaves the backup chain alone) to
        /// backupName.bak in the instance's default backup folder, replacing that file.
        /// </summary>
        /// <returns>the path of the backup file</returns>
        public string Backup(string databaseName, string backupName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new ArgumentNullException("databaseName");
            if (string.IsNullOrWhiteSpace(backupName))
                throw new ArgumentNullException("backupName");

            using (var connection = OpenMasterConnection())
            {
                string backupFolder = GetDefaultBackupFolder(connection);
                string backupFilePath = Path.Combine(backupFolder, backupName + ".bak");

                Log.Info("Backing up database {0} to {1}...", databaseName, backupFilePath);
                Execute(connection, "BACKUP DATABASE @database TO DISK = @path WITH COPY_ONLY, INIT, FORMAT, NAME = @name",
                    new SqlParameter("@database", databaseName),
                    new SqlParameter("@path", backupFilePath),
                    new SqlParameter("@name", databaseName + " full backup"));

                return backupFilePath;
            }
        }

        /// <summary>
        /// Restores the backup file as the database, its files moved to the instance's default
        /// data and log folders under names taken from the database. An existing database is
        /// replaced when overwrite is set; otherwise it is an
        /// error.
        /// </summary>
        public void Restore(string databaseName, string backupFilePath, bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new ArgumentNullException("databaseName");
            if (string.IsNullOrWhiteSpace(backupFilePath))
                throw new ArgumentNullException("backupFilePath");

            using (var connection = OpenMasterConnection())
            {
                if (!overwrite && DatabaseExists(connection, databaseName))
                    throw new HandledException("Database {0} already exists on {1}.", databaseName, connectionData.Instance);

                string dataFolder = GetDefaultFolder(connection, "InstanceDefaultDataPath");
                string logFolder = GetDefaultFolder(connection, "InstanceDefaultLogPath");

                var files = new List<KeyValuePair<string, string>>();
                using (SqlCommand command = CreateCommand(connection, "RESTORE FILELISTONLY FROM DISK = @path", new SqlParameter("@path", backupFilePath)))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    int dataFiles = 0, logFiles = 0;
                    while (reader.Read())
                    {
                        string logicalName = (string)reader["LogicalName"];
                        string type = Convert.ToString(reader["Type"]);
                        string physicalPath;
                        if (type == "L")
                        {
                            physicalPath = Path.Combine(logFolder, databaseName + (logFiles == 0 ? "_log" : "_log" + logFiles) + ".ldf");
                            logFiles++;
                        }
                        else if (type == "D")
                        {
                            physicalPath = Path.Combine(dataFolder, databaseName + (dataFiles == 0 ? ".mdf" : "_" + dataFiles + ".ndf"));
                            dataFiles++;
                        }
                        else
                        {
                            // FILESTREAM and full-text containers are folders.
                            physicalPath = Path.Combine(dataFolder, databaseName + "_" + logicalName);
                        }
                        files.Add(new KeyValuePair<string, string>(logicalName, physicalPath));
                    }
                }

                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@database", databaseName),
                    new SqlParameter("@path", backupFilePath)
                };
                var moves = new List<string>();
                for (int i = 0; i < files.Count; i++)
                {
                    moves.Add(string.Format("MOVE @logical{0} TO @physical{0}", i));
                    parameters.Add(new SqlParameter("@logical" + i, files[i].Key));
                    parameters.Add(new SqlParameter("@physical" + i, files[i].Value));
                }
                moves.Add("RECOVERY");
                if (overwrite)
                    moves.Add("REPLACE");

                Log.Info("Restoring {0} as database {1}...", backupFilePath, databaseName);
                Execute(connection, "RESTORE DATABASE @database FROM DISK = @path WITH " + string.Join(", ", moves), parameters.ToArray());
            }
        }

        /// <summary>
        /// Deletes the backup file, when it is there (the agent runs on the database server, so
        /// the server's path is a local one).
        /// </summary>
        public void RemoveBackupFile(string backupFilePath)
        {
            if (!string.IsNullOrWhiteSpace(backupFilePath) && File.Exists(backupFilePath))
                File.Delete(backupFilePath);
        }

        public bool DatabaseExists(string databaseName)
        {
            using (var connection = OpenMasterConnection())
            {
                return DatabaseExists(connection, databaseName);
            }
        }

        /// <summary>
        /// Drops the database, disconnecting its users first.
        /// </summary>
        public void DeleteDatabase(string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new ArgumentNullException("databaseName");

            // Pooled connections of this process would keep the database in use.
            SqlConnection.ClearAllPools();
            using (var connection = OpenMasterConnection())
            {
                Log.Info("Dropping database {0}...", databaseName);
                Execute(connection, "DECLARE @name nvarchar(258) = QUOTENAME(@database); " +
                                    "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + @name + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE ' + @name; " +
                                    "EXEC (@sql);",
                    new SqlParameter("@database", databaseName));
            }
        }

        private SqlConnection OpenMasterConnection()
        {
            var builder = new SqlConnectionStringBuilder(connectionData.GenerateConnectionString(false)) { InitialCatalog = "master" };
            var connection = new SqlConnection(builder.ConnectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private static bool DatabaseExists(SqlConnection connection, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
                return false;
            using (SqlCommand command = CreateCommand(connection, "SELECT COUNT(*) FROM sys.databases WHERE name = @database", new SqlParameter("@database", databaseName)))
            {
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// The instance's default backup folder, from its registry settings.
        /// </summary>
        private static string GetDefaultBackupFolder(SqlConnection connection)
        {
            const string query = "DECLARE @folder nvarchar(4000); " +
                                 "EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @folder OUTPUT; " +
                                 "SELECT COALESCE(@folder, CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000)));";
            using (SqlCommand command = CreateCommand(connection, query))
            {
                string folder = command.ExecuteScalar() as string;
                if (string.IsNullOrWhiteSpace(folder))
                    throw new HandledException("The default backup folder of {0} is not known.", connection.DataSource);
                return folder;
            }
        }

        /// <summary>
        /// The instance's default data or log folder; before SQL Server 2012 (no such server
        /// property), the folder of master's file of that kind.
        /// </summary>
        private static string GetDefaultFolder(SqlConnection connection, string property)
        {
            using (SqlCommand command = CreateCommand(connection,
                "SELECT COALESCE(CAST(SERVERPROPERTY(@property) AS nvarchar(4000)), (SELECT TOP 1 physical_name FROM sys.master_files WHERE database_id = 1 AND type = @type ORDER BY file_id))",
                new SqlParameter("@property", property),
                new SqlParameter("@type", property == "InstanceDefaultLogPath" ? 1 : 0)))
            {
                string value = command.ExecuteScalar() as string;
                if (string.IsNullOrWhiteSpace(value))
                    throw new HandledException("The default folders of {0} are not known.", connection.DataSource);
                // The master fallback is a file path, the property a folder.
                return value.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase) || value.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(value)
                    : value;
            }
        }

        private static void Execute(SqlConnection connection, string query, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, query, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string query, params SqlParameter[] parameters)
        {
            SqlCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;
            // Backups and restores of big databases take long.
            command.CommandTimeout = 0;
            command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
