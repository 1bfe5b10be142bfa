/*
 * Checks the admin-database repositories and the component configurator against a SQLite database
 * that AdminDatabase.Create builds for each test instance. Each test first seeds rows through
 * Save, which adds whole object graphs in one context. It then reads them back through a
 * repository opened on the admin connection string, or through a fresh context to see exactly what
 * was written. The builder helpers link new entities with fresh Guids, so no two tests share keys.
 * The settings tests pin down merge order (defaults, installation values, default and master
 * profiles) and how placeholders are resolved.
 */
using System;
using System.IO;
using System.Linq;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DacPac.DL;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using Xunit;
using Component = SELDANOR.Deploy.Calralia.DL.Component;

namespace SELDANOR.Deploy.Calralia.Tests
{
    /// <summary>The repositories on a SQLite admin database made from the shipped schema.</summary>
    public class AdminDatabaseTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// freshly created admin database.
        /// </summary>
        private readonly ConnectionData cd = AdminDatabase.Create();

        /// <summary>
        /// The repositories under test take this admin connection string, while Save and the
        /// read-backs open contexts straight from cd.
        /// </summary>
        private string Admin { get { return DatabasesManager.GetAdminConnectionString(cd); } }

        /// <summary>
        /// Each object goes into the DbSet of its runtime type, so one call can mix entity kinds.
        /// Entity Framework's Add also attaches related objects reachable through navigation
        /// properties, so passing a run also stores its installation component, component and
        /// installation. A single SaveChanges writes them all together.
        /// </summary>
        private void Save(params object[] rows)
        {
            using (var context = AdminDatabase.Context(cd))
            {
                foreach (var row in rows)
                    context.Set(row.GetType()).Add(row);
                context.SaveChanges();
            }
        }

        private static InstallationComponent NewInstallationComponent()
        {
            // This builds a full chain of installation component, component named "web" and
            // installation, so saving any run that points at it stores the whole chain.
            return new InstallationComponent { Id = Guid.NewGuid(), Component = new Component { Id = Guid.NewGuid(), Name = "web" }, Installation = new Installation { Id = Guid.NewGuid(), DateAdded = DateTime.Now } };
        }

        private static AgentInstallationComponent NewRun(InstallationComponent ic, DateTime start)
        {
            return new AgentInstallationComponent { Id = Guid.NewGuid(), AgentId = Guid.NewGuid(), InstallationComponent = ic, StartDate = start };
        }

        /// <summary>
        /// Settings are read two strings at a time as name then value, so ("A", "2", "B", "3")
        /// gives A=2 and B=3. A null master makes the profile a root.
        /// </summary>
        private static Profile NewProfile(Profile master, bool isDefault, params string[] namesAndValues)
        {
            var profile = new Profile { Id = Guid.NewGuid(), Name = "p", IsDefault = isDefault, MasterProfile = master };
            for (int i = 0; i < namesAndValues.Length; i += 2)
                profile.ProfileSettings.Add(new ProfileSetting { Id = Guid.NewGuid(), Name = namesAndValues[i], Value = namesAndValues[i + 1] });
            return profile;
        }

        [Fact]
        public void ComponentSettings_are_the_defaults_replaced_by_the_installation_values()
        {
            var ic = NewInstallationComponent();
            ic.InstallationComponentSettings.Add(new InstallationComponentSetting { Id = Guid.NewGuid(), Code = "Port", Value = "8080" });
            var run = NewRun(ic, DateTime.Now);
            // The component's defaults are Port=80 and Site=web, and the installation overrides
            // only Port with 8080.
            Save(run, new ComponentSetting { Id = Guid.NewGuid(), Component = ic.Component, Name = "Port", Value = "80" },
                new ComponentSetting { Id = Guid.NewGuid(), Component = ic.Component, Name = "Site", Value = "web" });

            var repository = new ComponentsRepository(Admin);
            // Without a run id only the component defaults apply, so Port stays "80".
            Assert.Equal("80", repository.GetSettings(ic.Component.Id)["Port"]);
            // With the run id, the installation value replaces the default of the same name
            // ("8080"), and Site, which has no installation value, keeps its default.
            var settings = repository.GetSettings(ic.Component.Id, run.Id);
            Assert.Equal("8080", settings["Port"]);
            Assert.Equal("web", settings["Site"]);
        }

