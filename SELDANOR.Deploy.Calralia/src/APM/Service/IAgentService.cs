/*
 * Declares the WCF service contract, under a fixed XML namespace, with a single operation
 * returning the server's hardware description as a ServerHardware entity.
 */
using System.ServiceModel;
using SELDANOR.Common;
using SELDANOR.Automation;
using SELDANOR.Platform.Entities.Hardware;

namespace SELDANOR.Deploy.Calralia.APM.Service
{
    [ServiceContract(Namespace = "http://www.vendor-services.example")]
    public interface IAgentService
    {       
        #region Hardware monitoring       
        [OperationContract]
        SELDANOR.Platform.Entities.Hardware.ServerHardware GetServerHardware();
        #endregion

       
    }
}
