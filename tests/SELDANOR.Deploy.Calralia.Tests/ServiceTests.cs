using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class ServiceTests
    {
        private static string Repository(params string[] parts)
        {
            // Climbs four folders up from the test assembly's base directory and joins the parts
            // below that; GetFullPath folds the .. steps into a plain absolute path.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", Path.Combine(parts)));
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms for at most seconds*10 rounds, so 60 allows 600 sleeps, about a
            // minute. The condition is checked once more at the end, so the result reflects the
            // last state even when the loop ran out.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private static Process Start(string program, string arguments, string folder)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = folder };
            // Puts stubs/bin ahead of the inherited PATH, so the child finds programs it looks up
            // by name there first.
            start.EnvironmentVariables["PATH"] = Repository("stubs", "bin") + Path.PathSeparator + start.EnvironmentVariables["PATH"];
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        [Fact]
        public void A_second_argument_0_runs_no_service()
        {
            var start = new ProcessStartInfo("mono", Repository("SELDANOR.Deploy.Calralia", "bin", "Debug", "SELDANOR.Deploy.Calralia.exe") + " \" \" 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AgentTests.NewFolder()
            };
            using (var process = Process.Start(start))
            {
                // Both streams are read to the end before the wait, and the checks below run on
                // the two joined together.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // The quoted blank and 0 arrive as two arguments, " " and "0", and the output must
                // list both.
                Assert.Contains("Started with arguments: [\" \",\"0\"]", output);
                Assert.DoesNotContain("mono-service", output);
            }
        }

        [Fact]
        public void Service_start_opens_the_hosts_registers_with_the_master_and_stop_closes_them()
        {
            // Both run as their users run them, each a process of its own: the master stand-in, then
            // the agent under mono-service.
            string folder = AgentTests.NewFolder();
            string calls = Path.Combine(folder, "calls.log");
            var master = Start("mono", Repository("stubs", "DeployMaster", "bin", "Debug", "DeployMaster.exe") + " serve . calls.log", folder);
            // Gives the master process time to start listening before the agent registers with it.
            Thread.Sleep(3000);
            // --no-daemon keeps mono-service in the foreground, so agent.Id is the process that
            // later gets SIGTERM; -d sets its working folder and -l its lock file.
            var agent = Start("mono-service", "--no-daemon -d:" + folder + " -l:" + Path.Combine(folder, "agent.lock") + " " + Repository("SELDANOR.Deploy.Calralia", "bin", "Debug", "SELDANOR.Deploy.Calralia.exe"), folder);
            var web = new WebClient();
            try
            {
                // Registration is only visible through the master's call log: a GetServerId call
                // whose first argument is this machine's name.
                Assert.True(WaitFor(() => File.Exists(calls) && File.ReadAllText(calls).Contains(" GetServerId [\"" + Environment.MachineName + "\""), 60));
                Assert.Equal("\"1.0.0\"", web.DownloadString("http://127.0.0.1:8104/UpdaterService/web/GetInstalledVersion"));
                web.DownloadString("http://127.0.0.1:8104/UpdaterService/web/Update");
                string cmdCalls = Path.Combine(folder, "cmd-calls.log");
                // The Update call is expected to run a choco upgrade, which appears in
                // cmd-calls.log in the test folder.
                Assert.True(WaitFor(() => File.Exists(cmdCalls) && File.ReadAllText(cmdCalls).Contains("choco.exe upgrade rs-deploy-calralia -y"), 10));

                // SIGTERM asks mono-service to stop; once the agent has exited, its HTTP host must
                // be gone, so IsWorking throws a WebException.
                Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
                Assert.True(agent.WaitForExit(20000));
                Assert.Throws<WebException>(() => web.DownloadString("http://127.0.0.1:8104/UpdaterService/web/IsWorking"));
            }
            finally
            {
                // Kills children that are still running when an assertion failed.
                if (!agent.HasExited) agent.Kill();
                master.Kill();
            }
        }
    }
}
