using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using SELDANOR.Deploy.Calralia.Services;
using Xunit;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Service_start_opens_the_hosts_registers_with_the_master_and_stop_closes_them()
        {
            // Under the test runner, Mono's web hosting replaces ConfigurationManager's configuration
            // system when the webHttp endpoint opens (the service itself keeps its own file), so
            // the runner's one is put back afterwards.
            var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object runnerConfig = configSystem.GetValue(null);
            string folder = AgentTests.NewFolder();
            string calls = Path.Combine(folder, "calls.log");
            var master = new ServiceHost(new DeployMaster.DeployMasterService(folder, calls));
            master.AddServiceEndpoint(typeof(DeployMaster.IDeployMasterService), new BasicHttpBinding { TransferMode = TransferMode.Streamed }, "http://127.0.0.1:8100/DeployMasterService");
            master.Open();
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.Delete("cmd-calls.log");

            var service = new DeploySlaveWindowsService();
            try
            {
                service.RunService();
                configSystem.SetValue(null, runnerConfig);
                Assert.Contains(File.ReadAllLines(calls), line => line.Contains(" GetServerId [\"" + Environment.MachineName + "\""));

                var updater = new ChannelFactory<IUpdaterService>(new BasicHttpBinding(), "http://127.0.0.1:8104/UpdaterService/soap").CreateChannel();
                Assert.Equal("1.0.0", updater.GetInstalledVersion());
                updater.Update();
                for (int i = 0; i < 50 && !File.Exists("cmd-calls.log"); i++) Thread.Sleep(100);
                Assert.Contains("choco.exe upgrade rs-deploy-calralia -y", File.ReadAllText("cmd-calls.log"));
            }
            finally
            {
                typeof(DeploySlaveWindowsService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                master.Close();
                configSystem.SetValue(null, runnerConfig);
            }

            var closed = new ChannelFactory<IUpdaterService>(new BasicHttpBinding(), "http://127.0.0.1:8104/UpdaterService/soap").CreateChannel();
            Assert.ThrowsAny<CommunicationException>(() => closed.IsWorking());
        }
    }
}
