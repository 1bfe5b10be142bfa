/*
 * Tests the package archiver, the request engine and the updater service. It also provides two
 * helpers that other test classes reuse: a unique temporary folder, and a zip built from
 * alternating entry names and contents. One test checks that extraction lays files out as
 * InstallationPath/component/version, and another that an entry pointing outside the destination
 * is rejected before anything is written.
 */
using System;
using System.IO;
using System.IO.Compression;
using SELDANOR.Common;
using SELDANOR.Deploy.Calralia;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using Xunit;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// The Guid in "N" format makes a new folder under temp/calralia-tests for each call. Other
        /// test classes use it as their scratch space.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "calralia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The arguments alternate entry name and text content, and a name may include folders
        /// ("bin/app.dll") or a parent step ("../escaped.txt").
        /// </summary>
        internal static string MakeZip(string folder, params string[] entriesAndContents)
        {
            string zipPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < entriesAndContents.Length; i += 2)
                {
                    // Disposing the writer closes the entry before the next one is created. A
                    // ZipArchive in Create mode allows only one open entry at a time.
                    using (var writer = new StreamWriter(archive.CreateEntry(entriesAndContents[i]).Open()))
                    {
                        writer.Write(entriesAndContents[i + 1]);
                    }
                }
            }
            return zipPath;
        }

        [Fact]
        public void ExtractPackage_puts_the_files_under_component_and_version()
        {
            var componentId = Guid.NewGuid();
            string zip = MakeZip(NewFolder(), "web.config", "<configuration />", "bin/app.dll", "x");

            string path = Archiver.Instance.ExtractPackage(componentId, new ComponentVersion { Version = "1.2.0" }, zip);

            // The extraction path is InstallationPath, then the component id, then the version
            // string ("1.2.0").
            Assert.Equal(Path.Combine(Configuration.InstallationPath, componentId.ToString(), "1.2.0"), path);
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(path, "web.config")));
            Assert.True(File.Exists(Path.Combine(path, "bin", "app.dll")));
        }

        [Fact]
        public void ExtractArchive_refuses_an_entry_that_leaves_the_destination()
        {
            string folder = NewFolder();
            string destination = Path.Combine(folder, "out");
            string zip = MakeZip(folder, "../escaped.txt", "x");

            // "../escaped.txt" would resolve into folder itself, outside "out", so extraction
            // throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Archiver.Instance.ExtractArchive(zip, destination));
            // The file at the resolved outside location must not exist, proving nothing was
            // written there before the throw.
            Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
        }

        [Fact]
        public void AddRequest_ignores_null_refuses_no_agent_and_tracks_the_request()
        {
            // A null request is ignored without an exception, while a request with no AgentId
            // raises HandledException.
            Engine.Instance.AddRequest(null);
            Assert.Throws<HandledException>(() => Engine.Instance.AddRequest(new StartComponentRequest { Id = Guid.NewGuid() }));

            var request = new StartComponentRequest { Id = Guid.NewGuid(), AgentId = Guid.NewGuid() };
            Engine.Instance.AddRequest(request);

            // An accepted request can be looked up by its id and returns the same object, not yet
            // finished. An unknown id returns null.
            var result = Engine.Instance.GetRequestResult(request.Id);
            Assert.Same(request, result.Request);
            Assert.False(result.IsFinished);
            Assert.Null(Engine.Instance.GetRequestResult(Guid.NewGuid()));
        }

        [Fact]
        public void UpdaterService_reports_the_installed_version_from_settings()
        {
            var service = new UpdaterService();
            // The expected "1.0.0" is the installed version taken from the test settings.
            Assert.Equal("1.0.0", service.GetInstalledVersion());
            Assert.True(service.IsWorking());
        }
    }
}