        [Fact]
        public void ProfileSettings_fall_back_to_the_default_profile_child_wins_and_placeholders_solve_through_the_masters()
        {
            // This is a three-level chain: root (Host=srv) is the master of the default profile
            // (A=2, B=3), which is the master of child (A=1, Url).
            var root = NewProfile(null, false, "Host", "srv");
            var master = NewProfile(root, true, "A", "2", "B", "3");
            var child = NewProfile(master, false, "A", "1", "Url", "http://[host]:80/[Missing]");
            // Saving child stores its master and root through the navigation graph.
            Save(child);

            var settings = new SettingsRepository(Admin).GetSettings(child.Id);
            // The child's own A=1 wins over the master's A=2, while B exists only on the master
            // and is inherited as "3".
            Assert.Equal("1", settings["A"]);
            Assert.Equal("3", settings["B"]);
            Assert.Equal("http://srv:80/", settings["Url"]);

            // Both a null id and an id with no profile fall back to the default profile, whose A
            // is "2".
            foreach (var id in new Guid?[] { null, Guid.NewGuid() })
                Assert.Equal("2", new SettingsRepository(Admin).GetSettings(id)["A"]);
        }

        [Fact]
        public void AddComponentLog_returns_the_installation_and_writes_nothing_for_an_unknown_run()
        {
            var run = NewRun(NewInstallationComponent(), DateTime.Now);
            Save(run);

            var repository = new InstallationRepository(Admin);
            // A known run returns the id of its component's installation.
            Assert.Equal(run.InstallationComponent.Installation.Id, repository.AddComponentLog(run.Id, "copied", 1, "files"));
            // An unknown run id returns Guid.Empty. The Single below then proves no log row was
            // written for it.
            Assert.Equal(Guid.Empty, repository.AddComponentLog(Guid.NewGuid(), "lost", 1));

            var log = AdminDatabase.Context(cd).AgentInstallationComponentsLogs.Single();
            Assert.Equal(run.Id, log.AgentInstallationComponentId);
            Assert.Equal("copied", log.Message);
        }

        [Fact]
        public void Item_log_sets_version_and_link_only_after_installing_and_the_status_reads_back()
        {
            var run = NewRun(NewInstallationComponent(), DateTime.Now);
            var item = new InstallationComponentItem { Id = Guid.NewGuid(), Date = DateTime.Now };
            Save(run, item);

            // At Installing the status is stored, but the item's Version stays null.
            new InstallationRepository(Admin).UpdateComponentInstallationItemLog(item.Id, run.Id, InstallationStatus.Installing, "1.0");
            Assert.Equal(InstallationStatus.Installing, new InstallationRepository(Admin).GetComponentInstallationItemStatus(item.Id));
            Assert.Null(AdminDatabase.Context(cd).InstallationComponentItems.Single().Version);

            // Success stores the version ("1.2") and links the item to the run's installation
            // component.
            new InstallationRepository(Admin).UpdateComponentInstallationItemLog(item.Id, run.Id, InstallationStatus.Success, "1.2");
            Assert.Equal(InstallationStatus.Success, new InstallationRepository(Admin).GetComponentInstallationItemStatus(item.Id));
            var stored = AdminDatabase.Context(cd).InstallationComponentItems.Single();
            Assert.Equal("1.2", stored.Version);
            Assert.Equal(run.InstallationComponent.Id, stored.InstallationComponentId);

            // An unknown item id makes the update return null, and reading the status of an
            // unknown item yields NotComplete.
            Assert.Null(new InstallationRepository(Admin).UpdateComponentInstallationItemLog(Guid.NewGuid(), run.Id, InstallationStatus.Success, "1.2"));
            Assert.Equal(InstallationStatus.NotComplete, new InstallationRepository(Admin).GetComponentInstallationItemStatus(Guid.NewGuid()));
        }

        [Fact]
        public void The_run_for_an_item_is_the_latest_started_one()
        {
            var ic = NewInstallationComponent();
            var latest = NewRun(ic, DateTime.Now);
            var item = new InstallationComponentItem { Id = Guid.NewGuid(), InstallationComponent = ic, Date = DateTime.Now };
            var unlinked = new InstallationComponentItem { Id = Guid.NewGuid(), Date = DateTime.Now };
            // The runs start one day ago, now and one hour ago, and they are saved out of order,
            // so the result has to come from StartDate rather than insertion order. The unlinked
            // item has no installation component.
            Save(NewRun(ic, DateTime.Now.AddHours(-1)), latest, NewRun(ic, DateTime.Now.AddDays(-1)), item, unlinked);

            var repository = new InstallationRepository(Admin);
            Assert.Equal(latest.Id, repository.GetAgentComponentInstallationIdForInstallationComponentItem(item.Id));
            // An item with no installation component has no run and yields Guid.Empty.
            Assert.Equal(Guid.Empty, repository.GetAgentComponentInstallationIdForInstallationComponentItem(unlinked.Id));
        }

