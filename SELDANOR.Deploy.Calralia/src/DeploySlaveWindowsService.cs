/*
 * Hosts five service types in a Windows service and runs the deploy and APM engines alongside
 * them. OnStart opens each ServiceHost in turn, closing any earlier instance first, then
 * initializes and starts Engine but only initializes APM.Engine. OnStop stops Engine before
 * tearing the hosts down. RunService runs the same start sequence directly.
 */
using System;
using SELDANOR.Deploy.Calralia.APM;
using SELDANOR.Deploy.Calralia.APM.Service;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.Logger;
using SELDANOR.WindowsServices;
using System.ServiceModel;

namespace SELDANOR.Deploy.Calralia
{
    public class DeploySlaveWindowsService : Service
    {
        /// <summary>
        /// Each field holds the host for one service type, and null means that host is not open.
        /// OnStart and OnStop both check for null before closing a host.
        /// </summary>
        private ServiceHost deploySlaveServiceHost;
        private ServiceHost databaseServiceHost;
        private ServiceHost streamServiceHost;
        private ServiceHost updaterServiceHost;
        private ServiceHost apmServiceHost;

        public DeploySlaveWindowsService() { }

        /// <summary>
        /// Passes null arguments, which OnStart never reads, and returns 0 whenever OnStart
        /// completes. If startup fails, the rethrown exception propagates instead.
        /// </summary>
        public int RunService()
        {
            OnStart(null);
            return 0;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Closing an existing host before replacing it keeps a second OnStart from leaving
                // the previous host listening. The same pattern repeats for each host below.
                if (deploySlaveServiceHost != null)
                {
                    deploySlaveServiceHost.Close();
                }
                deploySlaveServiceHost = new ServiceHost(typeof(DeploySlaveService));
                deploySlaveServiceHost.Open();

                if (databaseServiceHost != null)
                {
                    databaseServiceHost.Close();
                }
                databaseServiceHost = new ServiceHost(typeof(DatabaseService));
                databaseServiceHost.Open();

                if (streamServiceHost != null)
                {
                    streamServiceHost.Close();
                }
                streamServiceHost = new ServiceHost(typeof(StreamService));
                streamServiceHost.Open();

                if (updaterServiceHost != null)
                {
                    updaterServiceHost.Close();
                }
                updaterServiceHost = new ServiceHost(typeof(UpdaterService));
                updaterServiceHost.Open();

                if (apmServiceHost != null)
                {
                    apmServiceHost.Close();
                }
                apmServiceHost = new ServiceHost(typeof(AgentService));
                apmServiceHost.Open();

                Engine.Instance.Initialize();
                Engine.Instance.Start();
                APM.Engine.Instance.Initialize();

                Log.Info("Host created.");
            }
            catch (Exception ex)
            {
                // Hosts opened before the failure stay open. The exception is logged and rethrown
                // so the service start itself fails.
                Log.Error(ex);
                throw;
            }
        }

        protected override void OnStop()
        {
            Engine.Instance.Stop();

            if (deploySlaveServiceHost != null)
            {
                deploySlaveServiceHost.Close();
                deploySlaveServiceHost = null;
            }

            if (databaseServiceHost != null)
            {
                databaseServiceHost.Close();
                databaseServiceHost = null;
            }

            if (streamServiceHost != null)
            {
                // The stream host is aborted rather than closed, which tears it down at once
                // instead of waiting for in-progress calls to finish.
                streamServiceHost.Abort();
                streamServiceHost = null;
            }

            if (updaterServiceHost != null)
            {
                updaterServiceHost.Close();
                updaterServiceHost = null;
            }

            if (apmServiceHost != null)
            {
                apmServiceHost.Close();
                apmServiceHost = null;
            }
        }
    }
}
