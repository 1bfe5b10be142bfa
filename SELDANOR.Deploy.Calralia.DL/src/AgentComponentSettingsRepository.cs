/*
 * Reads settings of agent components through the lazily created context it inherits.
 */
using System;
using System.Linq;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class AgentComponentSettingsRepository : BasicRepository
    {
        public AgentComponentSettingsRepository(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Returns the Value of a SendCommandUrl row for this agent component, or null when none
        /// exists. Without an ordering, which row wins among duplicates is not defined.
        /// </summary>
        public string GetSendCommandUrl(Guid agentComponentId)
        {
            return DataContext.AgentComponentSettings.Where(acs => acs.AgentComponentId == agentComponentId && acs.Name == "SendCommandUrl").FirstOrDefault()?.Value;
        }
    }
}
