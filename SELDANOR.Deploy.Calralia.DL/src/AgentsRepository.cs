/*
 * Resolves agents from their installation runs.
 */
using System;
using System.Linq;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class AgentsRepository : BasicRepository
    {
        public AgentsRepository(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Returns the AgentId of the run with this Id. It returns Guid.Empty when there is no such
        /// run, because FirstOrDefault over a Guid projection yields the default value.
        /// </summary>
        public Guid GetAgentId(Guid agentComponentInstallationId)
        {
            return DataContext.AgentInstallationComponents.Where(el => el.Id == agentComponentInstallationId).Select(el => el.AgentId).FirstOrDefault();
        }



    }
}
