/*
 * Reads the application pool settings of a web component from the repository and maps them into an
 * ApplicationPool entity.
 */
using System;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Platform.Entities.IIS;

namespace SELDANOR.Deploy.Calralia
{
    public class WebComponentsManager : BaseManager
    {
        #region Constructors (1) 

        public WebComponentsManager(ConnectionData connectionData) : base(connectionData)
        {
        }

        #endregion Constructors 

        #region Methods (1) 

        // Public Methods (1) 

        public ApplicationPool GetWebComponentApplicationPoolInfo(Guid componentId)
        {
            // Uses the connection string held by BaseManager, which comes from the ConnectionData
            // passed to the constructor.
            WebComponentsRepository repository = new WebComponentsRepository(this.ConnectionString);
            WebComponent webComponent = repository.GetWebComponentApplicationPoolInfo(componentId);

            // An unknown component id returns null rather than an empty pool.
            if (webComponent == null)
            {
                return null;
            }

            // Only the pool name and the managed runtime version are copied.
            return new ApplicationPool
            {
                Name = webComponent.ApplicationPoolName,
                RuntimeVersion = webComponent.ManagedRuntimeVersion
            };
        }

        #endregion Methods
    }
}
