/*
 * Tests the SQL script deployer, its Excel report and the database-related agent services. Private
 * deployer methods are reached through reflection, which also unwraps their exceptions. Tests that
 * read content/SQLInstances.xml switch the current directory and restore it in finally.
 * Connections go to an unreachable named-pipe target, so every database run fails quickly and the
 * tests check how each failure is reported. The old database deploy mode is a static setting
 * switched on through reflection and always switched back off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.SQL;
using SELDANOR.Platform.Entities.Tasks;
using Xunit;
using DeployEngine = SELDANOR.Deploy.Calralia.SqlScriptsDeployer.Engine;
using ReportGenerator = SELDANOR.Deploy.Calralia.SqlScriptsDeployer.ExcelGenerator;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class DatabaseJobsTests : IClassFixture<MasterFixture>
    {
        private readonly MasterFixture master;

        public DatabaseJobsTests(MasterFixture master)
        {
            this.master = master;
        }

        // Remote named pipes are refused at once under Mono, where a TCP target takes ~15 s to fail.
        private static readonly ConnectionData Unreachable = new ConnectionData("np:nohost", "CompanyA", "sa", "x");

        /// <summary>
        /// This invokes a private instance method on a new deployer. Rethrowing the inner exception
        /// lets Assert.Throws see the method's own exception type instead of
        /// TargetInvocationException.
        /// </summary>
        private static T CallPrivate<T>(string method, params object[] args)
        {
            try
            {
                return (T)typeof(DeployEngine).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new DeployEngine(), args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void GetScriptFilesJoined_quotes_drops_duplicates_and_refuses_missing_or_empty_files()
        {
            string folder = AgentTests.NewFolder();
            string a = Path.Combine(folder, "a.sql"), b = Path.Combine(folder, "b.sql"), empty = Path.Combine(folder, "empty.sql");
            File.WriteAllText(a, "select 1");
            File.WriteAllText(b, "select 2");
            File.WriteAllText(empty, " \n");

            // The input "b,a,b" gives "\"b\",\"a\"": each path is quoted, first-seen order is
            // kept, and the repeated b is dropped.
            Assert.Equal("\"" + b + "\",\"" + a + "\"", CallPrivate<string>("GetScriptFilesJoined", b + "," + a + "," + b));
            // A null list raises HandledException naming the SQL:ScriptFiles setting.
            Assert.Contains("SQL:ScriptFiles", Assert.Throws<HandledException>(() => CallPrivate<string>("GetScriptFilesJoined", new object[] { null })).Message);
            Assert.Contains("File not found", Assert.Throws<HandledException>(() => CallPrivate<string>("GetScriptFilesJoined", a + "," + Path.Combine(folder, "none.sql"))).Message);
            // A file holding only whitespace counts as an empty query.
            Assert.Equal("Sql query is empty.", Assert.Throws<HandledException>(() => CallPrivate<string>("GetScriptFilesJoined", a + "," + empty)).Message);
        }

        [Fact]
        public void Instances_file_gives_servers_with_their_databases_and_skips_comments()
        {
            string folder = AgentTests.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "content"));
            string file = Path.Combine(folder, "content", "SQLInstances.xml");
            string current = Directory.GetCurrentDirectory();
            // The instances file is looked up relative to the current directory, under
            // content/SQLInstances.xml.
            Directory.SetCurrentDirectory(folder);
            try
            {
                // Comments are skipped at every level. s2 has an empty Databases element and no
                // user.
                File.WriteAllText(file, "<SQLInstances><!-- c --><I server=\"s1\" user=\"u\" password=\"p\"><Databases><D>A</D><!-- c --><D>B</D></Databases></I><I server=\"s2\"><Databases /></I></SQLInstances>");
                List<Instance> instances = CallPrivate<List<Instance>>("GetSqlDatabasesFromFile");
                Assert.Equal(new[] { "s1", "s2" }, instances.Select(i => i.Name));
                Assert.Equal("u", instances[0].User);
                Assert.Equal(new[] { "A", "B" }, instances[0].Databases.Select(d => d.Name));
                // An empty Databases element yields null rather than an empty list.
                Assert.Null(instances[1].Databases);

                File.WriteAllText(file, "<Other />");
                // A document whose root is not SQLInstances yields null.
                Assert.Null(CallPrivate<List<Instance>>("GetSqlDatabasesFromFile"));

                File.WriteAllText(file, "<SQLInstances><I server=\"s1\" /></SQLInstances>");
                // An instance element without Databases makes processing throw.
                Assert.Equal("Instances file could not be processed.", Assert.Throws<HandledException>(() => CallPrivate<List<Instance>>("GetSqlDatabasesFromFile")).Message);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void Command_6_reports_each_listed_database_and_skips_a_server_without_databases()
        {
            string folder = AgentTests.NewFolder(), script = Path.Combine(folder, "a.sql");
            File.WriteAllText(script, "select 1");
            Directory.CreateDirectory(Path.Combine(folder, "content"));
            File.WriteAllText(Path.Combine(folder, "content", "SQLInstances.xml"),
                "<SQLInstances><I server=\"np:empty\"><Databases><!-- none --></Databases></I><I server=\"np:nohost\" user=\"sa\" password=\"x\"><Databases><D>CompanyA</D></Databases></I></SQLInstances>");
            // The previous SQL:ScriptFiles value is kept and restored in the finally below.
            string current = Directory.GetCurrentDirectory(), scripts = MasterFixture.SetAppSetting("SQL:ScriptFiles", script);
            Directory.SetCurrentDirectory(folder);
            try
            {
                new DeployEngine().DeploySQLScriptToMultiple();
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                MasterFixture.SetAppSetting("SQL:ScriptFiles", scripts);
            }

            // The run writes exactly one report into the Reports folder under the current
            // directory.
            using (var document = SpreadsheetDocument.Open(Directory.GetFiles(Path.Combine(folder, "Reports")).Single(), false))
            {
                // Skip(1) drops the header row, and Take(3) keeps instance, database and result
                // while leaving out the error text.
                var rows = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().Skip(1)
                    .Select(r => string.Join("|", r.Elements<Cell>().Take(3).Select(c => c.CellValue.Text.Trim())));
                Assert.Equal(new[] { "np:nohost|CompanyA|Failed" }, rows);
            }
        }

        [Fact]
        public void Report_has_a_header_and_one_row_per_database_with_its_error()
        {
            var instance = new Instance { Name = "s1" };
            var set = new ScriptDeployResultSet
            {
                Results = new List<ScriptDeployResult>
                {
                    new ScriptDeployResult(instance, new Database { Name = "A" }),
                    new ScriptDeployResult(instance, new Database { Name = "B" }) { Exception = new HandledException("Cannot connect") }
                }
            };
            string file = Path.Combine(AgentTests.NewFolder(), "report.xlsx");

            new ReportGenerator(set).Generate(file);
            // An empty result set writes no file at all.
            new ReportGenerator(new ScriptDeployResultSet()).Generate(file + "2");

            Assert.False(File.Exists(file + "2"));
            using (var document = SpreadsheetDocument.Open(file, false))
            {
                var rows = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                    .Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.CellValue.Text.Trim()))).ToList();
                // The header is followed by one row per database. A success has an empty error
                // cell, and a failure carries the exception message.
                Assert.Equal(new[] { "Instance|Database|Result|Error", "s1|A|Success|", "s1|B|Failed|Cannot connect" }, rows);
            }
        }

        [Fact]
        public void GenerateDatabasePackage_task_ends_Failed_with_the_error_logged_and_its_package_is_refused()
        {
            var service = new DatabaseService();
            Guid taskId = service.GenerateDatabasePackage(Unreachable);

            TaskProgress progress = null;
            // This polls for up to 100 × 100 ms (10 s) while the task is still Running.
            for (int i = 0; i < 100 && (progress = service.GetTaskStatus(taskId)).Status == TaskStatus.Running; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(TaskStatus.Failed, progress.Status);
            Assert.Equal("Calralia: Generating package...", progress.Logs.First().Message);
            Assert.Equal(SELDANOR.Logger.LogEntryTypes.Error, progress.Logs.Last().Type);
            // Passing 1 returns the logs from index 1 on, which match the full log without its
            // first entry.
            Assert.Equal(progress.Logs.Skip(1).Select(l => l.Message), service.GetTaskStatus(taskId, 1).Logs.Select(l => l.Message));
            // A failed task's package cannot be used, and an unknown task id is refused with a
            // different message.
            Assert.Equal("Task was finished with error. No package was created.", Assert.Throws<HandledException>(() => DatabaseEngine.Instance.CanUseDatabasePackage(taskId)).Message);
            Assert.Equal("Task was not identified.", Assert.Throws<HandledException>(() => DatabaseEngine.Instance.CanUseDatabasePackage(Guid.NewGuid())).Message);
            Assert.Null(service.GetTaskStatus(Guid.NewGuid()));
            Assert.False(service.HasFTPDatabasePackage(Guid.NewGuid()));
        }

        [Fact]
        public void Database_component_install_downloads_the_script_and_reports_the_sqlcmd_failure()
        {
            var componentId = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(master.Folder, "files", componentId.ToString()));
            // The master serves the 2.0.0 script under files/componentId, named after the version.
            File.WriteAllText(Path.Combine(master.Folder, "files", componentId.ToString(), "2.0.0.sql"), "SELECT 1");
            var request = new SELDANOR.Platform.Entities.Deployment.Requests.InstallRequest
            {
                Id = Guid.NewGuid(), AgentId = Guid.NewGuid(), ConnectionData = AdminDatabase.Create(), SkipLogging = true,
                AgentComponentInstallationId = Guid.NewGuid(), ComponentId = componentId, DatabaseToRunConnectionData = Unreachable,
                VersionsToInstall = new List<ComponentVersion> { new ComponentVersion { Version = "2.0.0" } }, Settings = new Dictionary<string, string>()
            };

            new DeploySlaveService().InstallComponent(request);
            var step = typeof(Engine).GetMethod("HandleNextInstallRequest", BindingFlags.NonPublic | BindingFlags.Instance);
            while (!Engine.Instance.GetRequestResult(request.Id).IsFinished) step.Invoke(Engine.Instance, null);

            string calls = File.ReadAllText(master.Calls);
            // The script is downloaded by component id, version and file name. The trailing true
            // is part of the recorded call.
            Assert.Contains("DownloadComponentFile [\"" + componentId + "\",\"2.0.0\",\"2.0.0.sql\",true", calls);
            // The sqlcmd failure is reported to the master as a finished installation of 2.0.0
            // with false.
            Assert.Contains("SetComponentInstallationAsFinished [\"" + request.AgentComponentInstallationId + "\",\"2.0.0\",false]", calls);
        }

        [Fact]
        public void Database_update_only_warns_without_a_script_and_the_old_deploy_reads_the_script_in_the_package_folder()
        {
            ConnectionData admin = AdminDatabase.Create();
            var request = new SELDANOR.Platform.Entities.Deployment.Requests.InstallRequest
            {
                ConnectionData = admin, SkipLogging = true, AgentComponentInstallationId = Guid.NewGuid(), Version = new ComponentVersion { Version = "2.1" }
            };
            string folder = AgentTests.NewFolder();
            // PackagePath first names a 2.1.sql file that does not exist.
            var component = new Component { Id = Guid.NewGuid(), Name = "Db", VersionToInstall = "2.1", PackagePath = Path.Combine(folder, "2.1.sql"), DatabaseToRunConnectionData = Unreachable };

            // No script: a warning, and the update is recorded as a success without SqlCmd.
            new SELDANOR.Deploy.Calralia.ComponentInstallers.DatabaseComponentInstaller(request, admin).InstallComponent(Guid.NewGuid(), component);
            // The update history lives in a SQLite file next to the admin database, named
            // admin.Database + ".deploy.sqlite".
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + admin.Database + ".deploy.sqlite"))
            using (var command = new System.Data.SQLite.SQLiteCommand("SELECT Version || '|' || IsSuccess || '|' || UsedDacPac FROM DatabaseUpdates", connection))
            {
                connection.Open();
                // "2.1|1|0" means version 2.1, IsSuccess 1 and UsedDacPac 0.
                Assert.Equal("2.1|1|0", command.ExecuteScalar());
            }

            File.WriteAllText(Path.Combine(folder, "2.1.DDL.sql"), "SELECT 1");
            // The old deploy reads the package path as a folder, where 2.1.DDL.sql now exists.
            component.PackagePath = folder;
            // UseOldDatabaseDeploy is a static property set through reflection, and the finally
            // below sets it back to false for later tests.
            var oldDeploy = typeof(Configuration).GetProperty("UseOldDatabaseDeploy");
            oldDeploy.SetValue(null, true);
            try
            {
                // sqlcmd is not here: the script is read, then the run fails.
                var result = new SELDANOR.Deploy.Calralia.ComponentInstallers.SqlCmdDatabaseUpdater(request).UpdateDatabase(component, Unreachable);
                // The failure comes back in the result's Exception rather than being thrown.
                Assert.Equal("SQLCMD did not return 0.", result.Exception.Message);
            }
            finally
            {
                oldDeploy.SetValue(null, false);
            }
        }

        [Fact]
        public void RestoreDatabase_downloads_the_backup_and_answers_false_when_the_restore_fails()
        {
            // The master serves Company.bak from its files folder.
            File.WriteAllText(Path.Combine(master.Folder, "files", "Company.bak"), "backup");
            string name = "Restore" + Guid.NewGuid().ToString("N");

            Assert.False(new DeploySlaveService().RestoreDatabase(Unreachable.Clone(), name, "Company.bak"));
            // The backup is saved as DownloadPath/name/name.bak before the restore is tried
            // against the unreachable server.
            Assert.Equal("backup", File.ReadAllText(Path.Combine(Configuration.DownloadPath, name, name + ".bak")));
            // A name that climbs out of the download folder is answered with false as well.
            Assert.False(new DeploySlaveService().RestoreDatabase(Unreachable.Clone(), "../escape", "Company.bak"));
        }

        [Fact]
        public void Downloader_takes_the_sql_script_with_its_hash_checked_or_the_cdml_under_the_old_deploy()
        {
            var component = new Component { Id = Guid.NewGuid(), Name = "Db", Type = ComponentTypes.Database };
            string folder = Path.Combine(master.Folder, "files", component.Id.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "3.0.sql"), "new");
            File.WriteAllText(Path.Combine(folder, "3.0.cdml"), "old");
            var request = new SELDANOR.Platform.Entities.Deployment.Requests.InstallRequest { AgentComponentInstallationId = Guid.NewGuid(), SkipLogging = true };

            // The new deploy fetches the version's .sql file and returns its local path.
            string path = Downloader.Instance.DownloadComponent(request, component, new ComponentVersion { Version = "3.0" });
            Assert.Equal("new", File.ReadAllText(path));
            // A PackageHash of "00" does not match the downloaded script, so the download throws.
            Assert.Throws<HandledException>(() => Downloader.Instance.DownloadComponent(request, component, new ComponentVersion { Version = "3.0", PackageHash = "00" }));

            var oldDeploy = typeof(Configuration).GetProperty("UseOldDatabaseDeploy");
            oldDeploy.SetValue(null, true);
            try
            {
                // The old deploy's package path is the component's folder.
                Assert.Equal(Path.Combine(Configuration.DownloadPath, component.Id.ToString()), Downloader.Instance.DownloadComponent(request, component, new ComponentVersion { Version = "3.0", PackageHash = "00" }));
            }
            finally
            {
                oldDeploy.SetValue(null, false);
            }
            // Under the old deploy, the .cdml file is stored in the component's download folder,
            // and the same PackageHash no longer causes a failure.
            Assert.Equal("old", File.ReadAllText(Path.Combine(Configuration.DownloadPath, component.Id.ToString(), "3.0.cdml")));
        }
    }
}
