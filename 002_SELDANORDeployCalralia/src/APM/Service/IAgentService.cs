using System.ServiceModel;
using SELDANOR.Platform.Entities.APM;
using SELDANOR.Common;
using SELDANOR.Platform.Entities.EventLog;
using SELDANOR.Automation;
using SELDANOR.Deploy.Calralia.APM.ConfigFile;
using SELDANOR.Platform.Entities.Hardware;

namespace SELDANOR.Deploy.Calralia.APM.Service
{
    /// <summary>
    /// Clients must use this namespace; changing it breaks existing proxies.
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor-services.example")]
    public interface IAgentService
    {       
        #region Hardware monitoring       
        /// <summary>
        /// Exposed remotely; returns the hardware details of the host server.
        /// </summary>
        [OperationContract]
        SELDANOR.Platform.Entities.Hardware.ServerHardware GetServerHardware();
        #endregion

       
    }
}
