/*
 * Runs SQL script files through SqlCmd against one or many SQL Server databases, each inside a
 * transaction scope that is completed only when SqlCmd returns 0. The script list comes from an
 * argument or the SQL:ScriptFiles setting and is checked and quoted by GetScriptFilesJoined.
 * DeploySQLScriptToDatabase then puts SetNoCountOn.sql in front of it. Target databases come from
 * an XML instances file, from companies marked for automatic update of an application, from every
 * database listed by a query on master, or from a script folder run against one connection.
 * Failures on one database are logged and the loop goes on; the XML-driven run also writes an
 * Excel report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Xml;
using SELDANOR.Data;
using SELDANOR.Common;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.SQL;
using Instance = SELDANOR.Platform.Entities.SQL.Instance;

namespace SELDANOR.Deploy.Calralia.SqlScriptsDeployer
{
    public class Engine
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current directory, not the
        /// assembly folder.
        /// </summary>
        static readonly string instancesFileName = Path.Combine("content", "SQLInstances.xml");

        /// <summary>
        /// Takes the explicit list when it has text, otherwise the SQL:ScriptFiles setting, and
        /// returns each file once, absolute and in double quotes, joined by commas. With current
        /// directory C:\Run, "a.sql,b.sql,a.sql" gives "C:\Run\a.sql","C:\Run\b.sql". Entries are
        /// not trimmed, so a space after a comma becomes part of the file name. A missing or blank
        /// file throws, so the result is never empty.
        /// </summary>
        private string GetScriptFilesJoined(string files = null)
        {
            string filesFromSettings = files;
            if (string.IsNullOrWhiteSpace(filesFromSettings))
            {
                filesFromSettings = ConfigurationManager.AppSettings["SQL:ScriptFiles"];
            }
            if (string.IsNullOrWhiteSpace(filesFromSettings))
            {
                throw new HandledException("Please define a value for setting SQL:ScriptFiles.");
            }

            List<string> validFiles = new List<string>();
            foreach (string fileName in filesFromSettings.Split(',').ToList())
            {
                string filePath = fileName;
                if (!Path.IsPathRooted(fileName))
                {
                    filePath = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                }
                if (!File.Exists(filePath))
                {
                    throw new HandledException("File not found at " + filePath);
                }
                else if (string.IsNullOrWhiteSpace(File.ReadAllText(filePath)))
                {
                    throw new HandledException("Sql query is empty.");
                }
                else
                {
                    string quotedPath = "\"" + filePath + "\"";
                    // Duplicates are found by exact, case-sensitive comparison of the quoted
                    // absolute paths.
                    if (!validFiles.Any(el => el == quotedPath))
                    {
                        validFiles.Add(quotedPath);
                    }
                }
            }
            return string.Join(",", validFiles);
        }

        /// <summary>
        /// Runs the scripts on every database of every instance in the XML file and records one
        /// result per database. It writes the results to Reports\report_&lt;timestamp&gt;.xlsx
        /// under the current directory.
        /// </summary>
        public void DeploySQLScriptToMultiple()
        {
            var filePaths = GetScriptFilesJoined();
            if (string.IsNullOrWhiteSpace(filePaths))
            {
                throw new HandledException("There are no valid files in the list!");
            }

            // A file with no SQLInstances element, or one with no instance elements under it,
            // returns here without writing a report.
            List<Instance> instances = GetSqlDatabasesFromFile();
            if (instances == null)
            {
                return;
            }

            // Created lazily, so it stays null when no database was tried; ExcelGenerator then
            // writes no file.
            ScriptDeployResultSet resultSet = null;
            foreach (Instance instance in instances)
            {
                if (instance.Databases == null)
                {
                    continue;
                }
                foreach (SELDANOR.Platform.Entities.SQL.Database database in instance.Databases)
                {
                    // Each result starts without an exception; one set in the catch marks the row
                    // as Failed in the report.
                    ScriptDeployResult result = new ScriptDeployResult(instance, database);
                    try
                    {
                        // A non-zero return value (the scripts were rolled back) is reported as
                        // Failed.
                        int retValue = DeploySQLScriptToDatabase(new ConnectionData(instance.Name, database.Name, instance.User, instance.Password), filePaths);
                        if (retValue != 0)
                        {
                            throw new HandledException("SQLCMD did not return 0.");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Exception = ex;
                        Log.Error(ex);
                    }

                    if (resultSet == null)
                    {
                        resultSet = new ScriptDeployResultSet();
                    }
                    if (resultSet.Results == null)
                    {
                        resultSet.Results = new List<ScriptDeployResult>();
                    }
                    resultSet.Results.Add(result);
                }
            }

            var reportPath = Path.Combine(Directory.GetCurrentDirectory(), "Reports");
            if (!Directory.Exists(reportPath))
            {
                Directory.CreateDirectory(reportPath);
            }

            var fileName = Path.Combine(reportPath, "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            new ExcelGenerator(resultSet).Generate(fileName);
        }

        /// <summary>
        /// Checks the connection and the list first, so an unreachable database throws before any
        /// script runs. Returns the SqlCmd exit value, and only 0 completes this method's scope.
        /// </summary>
        private int DeploySQLScriptToDatabase(ConnectionData connectionData, string filePaths)
        {
            if (connectionData == null)
            {
                throw new ArgumentNullException("connectionData");
            }
            if (!connectionData.CanConnect())
            {
                throw new HandledException("Cannot connect to database " + connectionData.Database + ", skipping.");
            }
            if (string.IsNullOrWhiteSpace(filePaths))
            {
                throw new ArgumentNullException("filePaths");
            }

            Log.Info("Executing SQL on database {0} on instance {1}.", connectionData.Database, connectionData.Instance);
            //Add SetNoCountOn to scripts list
            string setNoCountScriptPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Scripts"), "SetNoCountOn.sql");
            // The quoted path and a trailing comma go in front, so the list keeps its
            // comma-separated quoted form, for example
            // "...\Scripts\SetNoCountOn.sql","C:\Run\a.sql".
            string scriptsToRun = string.Format("\"{0}\",", setNoCountScriptPath) + filePaths;

            int retValue = 0;
            // Raised before the scope is created, whose timeout is capped by the maximum.
            if (TransactionManager.MaximumTimeout.TotalMinutes < Constants.TransactionTimeoutMinutes)
            {
                //Configuring transaction options
                Configuration.SetTransactionTimeout(new TimeSpan(0, Constants.TransactionTimeoutMinutes, 0));
            }

            using (TransactionScope scope = TransactionHelper.CreateTransactionScope())
            {
                try
                {
                    retValue = new SqlCmd().RunScript(scriptsToRun, connectionData, (log) =>
                    {
                        // A line counts as an error if SqlCmd flags it or its lowercased text
                        // contains " error" with the leading space. So "Msg: Error 50000" is
                        // logged as an error, but a message whose only "error" is its first word
                        // is not.
                        if (log.IsError || log.Message.ToLower().Contains(" error"))
                        {
                            Log.Error(log.Message);
                        }
                        else
                        {
                            Log.Info(log.Message);
                        }
                    });
                    // A non-zero value leaves the scope uncompleted, so disposing it rolls back.
                    // The value is still returned, not thrown.
                    if (retValue == 0)
                    {
                        scope.Complete();
                        Log.Info("Succesfully executed SQL script.\n");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and passed on to the caller; the scope is then
                    // disposed without Complete, which rolls back.
                    Log.Error(ex);
                    throw;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Decodes each company database's stored password with the admin connection string. It
        /// then runs the scripts inside an outer scope that is completed only when the run returns
        /// 0. A failure on one database is logged and the next is tried, so nothing is thrown once
        /// the script list and database list are loaded.
        /// </summary>
        public void DeploySQLScripts(Guid applicationId, string scriptFiles = null)
        {
            scriptFiles = this.GetScriptFilesJoined(scriptFiles);

            Log.Info("Getting databases for application " + applicationId);
            ConnectionData sourceConn = new ConnectionData(ConfigurationManager.AppSettings["SQL:SourceConnectionString"]);
            string adminConnectionString = DatabasesManager.GetAdminConnectionString(sourceConn);
            Log.Info("Connection: {0}.{1}", sourceConn.Instance, sourceConn.Database);
            List<CompanyDatabase> databases = new DatabaseRepository(adminConnectionString).GetDatabasesToAutomaticallyUpdate(applicationId);
            if (databases.Count == 0)
            {
                Log.Info("No databases were found. Verify AutomaticUpdate in Companies table.");
                return;
            }
            Log.Info("Found {0} databases.", databases.Count);

            foreach (CompanyDatabase dbInfo in databases)
            {
                try
                {
                    // Overwrites the encoded password on the list item with the decoded one before
                    // the connection is built.
                    dbInfo.Password = new SecurityManager(adminConnectionString).Decode(dbInfo.Password);

                    ConnectionData connection = new ConnectionData(dbInfo.Instance, dbInfo.Database, dbInfo.Username, dbInfo.Password);
                    if (TransactionManager.MaximumTimeout.TotalMinutes < Constants.TransactionTimeoutMinutes)
                    {
                        //Configuring transaction options
                        Configuration.SetTransactionTimeout(new TimeSpan(0, Constants.TransactionTimeoutMinutes, 0));
                    }

                    using (TransactionScope scope = TransactionHelper.CreateTransactionScope())
                    {
                        int retValue = DeploySQLScriptToDatabase(connection, scriptFiles);
                        if (retValue == 0)
                        {
                            scope.Complete();
                        }
                        else
                        {
                            // Thrown inside the using block, so the outer scope is disposed
                            // without Complete before the catch below logs the error.
                            throw new HandledException("Did not run script on " + dbInfo.Database + ", rollback");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Runs every file matching the pattern in scriptsFolder and its subfolders as a single
        /// SqlCmd call; an empty or null folder means the application base directory. A folder with
        /// no matching files gives an empty list, which DeploySQLScriptToDatabase rejects after its
        /// connection check.
        /// </summary>
        public void DeployScriptsFromFolder(ConnectionData connectionData, string scriptsFolder, string pattern = "*.sql")
        {
            if (string.IsNullOrWhiteSpace(scriptsFolder))
            {
                scriptsFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
            if (!Directory.Exists(scriptsFolder))
            {
                throw new HandledException("Provide a scripts folder path.");
            }

            var filesPath = Directory.EnumerateFiles(scriptsFolder, pattern, SearchOption.AllDirectories);
            var filesJoined = string.Join(",", filesPath);

            this.DeploySQLScriptToDatabase(connectionData, filesJoined);
        }

        /// <summary>
        /// Lists databases with a query on master through a clone, so the caller's connection keeps
        /// its own database. It then runs the configured scripts on each database with the same
        /// instance and credentials. A failure on one database is logged and the loop continues; a
        /// failure while listing databases or reading the script setting is logged and the method
        /// returns without throwing.
        /// </summary>
        public void RunScriptOnAllDatabases(ConnectionData connection)
        {
            try
            {
                ConnectionData masterConn = connection.Clone();
                masterConn.Database = "master";

                string query = AssemblyHelper.GetAssemblyResourceContent("Scripts/GetAllDatabases.sql");
                List<string> databases = new List<string>();
                new SqlConnector(masterConn).RunQuery(query, (reader) =>
                {
                    string dbName = DataConverter.ToString(reader["DBName"], "");
                    databases.Add(dbName);
                });

                string filePaths = this.GetScriptFilesJoined();
                foreach (string database in databases)
                {
                    try
                    {
                        ConnectionData currentConnection = new ConnectionData(connection.Instance, database, connection.Username, connection.Password);
                        this.DeploySQLScriptToDatabase(currentConnection, filePaths);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Parses the instances file. Each non-comment child of the first SQLInstances element is
        /// an instance with server, user and password attributes, and each non-comment child of its
        /// Databases element names a database by its inner text. Returns null when that element is
        /// missing or holds no instances. After the file checks, any parsing error, including an
        /// instance without a Databases element, is logged and rethrown as one HandledException.
        /// </summary>
        private List<Instance> GetSqlDatabasesFromFile()
        {
            if (!File.Exists(instancesFileName))
            {
                throw new HandledException(@"Instances file content\SQLInstances.xml does not exist.");
            }
            //Validate file content
            string content = File.ReadAllText(instancesFileName);
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new HandledException("Instances file is empty.");
            }

            try
            {
                List<Instance> instances = null;

                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(content);
                XmlNode root = doc.SelectSingleNode("//SQLInstances");
                if (root == null)
                {
                    return null;
                }

                foreach (XmlNode instanceNode in root.ChildNodes)
                {
                    if (instanceNode.NodeType != XmlNodeType.Comment)
                    {
                        Instance instance = new Instance();
                        instance.Name = XmlHelper.GetAttributeValue(instanceNode, "server");
                        instance.User = XmlHelper.GetAttributeValue(instanceNode, "user");
                        instance.Password = XmlHelper.GetAttributeValue(instanceNode, "password");

                        XmlNode databasesRoot = instanceNode.SelectSingleNode(".//Databases");
                        foreach (XmlNode dbNode in databasesRoot.ChildNodes)
                        {
                            if (dbNode.NodeType != XmlNodeType.Comment)
                            {
                                SELDANOR.Platform.Entities.SQL.Database database = new SELDANOR.Platform.Entities.SQL.Database
                                {
                                    Name = dbNode.InnerText
                                };
                                // An instance whose Databases element has no entries keeps
                                // Databases null and is skipped by DeploySQLScriptToMultiple.
                                if (instance.Databases == null)
                                {
                                    instance.Databases = new List<SELDANOR.Platform.Entities.SQL.Database>();
                                }
                                instance.Databases.Add(database);
                            }
                        }
                        if (instances == null)
                        {
                            instances = new List<Instance>();
                        }
                        instances.Add(instance);
                    }
                }

                return instances;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw new HandledException("Instances file could not be processed.");
            }
        }
    }
}
