using System;
using SELDANOR.APM.Agent.BL;
using SELDANOR.APM.Agent.BL.InfoRetrievers;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Hardware;
using SELDANOR.Security;
using log4net;

namespace SELDANOR.Deploy.Calralia.APM
{
    /// <summary>
    /// Represent main APM functionality class.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static Engine instance;

        /// <summary>
        /// Gets the APM engine singleton instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static Engine Instance
        {
            get
            {
                // Created on first access; the constructor does nothing, so registration waits for
                // Initialize.
                if (instance == null)
                {
                    instance = new Engine();
                }

                return instance;
            }
        }

        /// <summary>
        /// Id of the server in the APM system.
        /// </summary>
        private int serverId;

        /// <summary>
        /// Initializes a new instance of the <see cref="Engine"/> class.
        /// </summary>
        private Engine()
        {
        }

        /// <summary>
        /// Initializes the APM system.
        /// </summary>
        public void Initialize()
        {
            // These calls are outside the try, so their exceptions reach the caller.
            var localIpAddress = Networking.GetLocalIPAddress(true);
            var operatingSystem = new HardwareInfoRetriever().GetOperatingSystem();

            try
            {
                this.serverId = DeployMasterServiceConsumer.GetServerId(
                    Environment.MachineName,
                    localIpAddress,
                    Configuration.GetInstalledVersion,
                    operatingSystem);
            }
            catch (Exception ex)
            {
                // Failure is only logged; serverId keeps its old value, 0 until registration
                // succeeds.
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Gets the server hardware.
        /// </summary>
        /// <returns>Returns the server hardware data.</returns>
        public ServerHardware GetServerHardware()
        {
            // Zero means the server is not registered yet, so each call retries registration until
            // an id is obtained.
            if (this.serverId == 0)
            {
                // current server wasn't yet added to the APM system
                this.Initialize();
            }

            // couldn't add its record into the APM system
            if (this.serverId == 0)
            {
                // Callers must handle null when the server could not be registered.
                return null;
            }

            var hardware = new AgentManager().GetServerHardware();
            hardware.ServerId = this.serverId;

            return hardware;
        }
    }
}
