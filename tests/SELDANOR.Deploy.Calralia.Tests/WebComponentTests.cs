/*
 * Drives the agent's web-component install, configuration, start, uninstall, offline and cleanup
 * code inside the test process. MasterFixture is created once for the class. It hosts the
 * DeployMasterService over HTTP, points the agent's master address setting at it, selects a
 * private IIS state file and sites root through environment variables, and creates the root site
 * and pool. xUnit builds a new WebComponentTests for each test, so each test gets its own SQLite
 * admin database, fresh ids and a unique application path, and it seeds the rows and the package
 * zip an install needs. Run then queues a request through DeploySlaveService and steps the Engine
 * singleton by reflection until that request is finished. It returns the master calls this test
 * caused.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.ComponentInstallers;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.IIS;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using Xunit;

namespace SELDANOR.Deploy.Calralia.Tests
{
    /// <summary>
    /// The master stand-in in this process (port 8590) and an IIS of the tests' own, with the site
    /// and pool made up front so that no install waits for IIS to initialise them.
    /// </summary>
    public class MasterFixture : IDisposable
    {
        /// <summary>
        /// Shared by every test in the class: the calls log, the files folder the master serves
        /// packages from, the inetpub tree and the IIS state file all live here.
        /// </summary>
        public readonly string Folder = AgentTests.NewFolder();
        public string Calls => Path.Combine(Folder, "calls.log");
        private readonly ServiceHost host;

        public MasterFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "files"));
            host = new ServiceHost(new DeployMaster.DeployMasterService(Path.Combine(Folder, "files"), Calls));
            // Streamed transfer and a maximum message size of int.MaxValue let whole package zips
            // through; by default BasicHttpBinding caps received messages at 65536 bytes.
            host.AddServiceEndpoint(typeof(DeployMaster.IDeployMasterService), new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue }, "http://127.0.0.1:8590/DeployMasterService");
            host.Open();
            // Points the agent's DeployMasterAddress:IP setting at the endpoint opened above; the
            // old value is dropped.
            SetAppSetting("DeployMasterAddress:IP", "127.0.0.1:8590");
            // These variables are process-wide and are set before the first IISManager call below.
            // SitePath depends on the sites root being Folder/inetpub.
            Environment.SetEnvironmentVariable("IIS_STATE_FILE", Path.Combine(Folder, "iis-state.xml"));
            Environment.SetEnvironmentVariable("IIS_SITES_ROOT", Path.Combine(Folder, "inetpub"));
            // The out flags are discarded. RootSite and TestPool are the names the seeded profile
            // setting and WebComponents row refer to.
            IISManager.AddSite("RootSite", out bool _, 80);
            IISManager.AddApplicationPool("TestPool", "v4.0", out bool _);
        }

        /// <summary>
        /// Closes only the host; the environment variables, IIS state and changed setting remain
        /// for the rest of the process.
        /// </summary>
        public void Dispose() => host.Close();

        /// <summary>
        /// The agent reads its settings on every call. Mono rebuilds AppSettings from the loaded
        /// configuration on each read, so a setting is changed there. Returns the old value.
        /// </summary>
        internal static string SetAppSetting(string key, string value)
        {
            // Reaches Mono's private configSystem field and its cfg configuration through
            // reflection. If either field is absent, GetField returns null and this line throws.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var loaded = (System.Configuration.Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // The key must already exist in the loaded configuration: for a missing key the
            // indexer gives null, and reading Value throws. The change stays in memory and is
            // never saved.
            string old = loaded.AppSettings.Settings[key].Value;
            loaded.AppSettings.Settings[key].Value = value;
            return old;
        }
    }

    public class WebComponentTests : IClassFixture<MasterFixture>
    {
        private readonly MasterFixture master;
        /// <summary>
        /// Created for each test, so database rows never carry over from one test to the next, even
        /// though the fixture is shared.
        /// </summary>
        private readonly ConnectionData db = AdminDatabase.Create();
        private readonly Guid agentId = Guid.NewGuid(), componentId = Guid.NewGuid(), aic = Guid.NewGuid(), installationId = Guid.NewGuid(), ic = Guid.NewGuid();
        /// <summary>
        /// A unique path keeps each test's folder under the shared inetpub/RootSite, and its IIS
        /// application, apart from those of the other tests.
        /// </summary>
        private readonly string relativePath = "app" + Guid.NewGuid().ToString("N");

        public WebComponentTests(MasterFixture master)
        {
            this.master = master;
            // Seeds one web component installed at version 1.0.0, with KeepFolders set to logs and
            // web.config as its configuration file. The Profiles row reuses installationId as its
            // id, and Setting files every profile setting under that same id.
            Sql("INSERT INTO Components VALUES (@p0,'WebApp',1,'WebApp',@p1,1)", componentId, relativePath);
            Sql("INSERT INTO AgentComponents VALUES (@p0,@p1,@p2,'0',@p3,1,NULL)", Guid.NewGuid(), agentId, componentId, relativePath);
            Sql("INSERT INTO Installations (Id,DateAdded,Status,IsVerified) VALUES (@p0,'2024-01-01 00:00:00',0,0)", installationId);
            Sql("INSERT INTO InstallationComponents VALUES (@p0,@p1,@p2,'1.0.0')", ic, installationId, componentId);
            Sql("INSERT INTO InstallationComponentSettings VALUES (@p0,@p1,'KeepFolders','logs')", Guid.NewGuid(), ic);
            Sql("INSERT INTO InstallationComponentConfigurationFiles VALUES (@p0,@p1,'web.config',NULL)", Guid.NewGuid(), ic);
            Sql("INSERT INTO AgentInstallationComponents VALUES (@p0,@p1,@p2,NULL,'2024-01-01 00:00:00',NULL,0)", aic, agentId, ic);
            Sql("INSERT INTO Profiles VALUES (@p0,'Default',1,NULL)", installationId);
            // RootSite names the fixture's site, and App:Server is the value the packaged
            // web.config placeholder must take. The offline location is a folder name under files,
            // used by SetOfflineSite.
            Setting("Deploy.IIS.RootSite", "RootSite");
            Setting("App:Server", "db01");
            Setting("Deployment.Offline.ZipLocation", "offline");
            // Pool name and runtime version match the pool the fixture created.
            Sql("INSERT INTO WebComponents VALUES (@p0,@p1,'TestPool','v4.0')", Guid.NewGuid(), componentId);
            Directory.CreateDirectory(Path.Combine(master.Folder, "files", componentId.ToString()));
            // The package is placed at files/<componentId>/1.0.0.zip in the master's folder. Its
            // web.config carries two placeholders the install must fill in.
            File.Copy(AgentTests.MakeZip(master.Folder, "web.config", "<c s=\"{{config:App:Server}}\" e=\"{{deploy:EnvironmentId}}\" />", "bin/app.dll", "x"),
                Path.Combine(master.Folder, "files", componentId.ToString(), "1.0.0.zip"));
        }

        private void Sql(string sql, params object[] values)
        {
            // Opens a fresh connection for each statement, against this test's .sqlite file.
            using (var connection = new SQLiteConnection("Data Source=" + db.Database + ".sqlite"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                // Values bind by position as @p0, @p1 and so on, each passed as its ToString text,
                // so Guids are stored in their hyphenated form.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i].ToString());
                command.ExecuteNonQuery();
            }
        }

        private void Setting(string name, string value) =>
            Sql("INSERT INTO ProfileSettings (Id,ProfileId,Name,Value,IsClientSpecific,IsRequired,IsPublic) VALUES (@p0,@p1,@p2,@p3,0,0,0)", Guid.NewGuid(), installationId, name, value);

        private string SitePath => Path.Combine(master.Folder, "inetpub", "RootSite", relativePath);

        /// <summary>Queues the request as the service does and runs the Engine's loop step until it is done.</summary>
        private List<string> Run(AgentRequest request)
        {
            request.Id = Guid.NewGuid();
            request.AgentId = agentId;
            request.ConnectionData = db;
            // Counts the lines already logged, so only the calls this request causes are returned;
            // a missing log counts as zero.
            int before = File.Exists(master.Calls) ? File.ReadAllLines(master.Calls).Length : 0;
            var service = new DeploySlaveService();
            // The service only queues the request. Anything that is not one of the first three
            // types must be an UninstallRequest, or the cast throws.
            if (request is InstallRequest install) service.InstallComponent(install);
            else if (request is InstallConfigurationRequest config) service.InstallConfig(config);
            else if (request is StartComponentRequest start) service.StartComponent(start);
            else service.UninstallComponent((UninstallRequest)request);
            // HandleNextInstallRequest is private, so it is invoked by reflection on the Engine
            // singleton, repeatedly, until GetRequestResult reports this id finished.
            var step = typeof(Engine).GetMethod("HandleNextInstallRequest", BindingFlags.NonPublic | BindingFlags.Instance);
            while (!Engine.Instance.GetRequestResult(request.Id).IsFinished) step.Invoke(Engine.Instance, null);
            // The calls log is shared by the whole class. A line containing [" is kept only if it
            // names this test's agent installation, installation or component id; a line without
            // [" always passes.
            return File.ReadAllLines(master.Calls).Skip(before).Where(l => !l.Contains("[\"") || l.Contains(aic.ToString()) || l.Contains(installationId.ToString()) || l.Contains(componentId.ToString())).ToList();
        }

        /// <summary>
        /// Version 1.0.0 matches the zip name and the installation component row; the hash stays
        /// null when a test does not check it.
        /// </summary>
        private InstallRequest Install(string hash = null) => new InstallRequest
        {
            AgentComponentInstallationId = aic, ComponentId = componentId, EnvironmentId = installationId,
            VersionsToInstall = new List<ComponentVersion> { new ComponentVersion { Version = "1.0.0", PackageHash = hash } }
        };

        [Fact]
        public void InstallComponent_configures_and_installs_a_web_component_into_the_root_site()
        {
            // Plants a kept folder and a stray file first, so the install's cleanup can be
            // checked: logs survives through KeepFolders, and stale.txt must be removed.
            Directory.CreateDirectory(Path.Combine(SitePath, "logs"));
            File.WriteAllText(Path.Combine(SitePath, "logs", "kept.log"), "x");
            File.WriteAllText(Path.Combine(SitePath, "stale.txt"), "x");
            string zip = Path.Combine(master.Folder, "files", componentId.ToString(), "1.0.0.zip");
            // The expected hash is the package's SHA-256 as upper-case hex with no separators. For
            // example, bytes AB 01 give AB-01 from BitConverter and AB01 after Replace.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");

            var calls = Run(Install(hash));

            // The finish call's arguments must end with the version and true.
            Assert.Contains(calls, l => l.Contains("SetComponentInstallationAsFinished") && l.EndsWith("\"1.0.0\",true]"));
            // Both placeholders were replaced: App:Server by db01 from the profile settings, and
            // the environment id by installationId.
            Assert.Equal("<c s=\"db01\" e=\"" + installationId + "\" />", File.ReadAllText(Path.Combine(SitePath, "web.config")));
            Assert.True(File.Exists(Path.Combine(SitePath, "bin", "app.dll")) && File.Exists(Path.Combine(SitePath, "logs", "kept.log")));
            Assert.False(File.Exists(Path.Combine(SitePath, "stale.txt")));
            Assert.True(IISManager.ExistsApplication("RootSite", relativePath));
            Assert.Equal(Microsoft.Web.Administration.ObjectState.Started, IISManager.GetApplicationPoolState("TestPool"));
            using (var context = AdminDatabase.Context(db))
                Assert.Contains(context.AgentInstallationComponentsLogs.ToList(), l => l.Message == "Successfully installed component.");
        }

        [Fact]
        public void InstallComponent_without_configuration_files_is_skipped_and_reported_successful()
        {
            // With no configuration file rows, the install must leave the site untouched and still
            // report success.
            Sql("DELETE FROM InstallationComponentConfigurationFiles");

            var calls = Run(Install());

            Assert.Contains(calls, l => l.Contains("Skipping component installation."));
            Assert.Contains(calls, l => l.Contains("SetComponentInstallationAsFinished") && l.EndsWith("true]"));
            Assert.False(Directory.Exists(SitePath));
        }

        [Fact]
        public void InstallComponent_fails_on_a_hash_mismatch_and_on_a_missing_root_site_setting()
        {
            // "00" can never equal a 64-digit SHA-256 hex string, so the package is rejected and
            // the install is reported as failed.
            var calls = Run(Install("00"));
            Assert.Contains(calls, l => l.Contains("does not match the expected hash"));
            Assert.Contains(calls, l => l.Contains("SetComponentInstallationAsFinished") && l.EndsWith("false]"));

            Sql("DELETE FROM ProfileSettings WHERE Name = 'Deploy.IIS.RootSite'");
            // With the web server stopped for the install, it is started again after the failure
            // (here iisreset is missing, so both are reported as not done).
            var stopIIS = typeof(Configuration).GetProperty("StopIIS");
            // StopIIS is static and shared with the other tests, so it is reset in finally.
            stopIIS.SetValue(null, true);
            try { calls = Run(Install()); }
            finally { stopIIS.SetValue(null, false); }
            Assert.Contains(calls, l => l.Contains("RootSite' was not found"));
            Assert.Contains(calls, l => l.Contains("Could not stop IIS process."));
            Assert.Contains(calls, l => l.Contains("Could not start IIS process."));
            Assert.Contains(calls, l => l.Contains("SetComponentInstallationAsFinished") && l.EndsWith("false]"));
            // A missing root site setting leaves no application folder behind.
            Assert.False(Directory.Exists(SitePath));
        }

        [Fact]
        public void InstallConfig_reapplies_the_configuration_and_starts_the_component()
        {
            // After a full install, a changed App:Server value must reach web.config through
            // reapplying the configuration alone.
            Run(Install());
            Sql("UPDATE ProfileSettings SET Value = 'db02' WHERE Name = 'App:Server'");

            var calls = Run(new InstallConfigurationRequest { AgentComponentInstallationId = aic, ComponentId = componentId, Version = new ComponentVersion { Version = "1.0.0" } });

            Assert.Contains("s=\"db02\"", File.ReadAllText(Path.Combine(SitePath, "web.config")));
            Assert.Contains(calls, l => l.Contains("FinishReapplyConfiguration"));
            Assert.Contains(calls, l => l.Contains("SetComponentAsStarted") && l.EndsWith("true]"));
        }

        [Fact]
        public void StartComponent_reports_a_web_component_started()
        {
            // Runs with no install beforehand, using only the seeded rows.
            var calls = Run(new StartComponentRequest { AgentComponentInstallationId = aic, ComponentId = componentId });

            Assert.Contains(calls, l => l.Contains("Component WebApp successfully started."));
            Assert.Contains(calls, l => l.Contains("SetComponentAsStarted") && l.EndsWith("true]"));
        }

        [Fact]
        public void UninstallComponent_removes_the_application_and_its_folder()
        {
            Run(Install());
            Assert.True(IISManager.ExistsApplication("RootSite", relativePath));

            // The request carries only the component id; Run supplies the agent and the database.
            Run(new UninstallRequest { ComponentId = componentId });

            Assert.False(IISManager.ExistsApplication("RootSite", relativePath));
            Assert.False(Directory.Exists(SitePath));
        }

        [Fact]
        public void SetOfflineSite_puts_app_offline_into_the_site_and_the_components_then_deletes_it()
        {
            // The folder name matches the offline setting seeded in the constructor. Overwrite
            // allows the copy when the shared files folder already holds the zip.
            Directory.CreateDirectory(Path.Combine(master.Folder, "files", "offline"));
            File.Copy(AgentTests.MakeZip(master.Folder, "app_offline.htm", "offline"), Path.Combine(master.Folder, "files", "offline", "app_offline.zip"), true);
            Directory.CreateDirectory(SitePath);
            // The offline zip location is read from the settings the last request loaded.
            ComponentConfigurator.Instance.ResetInstance(db);
            var service = new DeploySlaveService();

            // With the component list and false, app_offline.htm must land in the component's
            // folder and in the site root.
            service.SetOfflineSite(db, installationId, new List<Guid> { componentId }, false);
            Assert.Equal("offline", File.ReadAllText(Path.Combine(SitePath, "app_offline.htm")));
            Assert.True(File.Exists(Path.Combine(master.Folder, "inetpub", "RootSite", "app_offline.htm")));

            // With true and no list, no file starting with app_offline may remain anywhere under
            // the root site, whichever test created it.
            service.SetOfflineSite(db, installationId, null, true);
            Assert.Empty(Directory.GetFiles(Path.Combine(master.Folder, "inetpub", "RootSite"), "app_offline*", SearchOption.AllDirectories));
        }

        [Fact]
        public void CleanFolder_keeps_the_KeepFolders_entries_and_app_offline()
        {
            // Plants files inside and outside the kept folders, plus app_offline.htm at the top.
            string folder = AgentTests.NewFolder();
            foreach (var file in new[] { "logs/a.log", "App_Data/files/f.txt", "App_Data/other.txt", "bin/app.dll", "app_offline.htm" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), "x");
            }

            // The setting is split on both ; and , and the trailing empty entry keeps nothing.
            // App_Data/files keeps only that subfolder, not its App_Data siblings, and
            // app_offline.htm is kept although unlisted.
            new WebComponentInstaller(null, null).CleanFolder(folder, new Component { Settings = new Dictionary<string, string> { { "KeepFolders", "logs;App_Data/files," } } });

            // Paths are made relative by dropping the folder and its separator, and backslashes
            // become slashes, so the comparison is the same on every platform.
            var left = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f);
            Assert.Equal(new[] { "App_Data/files/f.txt", "app_offline.htm", "logs/a.log" }, left);
        }

        [Fact]
        public void ReplaceFile_copies_the_file_a_component_setting_names_over_the_configuration_file()
        {
            string folder = AgentTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "web.config"), "packaged");
            File.WriteAllText(Path.Combine(folder, "web.prod.config"), "prod");
            // ReplaceFile is private and is invoked on the Engine singleton with the target path,
            // the configuration file row and the component.
            var replace = typeof(Engine).GetMethod("ReplaceFile", BindingFlags.NonPublic | BindingFlags.Instance);
            var file = new DL.InstallationComponentConfigurationFile { Name = "web.config" };

            replace.Invoke(Engine.Instance, new object[] { Path.Combine(folder, "web.config"), file, new Component { PackagePath = folder, Settings = new Dictionary<string, string>() } });
            // When no setting is named after the file, the packaged web.config stays.
            Assert.Equal("packaged", File.ReadAllText(Path.Combine(folder, "web.config")));

            // The key WEB.CONFIG is expected to match web.config even though the dictionary uses
            // the default case-sensitive comparer. The named file is taken from PackagePath.
            replace.Invoke(Engine.Instance, new object[] { Path.Combine(folder, "web.config"), file, new Component { PackagePath = folder, Settings = new Dictionary<string, string> { { "WEB.CONFIG", "web.prod.config" } } } });
            Assert.Equal("prod", File.ReadAllText(Path.Combine(folder, "web.config")));
        }
    }
}
