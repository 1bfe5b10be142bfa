/*
 * Reads components, their per-agent assignments and their merged settings.
 */
using SELDANOR.Common;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class ComponentsRepository : BasicRepository
    {
        public ComponentsRepository(string connectionString) : base(connectionString)
        {

        }


        /// <summary>
        /// Returns the component, or null when the id is unknown.
        /// </summary>
        public Component GetComponent(Guid componentId)
        {
            return DataContext.Components.Where(el => el.Id == componentId).FirstOrDefault();
        }

        /// <summary>
        /// Overload returning this agent's assignment of the component with Component eagerly
        /// loaded, or null when the component is not assigned to the agent.
        /// </summary>
        public AgentComponent GetComponent(Guid agentId, Guid componentId)
        {
            return DataContext.AgentComponents.Include(t => t.Component).Where(el => el.AgentId == agentId && el.ComponentId == componentId).FirstOrDefault();
        }

        /// <summary>
        /// Returns all of the agent's assignments with Component loaded, as an empty list when
        /// there are none.
        /// </summary>
        public List<AgentComponent> GetComponents(Guid agentId)
        {
            return DataContext.AgentComponents.Include(t => t.Component).Where(el => el.AgentId == agentId).ToList();
        }

        /// <summary>
        /// Builds a name-to-value map. The component's ComponentSettings go in first. When a run id
        /// is given, that run's InstallationComponentSettings, keyed by Code, overwrite same-named
        /// entries; for example, default Port=80 and installation Port=8080 give Port=8080. Keys
        /// compare case-sensitively, and among duplicates the last row read wins.
        /// </summary>
        public Dictionary<string, string> GetSettings(Guid componentId, Guid? agentComponentInstallationId = null)
        {
            var ret = new Dictionary<string, string>();

            foreach (var c in DataContext.ComponentSettings.Where(el => el.ComponentId == componentId))
            {
                if (!ret.ContainsKey(c.Name))
                {
                    ret.Add(c.Name, c.Value);
                }
                else
                {
                    ret[c.Name] = c.Value;
                }
            }


            if (agentComponentInstallationId != null)
            {
                // An unknown run id yields no rows, which leaves the defaults untouched.
                foreach (var c in DataContext.AgentInstallationComponents.Where(el => el.Id == agentComponentInstallationId.Value).SelectMany(el => el.InstallationComponent.InstallationComponentSettings).ToList())
                {
                    if (!ret.ContainsKey(c.Code))
                    {
                        ret.Add(c.Code, c.Value);
                    }
                    else
                    {
                        ret[c.Code] = c.Value;
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Looks up one default only, with no installation overrides applied. A missing name
        /// returns null, because FirstOrDefault yields a default KeyValuePair whose Value is null.
        /// </summary>
        public string GetComponentSetting(Guid componentId, string name)
        {
            var settings = GetSettings(componentId, null);

            return settings.Where(el => el.Key == name).FirstOrDefault().Value;
        }
    }



}
