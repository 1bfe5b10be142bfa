using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.IIS;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.SettingsVerification;
using Xunit;
using Environment = System.Environment;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class CommandAndServiceTests : IClassFixture<MasterFixture>
    {
        /// <summary>
        /// The MasterFixture supplies Folder, the files it serves, and Calls, the log of calls made
        /// to it.
        /// </summary>
        private readonly MasterFixture master;

        public CommandAndServiceTests(MasterFixture master)
        {
            this.master = master;
        }

        /// <summary>
        /// These ids are static and shared by all tests in the class, which works because each test
        /// seeds a separate admin database.
        /// </summary>
        private static readonly Guid Agent = Guid.NewGuid(), Batch = Guid.NewGuid();

        private static Guid AddComponent(ConnectionData cd, ComponentTypes type, bool active = true, string url = null, bool ignore = false, Guid? id = null)
        {
            using (var db = AdminDatabase.Context(cd))
            {
                // The component itself is always active. The active parameter only sets the agent
                // component's IsActive.
                var component = new DL.Component { Id = id ?? Guid.NewGuid(), Name = "C" + type, DeployName = "C" + type, Type = (short)type, IsActive = true };
                var agentComponent = new AgentComponent { Id = Guid.NewGuid(), AgentId = Agent, Component = component, IsActive = active, DeployRelativePath = "pm" };
                db.AgentComponents.Add(agentComponent);
                // A URL becomes the agent component's SendCommandUrl setting. Without one, there
                // is nothing to post to.
                if (url != null) db.AgentComponentSettings.Add(new AgentComponentSetting { Id = Guid.NewGuid(), AgentComponent = agentComponent, Name = "SendCommandUrl", Value = url });
                // IgnoreClearCache is a component-level setting, so the component is skipped for
                // ClearCache.
                if (ignore) db.ComponentSettings.Add(new ComponentSetting { Id = Guid.NewGuid(), Component = component, Name = "IgnoreClearCache", Value = "true" });
                // The step's DateSent starts at 2000-01-01 so tests can tell whether sending
                // restamped it (Year > 2000). DateReceived starts null.
                db.CommandBatchesSteps.Add(new CommandBatchesStep { Id = Guid.NewGuid(), AgentComponent = agentComponent, BatchId = Batch, DateSent = new DateTime(2000, 1, 1) });
                db.SaveChanges();
                return agentComponent.Id;
            }
        }

        private static CommandBatchesStep Step(ConnectionData cd, Guid agentComponentId)
        {
            // This opens a new context to read the step as currently stored. Each seeded agent
            // component has exactly one step.
            using (var db = AdminDatabase.Context(cd)) return db.CommandBatchesSteps.Single(s => s.AgentComponentId == agentComponentId);
        }

        /// <summary>Sends a command while a listener on 8897 answers (500 under /fail/) and records "path body".</summary>
        private static List<string> SendCommand(ConnectionData cd)
        {
            var received = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8897/");
            listener.Start();
            // The tuple carries both the listener and the list into the callback. Only one context
            // is awaited at a time.
            listener.BeginGetContext(Answer, Tuple.Create(listener, received));
            try
            {
                // The request targets the shared agent and batch with command ClearCache and a
                // JSON data string.
                Engine.Instance.SendCommand(new SendCommandRequest { AgentId = Agent, BatchId = Batch, ConnectionData = cd, Command = "ClearCache", Data = "{\"region\":\"all\"}" });
            }
            finally { listener.Close(); }
            return received;
        }

        private static void Answer(IAsyncResult result)
        {
            var state = (Tuple<HttpListener, List<string>>)result.AsyncState;
            // The pending callback also completes once the listener is closed. Returning when it
            // no longer listens keeps EndGetContext off a closed listener.
            if (!state.Item1.IsListening) return;
            HttpListenerContext context = state.Item1.EndGetContext(result);
            // This records the URL path and the body as one string, for example "/web/SendCommand
            // command=...".
            state.Item2.Add(context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
            // Paths under /fail/ get status 500, which the engine should store as the step's
            // error.
            context.Response.StatusCode = context.Request.Url.AbsolutePath.StartsWith("/fail/") ? 500 : 200;
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write("{}");
            // Re-arming after each answer lets one SendCommand reach several components.
            state.Item1.BeginGetContext(Answer, state);
        }

        [Fact]
        public void SendCommand_posts_to_active_components_that_do_not_ignore_it_and_closes_their_step()
        {
            ConnectionData cd = AdminDatabase.Create();
            Guid web = AddComponent(cd, ComponentTypes.Web, url: "http://127.0.0.1:8897/web");
            Guid inactive = AddComponent(cd, ComponentTypes.Web, active: false, url: "http://127.0.0.1:8897/inactive");
            Guid ignoring = AddComponent(cd, ComponentTypes.Normal, url: "http://127.0.0.1:8897/ignoring", ignore: true);

            List<string> received = SendCommand(cd);

            // Only the active, non-ignoring component is posted to, with form-encoded fields. The
            // JSON {"region":"all"} is URL-encoded in the body.
            Assert.Equal(new[] { "/web/SendCommand command=ClearCache&data=%7B%22region%22%3A%22all%22%7D" }, received);
            CommandBatchesStep step = Step(cd, web);
            // The step was restamped after the 2000 sentinel and received no earlier than it was
            // sent.
            Assert.True(step.DateSent.Year > 2000 && step.DateReceived >= step.DateSent);
            Assert.Null(step.Error);
            // The inactive and ignoring components' steps are left open, with DateReceived still
            // null.
            Assert.Null(Step(cd, inactive).DateReceived);
            Assert.Null(Step(cd, ignoring).DateReceived);
        }

        [Fact]
        public void SendCommand_closes_the_step_with_the_error_when_there_is_no_url_or_the_post_fails()
        {
            ConnectionData cd = AdminDatabase.Create();
            Guid noUrl = AddComponent(cd, ComponentTypes.Normal);
            Guid failing = AddComponent(cd, ComponentTypes.WindowsService, url: "http://127.0.0.1:8897/fail");

            SendCommand(cd);

            CommandBatchesStep step = Step(cd, noUrl);
            // With no URL the step closes with an error that names the component (CNormal).
            // DateSent keeps the 2000 sentinel, because nothing was sent.
            Assert.Equal("No command url configured for component CNormal", step.Error);
            Assert.Equal(2000, step.DateSent.Year);
            Assert.NotNull(step.DateReceived);
            step = Step(cd, failing);
            // A 500 answer is stored as an error containing "answered 500", and the send and
            // receive dates are still stamped.
            Assert.Contains("answered 500", step.Error);
            Assert.True(step.DateSent.Year > 2000 && step.DateReceived >= step.DateSent);
        }

        [Fact]
        public void UpdateEdmxCommand_replaces_the_installed_entities_dll_with_the_masters_and_keeps_a_backup()
        {
            ConnectionData cd = AdminDatabase.Create();
            // The component uses Constants.PMComponentId, and its DeployRelativePath is "pm".
            AddComponent(cd, ComponentTypes.Web, id: Constants.PMComponentId);
            using (var db = AdminDatabase.Context(cd))
            {
                // The default profile maps Deploy.IIS.RootSite to "RootSite", and that site's
                // physical path is where the pm folder is looked for.
                var profile = new Profile { Id = Guid.NewGuid(), Name = "Default", IsDefault = true };
                db.ProfileSettings.Add(new ProfileSetting { Id = Guid.NewGuid(), Profile = profile, Name = "Deploy.IIS.RootSite", Value = "RootSite" });
                db.SaveChanges();
            }
            // The stubs/bin folder lies four levels above the test output.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending it to PATH makes its executables win over installed ones. The old PATH is
            // restored in the finally below.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // This is the installed entities DLL the command replaces, at RootSite/pm/bin, seeded
            // here with "old".
            string bin = Path.Combine(IISManager.GetSitePhysicalPath("RootSite"), "pm", "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "SELDANOR.PM.DAL.Entities.dll"), "old");
            Directory.CreateDirectory(Path.Combine(master.Folder, "files", "updatededmx"));
            // The master serves "new" under files/updatededmx, and the command downloads it from
            // there.
            File.WriteAllText(Path.Combine(master.Folder, "files", "updatededmx", "SELDANOR.PM.DAL.Entities.dll"), "new");

            // The script is run from a folder whose path has a space.
            string scripts = Path.Combine(AgentTests.NewFolder(), "edmx scripts");
            Directory.CreateDirectory(scripts);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "backupedmx.ps1"), Path.Combine(scripts, "backupedmx.ps1"));
            // SetAppSetting returns the previous value, which the finally below puts back.
            string scriptsSetting = MasterFixture.SetAppSetting("APP:PowershellScriptsFolder", scripts);

            try { Engine.Instance.SendCommand(new SendCommandRequest { AgentId = Agent, ConnectionData = cd, Command = "UpdateEdmxCommand", Data = "" }); }
            finally { Environment.SetEnvironmentVariable("PATH", path); MasterFixture.SetAppSetting("APP:PowershellScriptsFolder", scriptsSetting); }

            // The command asked the master for the DLL by its relative path.
            Assert.Contains("DownloadFile [\"updatededmx/SELDANOR.PM.DAL.Entities.dll\"]", File.ReadAllText(master.Calls));
            Assert.Equal("new", File.ReadAllText(Path.Combine(bin, "SELDANOR.PM.DAL.Entities.dll")));
            // The old content survives as exactly one backup named
            // SELDANOR.PM.DAL.Entities.dll.*.bak.
            Assert.Equal("old", File.ReadAllText(Directory.GetFiles(bin, "SELDANOR.PM.DAL.Entities.dll.*.bak").Single()));
        }

        [Fact]
        public void CheckSetting_answers_for_virtual_existing_and_missing_paths_and_needs_the_service_manager()
        {
            var service = new DeploySlaveService();
            string folder = AgentTests.NewFolder();
            // Each check wraps a setting type and value into a VerifySettingsRequest.
            Func<ProfileSettingType, string, VerificationMessage> check = (type, value) => service.CheckSetting(new VerifySettingsRequest { Type = type, Value = value });

            // A virtual path ("~/app") cannot be checked on disk and yields a warning. An existing
            // folder gives "Success", and a missing one gives an error.
            Assert.Equal(LogEntryTypes.Warning, check(ProfileSettingType.PhysicalPath, "~/app").Type);
            Assert.Equal("Success", check(ProfileSettingType.PhysicalPath, folder).Message);
            Assert.Equal(LogEntryTypes.Error, check(ProfileSettingType.PhysicalPath, Path.Combine(folder, "missing")).Type);
            // Mono has no service control manager: ServiceController.GetServices throws.
            Assert.Throws<NotImplementedException>(() => check(ProfileSettingType.Service, "Spooler"));
        }

        [Fact]
        public void StartComponent_of_a_windows_service_fails_at_the_service_manager_and_reports_it()
        {
            ConnectionData cd = AdminDatabase.Create();
            Guid component = Guid.NewGuid();
            AddComponent(cd, ComponentTypes.WindowsService, id: component);
            var request = new StartComponentRequest { Id = Guid.NewGuid(), AgentId = Agent, ComponentId = component, AgentComponentInstallationId = Guid.NewGuid(), ConnectionData = cd };
            // The configurator singleton is reset onto this test's database before the start
            // request runs.
            ComponentConfigurator.Instance.ResetInstance(cd);

            new DeploySlaveService().StartComponent(request);
            // The private HandleNextInstallRequest is invoked repeatedly on this thread until the
            // request's result reports finished. This makes the test independent of any
            // scheduling.
            var step = typeof(Engine).GetMethod("HandleNextInstallRequest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            while (!Engine.Instance.GetRequestResult(request.Id).IsFinished) step.Invoke(Engine.Instance, null);

            // The failed start is reported to the master as SetComponentAsStarted with the
            // installation id and false.
            Assert.Contains("SetComponentAsStarted [\"" + request.AgentComponentInstallationId + "\",false]", File.ReadAllText(master.Calls));
        }
    }
}
