/*
 * Reads and updates installation rows through the inherited DataContext, finding each row by its
 * Guid key. Log methods add a timestamped row and call SaveChanges at once, so each call commits
 * on its own. Update methods change the tracked entity and save only when it was found. Lookups
 * that find nothing return Guid.Empty, an empty list, null or InstallationStatus.NotComplete
 * rather than throwing. Items, installation components and agent installation components are
 * linked by id, and one method follows that link from an item to its newest agent installation
 * component.
 */
using SELDANOR.Platform.Entities.Deployment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class InstallationRepository : BasicRepository
    {
        public InstallationRepository(string connectionString) : base(connectionString) { }

        /// <summary>
        /// FirstOrDefault over a projected Guid yields Guid.Empty when no agent installation
        /// component has this id.
        /// </summary>
        public Guid GetInstallationComponentId(Guid agentComponentInstallationId)
        {
            return DataContext.AgentInstallationComponents.Where(el => el.Id == agentComponentInstallationId).Select(el => el.InstallationComponentId).FirstOrDefault();
        }

        public List<InstallationComponentConfigurationFile> GetConfigurationFiles(Guid installationComponentId)
        {
            return DataContext.InstallationComponentConfigurationFiles.Where(el => el.InstallationComponentId == installationComponentId).ToList();
        }

        public List<InstallationComponentSetting> GetInstallationComponentSettings(Guid installationComponentId)
        {
            return DataContext.InstallationComponentSettings.Where(el => el.InstallationComponentId == installationComponentId).ToList();
        }

        public List<InstallationComponentPlatformApplication> GetInstallationComponentPlatformApplications(Guid installationComponentId)
        {
            return DataContext.InstallationComponentPlatformApplications.Where(el => el.InstallationComponentId == installationComponentId).ToList();
        }

        /// <summary>
        /// Returns the installation id reached through the component's InstallationComponent
        /// navigation. Returns Guid.Empty when the agent installation component is unknown, and
        /// then nothing is written. The log date is local time from DateTime.Now.
        /// </summary>
        public Guid AddComponentLog(Guid agentInstallationComponentId, string message, int type, string tags = null)
        {
            var agentInstallationComponent = DataContext.AgentInstallationComponents.FirstOrDefault(el => el.Id == agentInstallationComponentId);

            if (agentInstallationComponent == null)
                return Guid.Empty;

            DataContext.AgentInstallationComponentsLogs.Add(new AgentInstallationComponentsLog()
            {
                AgentInstallationComponentId = agentInstallationComponent.Id,
                Date = DateTime.Now,
                Message = message,
                Type = type,
                Tags = tags
            });

            // The log row is committed here, before the navigation is read for the return value; a
            // failed save throws and no id is returned.
            DataContext.SaveChanges();

            //Return installationId
            return agentInstallationComponent.InstallationComponent.InstallationId;
        }

        /// <summary>
        /// An unknown installation id is ignored without error. The log is added through the
        /// installation's InstallationLogs collection, so the context fills in its foreign key on
        /// save.
        /// </summary>
        public void AddInstallationLog(Guid installationId, string message, int type, string tags = null)
        {
            var installation = DataContext.Installations.FirstOrDefault(el => el.Id == installationId);

            if (installation == null)
                return;

            installation.InstallationLogs.Add(new InstallationLog
            {
                Date = DateTime.Now,
                Message = message,
                Type = type,
                Tags = tags
            });

            DataContext.SaveChanges();
        }

        /// <summary>
        /// Sets the item's status and, for any status but Installing, also its version and its
        /// missing component link. Returns null without saving when the item id is unknown. The
        /// agent installation component may be null; it is used only for that link.
        /// </summary>
        public InstallationComponentItem UpdateComponentInstallationItemLog(Guid installationComponentItemsId, Guid agentInstallationComponentId, InstallationStatus status, string version)
        {
            var agentInstallationComponent = DataContext.AgentInstallationComponents.FirstOrDefault(el => el.Id == agentInstallationComponentId);

            var installationComponentItem = DataContext.InstallationComponentItems.FirstOrDefault(el => el.Id == installationComponentItemsId);
            if (installationComponentItem != null)
            {
                installationComponentItem.Status = (int)status;

                // Example: with status Installing only Status changes. With any other status,
                // Version is also overwritten, even with null.
                if (status != InstallationStatus.Installing)
                {
                    installationComponentItem.Version = version;
                    // The component link is filled only while it is unset, so a later call never
                    // moves an item to another component. An unknown agent id writes Guid.Empty,
                    // which leaves the link unset.
                    if (installationComponentItem.InstallationComponentId == default(Guid))
                        installationComponentItem.InstallationComponentId = agentInstallationComponent != null ? agentInstallationComponent.InstallationComponentId : Guid.Empty;
                }

                DataContext.SaveChanges();
            }

            return installationComponentItem;
        }

        /// <summary>
        /// An unknown item reads as NotComplete. The stored int is cast back to the enum with no
        /// check that it names a defined member.
        /// </summary>
        public InstallationStatus GetComponentInstallationItemStatus(Guid installationComponentItemsId)
        {
            var installationComponentItem = DataContext.InstallationComponentItems.FirstOrDefault(el => el.Id == installationComponentItemsId);
            if (installationComponentItem == null)
                return InstallationStatus.NotComplete;

            return (SELDANOR.Platform.Entities.Deployment.InstallationStatus)installationComponentItem.Status;
        }

        /// <summary>
        /// Follows the item to its InstallationComponentId, then to the agent installation
        /// components for that component. Returns Guid.Empty when the item is missing, unlinked or
        /// has none.
        /// </summary>
        public Guid GetAgentComponentInstallationIdForInstallationComponentItem(Guid installationComponentItemsId)
        {
            var installationComponentItem = DataContext.InstallationComponentItems.FirstOrDefault(el => el.Id == installationComponentItemsId);

            if (installationComponentItem == null || installationComponentItem.InstallationComponentId == Guid.Empty)
                return Guid.Empty;

            // When several agent installation components share the component, the one with the
            // latest StartDate wins.
            var agentInstallationComponent = DataContext.AgentInstallationComponents.Where(el => el.InstallationComponentId == installationComponentItem.InstallationComponentId).OrderByDescending(el => el.StartDate).FirstOrDefault();

            if (agentInstallationComponent == null)
                return Guid.Empty;

            return agentInstallationComponent.Id;
        }

        /// <summary>
        /// The version is written to the InstallationComponent, not to the agent row. The entity
        /// returned by the projection is tracked by the context, so SaveChanges persists it. An
        /// unknown id does nothing.
        /// </summary>
        public void UpdateInstallationComponentVersion(Guid agentInstallationComponentId, string version)
        {
            var installationComponent = DataContext.AgentInstallationComponents.Where(el => el.Id == agentInstallationComponentId).Select(el => el.InstallationComponent).FirstOrDefault();
            if (installationComponent == null)
                return;

            installationComponent.Version = version;
            DataContext.SaveChanges();
        }
    }
}
