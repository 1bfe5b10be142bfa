using SELDANOR.Automation;
using SELDANOR.Common;
using SELDANOR.Deploy.Calralia.AgentProcess;
using SELDANOR.Deploy.Calralia.APM.ConfigFile;
using SELDANOR.Deploy.Calralia.ProcessDao;
using SELDANOR.Deploy.Calralia.ProcessMonitor;
using SELDANOR.Deploy.Calralia.ServerHardware;
using SELDANOR.Platform.Entities.APM;
using SELDANOR.Platform.Entities.EventLog;
using SELDANOR.Platform.Entities.Hardware;
using System.Net.NetworkInformation;
using System.ServiceModel;
using SELDANOR.Web;
namespace SELDANOR.Deploy.Calralia.APM.Service
{
    /// <summary>
    /// WCF endpoint of the agent; wraps the shared Engine instance.
    /// </summary>
    public class AgentService : BaseService, IAgentService
    {

        #region Hardware monitoring
        public SELDANOR.Platform.Entities.Hardware.ServerHardware GetServerHardware()
        {
            // Not wrapped in SimpleCall, so its exceptions bypass ErrorProcessor and the fault
            // mapping.
            return Engine.Instance.GetServerHardware();
        }
        #endregion
    }
}
