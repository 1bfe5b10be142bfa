/*
 * Serves as the entry point of a deployment agent that either runs as a Windows service or
 * executes database maintenance commands: package generation, dacpac updates, SQL script
 * deployment and anonymization. Main sets process-wide TLS validation, the transaction timeout and
 * console logging before any command runs. A first argument runs that single command and exits.
 * Otherwise an interactive session can start the service in the same process and then loops over
 * the menu until "q", while a non-interactive start only hosts the service. Commands read
 * connection strings and folders from appSettings, and ExecuteCommand logs any exception so that
 * one failing command does not end the menu loop.
 */
namespace SELDANOR.Deploy.Calralia
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Transactions;
    using SELDANOR.Automation.Sql;
    using SELDANOR.Common;
    using SELDANOR.Data;
    using SELDANOR.Deploy.Calralia.Anonymizer;
    using SELDANOR.Deploy.Calralia.SqlScriptsDeployer;
    using SELDANOR.Logger;
    using SELDANOR.WindowsServices;
    using log4net;
    using log4net.Repository.Hierarchy;

    /// <summary>
    /// Derives from Application; Main creates one instance, whose methods hold the menu and the
    /// command handlers used for every command.
    /// </summary>
    internal class Program : Application
    {
        private static void Main(string[] args)
        {
            // A second argument of "0" keeps the service from starting; any other value, or no
            // second argument, lets it run. For example, arguments "" and "0" open the menu
            // without the service. With a non-blank first argument the flag has no effect, because
            // Main returns after the command.
            bool runUpdateVerificator = args.Length < 2 || args[1] != "0";

            // Accepts a server certificate only when the TLS check reported no policy errors, for
            // every HTTPS call made through ServicePointManager in this process.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);

            // Set before any command runs, so database work done in transactions gets this
            // timeout.
            Configuration.SetTransactionTimeout(new TimeSpan(0, Constants.TransactionTimeoutMinutes, 0));

            if (Environment.UserInteractive)
            {
                Log.OutputToConsole = true;
            }

            Log.Info("Started with arguments: " + Newtonsoft.Json.JsonConvert.SerializeObject(args));

            Program instance = new Program();

            bool exit = false;

            string command = args.Length > 0 ? args[0] : null;

            // A command given on the command line runs once and Main returns, so the exit flag is
            // ignored and no service is started.
            if (!string.IsNullOrWhiteSpace(command))
            {
                instance.ExecuteCommand(command, out exit);
                return;
            }

            if (Environment.UserInteractive)
            {
                // Raises the root log4net level to Info for the interactive session and notifies
                // the repository so the change takes effect.
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.Level = log4net.Core.Level.Info;
                hierarchy.RaiseConfigurationChanged(EventArgs.Empty);

                if (runUpdateVerificator)
                {
                    // RunService is called on this thread before the menu loop, so the menu
                    // appears only after it returns.
                    DeploySlaveWindowsService service = new DeploySlaveWindowsService();
                    service.RunService();
                }

                // Each pass resets exit, so only "q" ends the loop; blank input just shows the
                // menu again.
                do
                {
                    instance.ShowMenu();
                    command = Console.ReadLine();
                    exit = false;
                    instance.ExecuteCommand(command, out exit);
                }
                while (!exit);
            }
            else
            {
                if (runUpdateVerificator)
                {
                    // Without a console the process only hosts the service; with the flag off it
                    // does nothing and ends.
                    ServiceBase.Run(new DeploySlaveWindowsService());
                }
            }
        }

        public void ShowMenu()
        {
            Console.WriteLine();
            Console.WriteLine("1. Generate database package");
            Console.WriteLine("2. Update database using package");
            Console.WriteLine("3. Deploy PM SQL scripts");
            Console.WriteLine("4. Deploy TM SQL scripts");
            Console.WriteLine("5. Deploy scripts from folder");
            Console.WriteLine("6. Deploy scrips to multiple databases");
            Console.WriteLine("7. Anonimizare baza de PM");
            Console.WriteLine("8. Anonimizare baza de SAL");
            Console.WriteLine("9. Run script on all databases");
            Console.WriteLine("q. Exit");
            Console.WriteLine();
        }

        /// <summary>
        /// Compares the raw input exactly, so " 1" or "Q" match no branch and return with exit set
        /// to false. Exceptions from any command are logged here and not rethrown.
        /// </summary>
        private void ExecuteCommand(string command, out bool exit)
        {
            exit = false;

            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            try
            {
                if (command == "1")
                {
                    DatabasesManager databasesManager = new DatabasesManager(new ConnectionData(ConfigurationManager.AppSettings["SQL:SourceConnectionString"]));
                    // Builds a package from the source database with the PreserveAll strategy,
                    // writing each progress message to the console.
                    databasesManager.GenerateDatabasePackage(progress => Console.WriteLine(progress.Message), DatabaseDeploymentStrategy.PreserveAll);
                }
                else if (command == "2")
                {
                    UpdateDatabase();
                }
                else if (command == "3")
                {
                    // Options 3 and 4 differ only in the fixed id passed to DeploySQLScripts.
                    Guid sdgId = Guid.Parse("2106039C-37F4-4579-BB36-E1BF212CE90B");
                    SqlScriptsDeployer.Engine engine = new SqlScriptsDeployer.Engine();
                    engine.DeploySQLScripts(sdgId);
                }
                else if (command == "4")
                {
                    Guid sdgId = Guid.Parse("27CDC04D-2046-4B61-9268-4849C29DE2EE");
                    SqlScriptsDeployer.Engine engine = new SqlScriptsDeployer.Engine();
                    engine.DeploySQLScripts(sdgId);
                }
                else if (command == "5")
                {
                    string folder = ConfigurationManager.AppSettings["SQL:ScriptsFolder"];
                    ConnectionData connectionData = new ConnectionData(ConfigurationManager.AppSettings["SQL:SourceConnectionString"]);
                    SqlScriptsDeployer.Engine engine = new SqlScriptsDeployer.Engine();
                    // Runs the scripts found in the configured folder against the source
                    // connection.
                    engine.DeployScriptsFromFolder(connectionData, folder);
                }
                else if (command == "6")
                {
                    SqlScriptsDeployer.Engine engine = new SqlScriptsDeployer.Engine();
                    engine.DeploySQLScriptToMultiple();
                }
                else if (command == "7")
                {
                    string inputSqlInstance = string.Empty;
                    string inputDatabaseName = string.Empty;
                    string inputUser = string.Empty;
                    string inputPassword = string.Empty;
                    int inputUserLevel = 1;
                    bool inputDeleteFiles = true;

                    Console.Write("Enter the sql instance: ");
                    inputSqlInstance = Console.ReadLine();

                    Console.Write("Enter the database name: ");
                    inputDatabaseName = Console.ReadLine();

                    Console.Write("Enter the username: ");
                    inputUser = Console.ReadLine();

                    Console.Write("Enter the password: ");
                    inputPassword = Console.ReadLine();

                    // Asks again until the input converts to 1 or 2.
                    do
                    {
                        Console.Write("Enter the level of anonymization (1,2): ");
                        inputUserLevel = DataConverter.ToInt32(Console.ReadLine());
                    }
                    while (inputUserLevel != 1 && inputUserLevel != 2);

                    Console.Write("Delete files? True by default! (0,1): ");
                    // The second argument is the value used when the input does not convert, so a
                    // blank answer keeps deletion on.
                    inputDeleteFiles = DataConverter.ToBoolean(Console.ReadLine(), true);

                    // Passes true as the fifth argument, where option 8 passes false and never
                    // deletes files.
                    Manager.DoWork(inputSqlInstance, inputDatabaseName, inputUser, inputPassword, true, inputUserLevel, inputDeleteFiles);
                }
                else if (command == "8")
                {
                    string inputSqlInstance = string.Empty;
                    string inputDatabaseName = string.Empty;
                    string inputUser = string.Empty;
                    string inputPassword = string.Empty;
                    int inputUserLevel = 1;

                    Console.Write("Enter the sql instance: ");
                    inputSqlInstance = Console.ReadLine();

                    Console.Write("Enter the database name: ");
                    inputDatabaseName = Console.ReadLine();

                    Console.Write("Enter the username: ");
                    inputUser = Console.ReadLine();

                    Console.Write("Enter the password: ");
                    inputPassword = Console.ReadLine();

                    do
                    {
                        Console.Write("Enter the level of anonymization (1,2): ");
                        inputUserLevel = DataConverter.ToInt32(Console.ReadLine());
                    }
                    while (inputUserLevel != 1 && inputUserLevel != 2);

                    Manager.DoWork(inputSqlInstance, inputDatabaseName, inputUser, inputPassword, false, inputUserLevel, false);
                }
                else if (command == "9")
                {
                    Console.WriteLine("Please confirm your choice!");
                    Console.Write("Y(es) / N(o): ");
                    string confirmationInput = Console.ReadLine();

                    // Cancels on blank input or on any answer containing the letter n in either
                    // case. "Yes" proceeds, while "No", "nope" or "sure, go on" cancel.
                    if (string.IsNullOrWhiteSpace(confirmationInput) || confirmationInput.ToLower().Contains("n"))
                    {
                        return;
                    }

                    ConnectionData connectionData = new ConnectionData(ConfigurationManager.AppSettings["SQL:SourceConnectionString"]);
                    SqlScriptsDeployer.Engine engine = new SqlScriptsDeployer.Engine();
                    engine.RunScriptOnAllDatabases(connectionData);
                }
                else if (command == "q")
                {
                    exit = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Drops the database named in the SQL:DatabaseToDrop connection string; a blank setting
        /// throws before any connection is opened.
        /// </summary>
        private void DropModelDatabase()
        {
            string connectionString = ConfigurationManager.AppSettings["SQL:DatabaseToDrop"];

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new HandledException("Setting SQL:DatabaseToDrop is empty.");
            }

            ConnectionData connectionData = new ConnectionData(connectionString);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Switches to master because SQL Server will not drop the database the connection
                // is currently using.
                connection.ChangeDatabase("master");

                SqlCommand command = connection.CreateCommand();
                // Doubles closing brackets so the name stays one bracketed identifier; a database
                // named a]b becomes [a]]b].
                command.CommandText = string.Format("drop database [{0}]", (connectionData.Database ?? string.Empty).Replace("]", "]]"));
                command.ExecuteNonQuery();

                Log.Info("Database {0} dropped.", connectionData.Database);
            }
        }

        /// <summary>
        /// Applies the newest dacpac package of the source database to the destination database
        /// named in appSettings.
        /// </summary>
        private void UpdateDatabase()
        {
            ConnectionData sourceConnection = new ConnectionData(ConfigurationManager.AppSettings["SQL:SourceConnectionString"]);
            ConnectionData destinationConnection = new ConnectionData(ConfigurationManager.AppSettings["SQL:DestinationConnectionString"]);

            // Packages are looked up, including in subfolders, in a folder named after the source
            // database next to the executable; if that folder does not exist, GetFiles throws.
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), sourceConnection.Database));

            FileInfo[] files = directory.GetFiles("*.dacpac", System.IO.SearchOption.AllDirectories);

            // Picks by creation time, not modification time; if no file is found the path is null
            // and the next check throws.
            FileInfo lastModifiedFile = files.OrderByDescending(el => el.CreationTime).FirstOrDefault();

            string packageFilePath = lastModifiedFile?.FullName;

            if (string.IsNullOrWhiteSpace(packageFilePath))
            {
                throw new Exception("There are no package files in /" + sourceConnection.Database);
            }

            DatabaseUpdater updater = new DatabaseUpdater();
            updater.UpdateDatabase(packageFilePath, destinationConnection, progress => Console.WriteLine(progress.Message), DatabaseDeploymentStrategy.PreserveAll);
        }
    }
}
