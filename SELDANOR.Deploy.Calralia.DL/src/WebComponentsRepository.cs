/*
 * Looks up web component settings by component id through the inherited DataContext.
 */
using System;
using System.Linq;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class WebComponentsRepository : BasicRepository
    {
        public WebComponentsRepository(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Returns null when no row exists; with several rows for one component, the query sets no
        /// order for which comes first.
        /// </summary>
        public WebComponent GetWebComponentApplicationPoolInfo(Guid componentId)
        {
            return DataContext.WebComponents.FirstOrDefault(el => el.ComponentId == componentId);
        }
    }
}