        [Fact]
        public void Databases_to_update_are_those_of_companies_marked_for_automatic_update()
        {
            Guid app = Guid.NewGuid(), otherApp = Guid.NewGuid();
            var instance = new Instance { Id = Guid.NewGuid(), Name = "sql1", Username = "sa", Password = "encoded" };
            var auto = new Company { Id = Guid.NewGuid(), Name = "auto", AutomaticUpdate = true };
            var manual = new Company { Id = Guid.NewGuid(), Name = "manual" };
            Func<Company, Guid, string, CompanyDatabas> database = (company, application, name) => new CompanyDatabas
            {
                Id = Guid.NewGuid(), DatabaseName = name, Instance = instance, DateAdded = DateTime.Now,
                CompanyApplication = new CompanyApplication { Id = Guid.NewGuid(), Company = company, ApplicationId = application }
            };
            // The auto company has two databases in different applications, and the manual company
            // has one.
            Save(database(auto, app, "a1"), database(auto, otherApp, "a2"), database(manual, app, "m1"));

            var repository = new DatabaseRepository(Admin);
            // Without an application filter, both databases of the auto company are returned. They
            // are sorted here because the repository's order is not asserted.
            Assert.Equal(new[] { "a1", "a2" }, repository.GetDatabasesToAutomaticallyUpdate().Select(el => el.Database).OrderBy(el => el));
            // Filtering by app leaves only a1. The instance name, user and password come from the
            // linked Instance row.
            var one = repository.GetDatabasesToAutomaticallyUpdate(app).Single();
            Assert.Equal(new[] { "a1", "sql1", "sa", "encoded" }, new[] { one.Database, one.Instance, one.Username, one.Password });
            Assert.Equal(auto.Id, one.CompanyId);

            // The lookup by database name ignores AutomaticUpdate, so the manual company is found.
            // An unknown name gives Guid.Empty.
            Assert.Equal(manual.Id, repository.GetCompanyIdByDatabase("m1"));
            Assert.Equal(Guid.Empty, repository.GetCompanyIdByDatabase("none"));
        }

        [Fact]
        public void RegisterPackage_returns_the_same_id_for_the_same_name_and_version()
        {
            // PackagesRepository works on a connection string for DeployEntities rather than the
            // admin string used above.
            string deploy = DatabasesManager.GenerateConnectionString("DeployEntities", cd);
            Guid id = new PackagesRepository(deploy).RegisterPackage("db", "1.0");

            Assert.Equal(id, new PackagesRepository(deploy).RegisterPackage("db", "1.0"));
            Assert.NotEqual(id, new PackagesRepository(deploy).RegisterPackage("db", "1.1"));
            // Registering "db" "1.0" twice and "1.1" once leaves exactly two package rows.
            Assert.Equal(2, new DeployEntities(deploy).Packages.Count());
        }

        [Fact]
        public void ApplyConfigurations_fills_config_and_deploy_placeholders_from_the_default_profile()
        {
            // The default profile has Db:Name="[Host]/data" and Title="a<b", and its master (root)
            // supplies Host=srv.
            Save(NewProfile(NewProfile(null, false, "Host", "srv"), true, "Db:Name", "[Host]/data", "Title", "a<b"));
            string file = Path.Combine(AgentTests.NewFolder(), "web.config");
            // The file mixes an upper-case CONFIG prefix, a deploy value, an unknown config name
            // and an unknown prefix.
            File.WriteAllText(file, "<add db=\"{{config:Db:Name}}\" title=\"{{CONFIG:Title}}\" env=\"{{deploy:EnvironmentId}}\" none=\"{{config:None}}{{other:Host}}\" />");
            var request = new InstallRequest { ConnectionData = cd, EnvironmentId = Guid.NewGuid() };

            // The configurator is a singleton, so it is reset before and after (in finally) so
            // that state from other tests neither affects this one nor outlives it.
            ComponentConfigurator.Instance.ResetInstance();
            try
            {
                ComponentConfigurator.Instance.ApplyConfigurations(file, request);
            }
            finally
            {
                ComponentConfigurator.Instance.ResetInstance();
            }

            // Db:Name resolves through the master to "srv/data", and Title is XML-escaped to
            // "a&lt;b". EnvironmentId comes from the request, and both the unknown config name and
            // the "other" prefix become empty.
            Assert.Equal("<add db=\"srv/data\" title=\"a&lt;b\" env=\"" + request.EnvironmentId + "\" none=\"\" />", File.ReadAllText(file));
        }
    }
}
