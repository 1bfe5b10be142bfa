using System.ServiceModel;
using SELDANOR.WindowsServices;
using System.ServiceModel.Web;
using SELDANOR.Common;
using SELDANOR.Logger;

namespace SELDANOR.Deploy.Calralia.Services
{
    /// <summary>
    /// Every operation is bound to GET with a JSON response, so each one can be called from a plain
    /// URL. That includes Update, which starts work instead of only reading state. IsWorking lets a
    /// caller check whether an update is still running before it calls Update again.
    /// </summary>
    [ServiceContract(Namespace = "http://services.example")]
    public interface IUpdaterService
    {
        /// <summary>
        /// Updates the application.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        void Update();

        /// <summary>
        /// Determines whether this instance is installing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        bool IsWorking();

        /// <summary>
        /// Gets the installed version.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string GetInstalledVersion();
    }
}
