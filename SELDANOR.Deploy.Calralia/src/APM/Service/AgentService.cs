/*
 * Exposes the IAgentService contract over WCF, answering GetServerHardware with whatever
 * Engine.Instance reports, without BaseService's SimpleCall fault wrapping.
 */
using SELDANOR.Automation;
using SELDANOR.Common;
using SELDANOR.Platform.Entities.Hardware;
using System.Net.NetworkInformation;
using System.ServiceModel;
using SELDANOR.Web;
namespace SELDANOR.Deploy.Calralia.APM.Service
{
    public class AgentService : BaseService, IAgentService
    {

        #region Hardware monitoring
        public SELDANOR.Platform.Entities.Hardware.ServerHardware GetServerHardware()
        {
            return Engine.Instance.GetServerHardware();
        }
        #endregion
    }
}
